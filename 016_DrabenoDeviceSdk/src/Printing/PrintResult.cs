/*
 * Immutable outcome of one print attempt, reporting sending and physical confirmation separately.
 */
namespace Drabeno.DeviceSdk.Printing;

public sealed record PrintResult(
    bool Sent,
    bool PhysicallyConfirmed,
    int BytesSent,
    TimeSpan Duration,
    PrinterError? Error);
