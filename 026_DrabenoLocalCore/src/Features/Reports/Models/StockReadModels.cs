/*
 * Records for a stock report, holding per-product quantities, thresholds and flags plus
 * report-wide totals and counts.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// QuantityMinor is held as a whole number alongside QuantityScale, with no decimal type.
/// </summary>
public sealed record StockItem(
    string ProductId,
    string ProductName,
    string? CategoryId,
    string? CategoryName,
    string UnitCode,
    long QuantityMinor,
    long QuantityScale,
    long MinStockMinor,
    long CriticalStockMinor,
    bool IsLowStock,
    bool IsCritical,
    long StockValueMinor);

/// <summary>
/// FallbackCostProductCount defaults to zero, so callers may omit it.
/// </summary>
public sealed record StockReadModel(
    DateTimeOffset AsOfUtc,
    IReadOnlyList<StockItem> Items,
    long TotalStockValueMinor,
    long CriticalCount,
    long LowStockCount,
    long MissingCostProductCount,
    long FallbackCostProductCount = 0);
