/*
 * Immutable export row summarising one cash shift, with every money figure held as a long integer.
 */
namespace Drabeno.Reporting.Export;

/// <summary>
/// Close time, counted amount and difference may be null, while IsOpen is stored as its own value
/// rather than computed from them.
/// </summary>
public sealed record CashShiftExportItem(
    string ShiftId,
    string CashierName,
    string TerminalName,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    bool IsOpen,
    long OpeningAmountMinor,
    long CashSalesMinor,
    long CashRefundsMinor,
    long CashExpensesMinor,
    long CashInMinor,
    long CashOutMinor,
    long CurrentAccountCollectionsMinor,
    long ExpectedAmountMinor,
    long? CountedAmountMinor,
    long? DifferenceMinor);
