/*
 * Immutable request records for field sales orders: a line item, create and update bodies that
 * each carry a list of those lines, and one-string bodies for a reason and a finalize method.
 */
namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// The price override and stock snapshot are nullable, so a missing value stays distinct from zero.
/// </summary>
public sealed record FieldSalesLineRequest(
    string ProductId,
    string VariantId,
    string Barcode,
    long Quantity,
    long? UnitPriceOverride,
    long ManualDiscount,
    long? StockSnapshot,
    string? StockSnapshotAt,
    string? Note);

public sealed record CreateFieldSalesOrderRequest(
    string OrderId,
    string CustomerId,
    string RequestedDeliveryDate,
    long OrderDiscount,
    string? CustomerNote,
    string? InternalNote,
    string FieldDeviceId,
    string Source,
    bool SubmitImmediately,
    List<FieldSalesLineRequest> Lines);

/// <summary>
/// Unlike the create body, it carries an expected revision but no order id, device id, source or
/// submit flag.
/// </summary>
public sealed record UpdateFieldSalesOrderRequest(
    long ExpectedRevision,
    string CustomerId,
    string RequestedDeliveryDate,
    long OrderDiscount,
    string? CustomerNote,
    string? InternalNote,
    List<FieldSalesLineRequest> Lines);

public sealed record ReasonRequest(string Reason);

public sealed record FinalizeRequest(string Method);
