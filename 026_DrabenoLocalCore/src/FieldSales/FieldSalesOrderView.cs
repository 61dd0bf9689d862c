/*
 * Defines an immutable positional record holding one field sales order as a single value:
 * customer, money totals, revision, status timestamps and its line views.
 */
namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Record equality compares every property by value, except Lines, which is compared by list
/// reference, so two views with equal lines in separate lists are unequal.
/// </summary>
public sealed record FieldSalesOrderView(
    string Id,
    string BranchId,
    string WarehouseId,
    string SalespersonUserId,
    string FieldDeviceId,
    string CustomerId,
    string CustomerName,
    string? CustomerAddress,
    string Currency,
    string? OrderNo,
    string? OrderDate,
    string? RequestedDeliveryDate,
    string Status,
    long Subtotal,
    long DiscountTotal,
    long TaxTotal,
    long GrandTotal,
    string? CustomerNote,
    string? InternalNote,
    long Revision,
    string? SaleId,
    string FiscalStatus,
    string CreatedAt,
    string UpdatedAt,
    string? SubmittedAt,
    string? AcceptedAt,
    string? PreparedAt,
    string? ReadyAt,
    string? CompletedAt,
    string? CancelledAt,
    string? CancelReason,
    string? RejectReason,
    IReadOnlyList<FieldSalesOrderLineView> Lines);
