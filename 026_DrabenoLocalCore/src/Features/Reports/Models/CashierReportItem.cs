namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// Bir kasiyerin rapor üzerindeki satış konsantrasyonunu gösterir.
/// Fiş adedi, brüt satış, iade, indirim, iade para karşılığı,
/// ikram ve net satış değerlerini aynı DTO üzerinde taşır.
/// </summary>
public sealed record CashierReportItem(
    string CashierId,
    string CashierName,
    long ReceiptCount,
    long ReturnedReceiptCount,
    long GrossSalesMinor,
    long ReturnTotalMinor,
    long DiscountTotalMinor,
    long IkramPaymentTotalMinor,
    long IkramLineTotalMinor,
    long NetSalesMinor,
    long AverageBasketMinor,
    long OpenShiftCount,
    bool HasOpenShift,
    string? CurrentOpenShiftId,
    DateTimeOffset? CurrentOpenShiftOpenedAtUtc);
