/*
 * Request records for lot tracking: per-product settings for tracking lots, expiry and serials,
 * and the receipt of a single lot into a warehouse.
 */
namespace Drabeno.LocalCore.Warehouses;

public sealed record LotProductSettingsRequest(
    bool TrackLot,
    bool TrackExpiry,
    bool TrackSerial,
    int? DefaultShelfLifeDays);

public sealed record ReceiveLotRequest(
    string WarehouseId,
    string ProductId,
    string VariantId,
    string? LotNo,
    string? SerialNo,
    string? ExpiryDate,
    string? SupplierId,
    long Quantity,
    string? Note);
