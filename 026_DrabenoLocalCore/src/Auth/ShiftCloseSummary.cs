/*
 * Positional record carrying a shift's ids, open and close times as strings, and its totals.
 */
namespace Drabeno.LocalCore.Auth;

public sealed record ShiftCloseSummary(
    string ShiftId, string UserId, string OpenedAt, string ClosedAt,
    long CashTotalMinor, long CardTotalMinor, long SaleCount, long ExpectedCashMinor);
