/*
 * Request record for a stock movement of one product in one warehouse; the reason code is
 * optional.
 */
namespace Drabeno.LocalCore.V.Catalog.Models;

public sealed record CreateCatalogStockMovementRequest(
    string ProductId,
    string WarehouseId,
    string MovementType,
    long Quantity,
    string Note,
    string? ReasonCode = null);
