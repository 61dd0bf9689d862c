/*
 * Holds six string identifiers and a long QuantityScaled in one immutable record compared by
 * value.
 */
namespace Drabeno.LocalCore.Restaurant.Recipes;

public sealed record OnlineMappedSaleLine(
    string SaleId,
    string SaleLineId,
    string TenantId,
    string BranchId,
    string WarehouseId,
    string ProductId,
    long QuantityScaled);
