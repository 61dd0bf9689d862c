namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Dashboard'un ana kart setini doldurmak icin tum metrikleri tek DTO'da topla.
/// Frontend 13 farkli endpoint cagirmiyor; tek seferlik summary endpoint'inden
/// summary cards + acik vardiya + low stock count hepsi gelir.
///
/// Tum para alanlari MINOR UNIT (Kurus) — frontend ToMoney ile gosterir.
/// </summary>
public sealed record PatronDashboardSummary(
    long TodaySalesMinor,
    long YesterdaySalesMinor,
    decimal ChangePercent,
    long TransactionCount,
    long AverageBasketMinor,
    long CashSalesMinor,
    long CardSalesMinor,
    long CreditSalesMinor,
    long ReturnsMinor,
    long VoidCount,
    long LowStockProductCount,
    long TotalStockValueMinor,
    int  OpenShiftCount,
    long OpeningCashMinor,
    long ShiftCashSalesMinor,
    long ShiftCashRefundsMinor,
    long ShiftCashInMinor,
    long ShiftCashOutMinor,
    long ExpectedCashMinor,
    string FromUtc,
    string ToUtc,
    /// <summary>
    /// Maliyet verisi yoksa bu false birakilir, UI '—' gosterir
    /// (0 "kar yok" sanilip yaniltici olmasin).
    /// </summary>
    bool CostDataAvailable,
    /// <summary>Aktif periyot anahtari (today/yesterday/week/month).</summary>
    string? RangeKey,
    /// <summary>Onceki karsilastirma penceresi (range'e gore degisir).</summary>
    string? PreviousFromUtc,
    string? PreviousToUtc,
    /// <summary>
    /// Fis alinmamis satislarin tutari ve adedi.
    /// </summary>
    long UnfiscalizedSalesMinor,
    long UnfiscalizedSalesCount,
    /// <summary>
    /// Odenmez toplami ve kisi bazli kirilimi.
    /// </summary>
    long OdenmezMinor = 0,
    IReadOnlyList<PatronOdenmezPerson>? OdenmezByPerson = null,
    /// <summary>
    /// Secili periyotta odeme turune gore dagilim.
    /// </summary>
    IReadOnlyList<PatronPaymentLine>? PaymentBreakdown = null);

/// <summary>
/// One row of OdenmezByPerson in the dashboard summary. AmountMinor is in minor units like every
/// money field of the summary, and Count is a number of records rather than an amount. The
/// summary's list defaults to null, so readers must handle both a null and an empty breakdown.
/// </summary>
public sealed record PatronOdenmezPerson(string Name, long AmountMinor, long Count);
