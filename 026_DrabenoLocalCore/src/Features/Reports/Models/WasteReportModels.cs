/*
 * Immutable records that carry waste report results: a waste summary with breakdowns by reason,
 * source and product, optional further breakdowns and detail rows, and per-supplier purchase
 * lines.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// The optional breakdowns and Items default to null, and ItemsTruncated defaults to false, so
/// callers may leave them out. ProductsTruncated pairs with ByProduct, and ItemsTruncated pairs
/// with Items.
/// </summary>
public sealed record WasteReadModel(
    string? WarehouseId,
    WasteSummary Summary,
    IReadOnlyList<WasteReasonItem> ByReason,
    IReadOnlyList<WasteSourceItem> BySource,
    IReadOnlyList<WasteProductItem> ByProduct,
    bool ProductsTruncated,
    IReadOnlyList<WasteCategoryItem>? ByCategory = null,
    IReadOnlyList<WasteDayItem>? ByDay = null,
    IReadOnlyList<WasteUserItem>? ByUser = null,
    IReadOnlyList<WasteDetailItem>? Items = null,
    bool ItemsTruncated = false);

public sealed record WasteDetailItem(
    DateTimeOffset OccurredAtUtc,
    string ProductId,
    string ProductName,
    long QuantityMinor,
    string UnitCode,
    long CostMinor,
    string ReasonCode,
    string ReasonLabel,
    string Source,
    string? UserName,
    string? Note,
    string? DocumentId);

public sealed record SupplierPurchaseItem(
    string SupplierId,
    string SupplierName,
    string ProductId,
    string? ProductName,
    string? CategoryId,
    string? CategoryName,
    long PurchasedQuantityMinor,
    long PurchasedCostMinor,
    long SoldQuantityMinor);
