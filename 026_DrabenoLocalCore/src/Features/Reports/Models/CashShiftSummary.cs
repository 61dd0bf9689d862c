namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// Kasa oturumu özeti (rapor paneli için).
/// </summary>
public sealed record CashShiftSummary(
    string ShiftId,
    string CashierId,
    string CashierName,
    string TerminalId,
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
    long? DifferenceMinor,
    long RowVersion);
