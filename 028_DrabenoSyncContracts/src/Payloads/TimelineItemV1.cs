/*
 * Represents one line item in a timeline event, with integer quantity and amount.
 */
namespace Drabeno.Sync.Contracts.Payloads;
public sealed class TimelineItemV1
{
    public string? Name { get; set; }
    public long Quantity { get; set; }
    public string? Unit { get; set; }
    public long Amount { get; set; }
    public bool Voided { get; set; }
}
