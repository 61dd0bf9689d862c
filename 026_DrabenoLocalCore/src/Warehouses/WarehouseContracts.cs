/*
 * Immutable records that carry stock-waste data: edits to and reordering of waste reasons, a waste
 * request made of product or variant lines, and each resulting movement with costs held as long
 * minor-unit amounts.
 */
namespace Drabeno.LocalCore.Warehouses;

public sealed record UpdateStockWasteReasonRequest(string? Label, int? SortOrder, bool? IsActive);

public sealed record ReorderStockWasteReasonsRequest(IReadOnlyList<string> OrderedIds);

public sealed record StockWasteRequest(
    string? ClientRequestId,
    string ReasonCode,
    string? Note,
    string? WarehouseId,
    IReadOnlyList<StockWasteLineRequest> Lines
);

/// <summary>
/// Both ProductId and VariantId are nullable, so this record alone does not require either to be
/// set.
/// </summary>
public sealed record StockWasteLineRequest(
    string? ProductId,
    string? VariantId,
    long Quantity
);

public sealed record StockWasteMovementResponse(
    string MovementId,
    string ProductId,
    string ProductName,
    string SourceProductId,
    long Quantity,
    string Unit,
    long UnitCostMinor,
    long TotalCostMinor
);
