namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// Catalog items with no sales activity.
/// </summary>
public sealed record NeverSoldProductItem(
    string ProductId,
    string ProductName,
    string? CategoryId,
    string? CategoryName,
    string UnitCode,
    DateTimeOffset? LastSoldAtUtc);

/// <summary>
/// Combined read model for slow-moving analysis.
/// </summary>
public sealed record SlowMovingReadModel(
    IReadOnlyList<ProductSalesItem> SlowMovers,
    IReadOnlyList<NeverSoldProductItem> NeverSold);
