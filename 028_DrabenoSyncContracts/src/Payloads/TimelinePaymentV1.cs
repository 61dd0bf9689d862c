/*
 * Represents one payment total on a check timeline, by method.
 */
namespace Drabeno.Sync.Contracts.Payloads;
public sealed class TimelinePaymentV1
{
    public string? Method { get; set; }
    public string? MethodLabel { get; set; }
    public long Amount { get; set; }
}
