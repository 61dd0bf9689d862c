/*
 * A mutable row holding one cashier shift's identity, timing, and sales and cash figures, with
 * timestamps stored as strings.
 */
namespace Drabeno.LocalCore.Auth;

internal sealed class ShiftOverviewRow
{
    public string Id { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string TerminalName { get; set; } = string.Empty;
    public string OpenedAt { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike OpenedAt, which defaults to an empty string.
    /// </summary>
    public string? ClosedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public long SaleCount { get; set; }
    public long SalesTotal { get; set; }
    public long ExpectedCash { get; set; }
    /// <summary>
    /// CountedCash and Difference may be null, but ExpectedCash may not.
    /// </summary>
    public long? CountedCash { get; set; }
    public long? Difference { get; set; }
}
