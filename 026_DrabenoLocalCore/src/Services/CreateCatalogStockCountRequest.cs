namespace Drabeno.LocalCore.Services;

/// <summary>
/// Count-this-shelf request from the catalog screen: the expected and
/// counted quantities of a product (optionally a variant) in a warehouse.
/// </summary>
public sealed record CreateCatalogStockCountRequest(
    string ProductId,
    string WarehouseId,
    long ExpectedQuantity,
    long CountedQuantity,
    string Note,
    string? VariantId = null);
