/*
 * Immutable records for a day-end preview: each shift's cash figures and per-method payment
 * totals, plus the shifts still open on other terminals.
 */
namespace Drabeno.LocalCore.DayEnd;

/// <summary>
/// Gün sonu önizlemesinde bir ödeme yönteminin toplamı (kuruş cinsinden).
/// </summary>
public sealed record DayEndPaymentTotal(string Method, long AmountMinor);

/// <summary>
/// Every money field is in minor units (kuruş), the same as DayEndPaymentTotal.AmountMinor.
/// </summary>
public sealed record DayEndShiftPreview(
    string ShiftId,
    string OpenedAt,
    string CashierName,
    long SaleCount,
    long OpeningCashMinor,
    long CashSalesMinor,
    long CashRefundsMinor,
    long CashInMinor,
    long CashOutMinor,
    long ExpectedCashMinor,
    IReadOnlyList<DayEndPaymentTotal> Payments);

public sealed record DayEndOtherOpenShift(
    string ShiftId,
    string TerminalId,
    string TerminalName,
    string CashierName,
    string OpenedAt);
