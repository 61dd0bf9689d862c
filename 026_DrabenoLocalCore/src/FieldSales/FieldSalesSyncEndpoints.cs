namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Payment collection from a field device; CollectedAt stays an unparsed string and may be null.
/// </summary>
public sealed record CreateFieldSalesCollectionRequest(
    string Id,
    string CustomerId,
    long AmountKurus,
    string Method,
    string? Note,
    string DeviceId,
    string? CollectedAt);

/// <summary>
/// Saha satis cihazindan gelen tek iade satiri.
/// </summary>
public sealed record FieldSalesReturnLineRequest(
    string ProductId,
    long Quantity,
    string? Reason);

/// <summary>
/// Saha satis cihazindan gelen iade fisi.
/// </summary>
public sealed record CreateFieldSalesReturnRequest(
    string Id,
    string CustomerId,
    string? OrderRef,
    string? Reason,
    string? Note,
    string DeviceId,
    List<FieldSalesReturnLineRequest> Lines);

/// <summary>
/// Saha iadesini islet.
/// </summary>
public sealed record ProcessFieldSalesReturnRequest(string DocumentRef);

/// <summary>
/// Only Orders is required; Collections and Returns default to null, so a batch that omits them
/// binds as null rather than an empty list.
/// </summary>
public sealed record SyncBatchRequest(
    List<CreateFieldSalesOrderRequest> Orders,
    List<CreateFieldSalesCollectionRequest>? Collections = null,
    List<CreateFieldSalesReturnRequest>? Returns = null);

/// <summary>
/// Device registration; only Label may be null.
/// </summary>
public sealed record RegisterDeviceRequest(
    string DeviceId,
    string? Label,
    string Platform,
    string AppVersion);
