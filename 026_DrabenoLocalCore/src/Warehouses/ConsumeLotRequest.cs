namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// 單批次扣庫
/// </summary>
public sealed record ConsumeLotRequest(
    string WarehouseId,
    string ProductId,
    string VariantId,
    string LotNo,
    long Quantity,
    string MovementType,
    string Note,
    string? ReasonCode = null
);
