/*
 * Immutable records carry a return request, its result, and receipt sale lines and payments, while
 * one mutable internal class holds mapped values for a sale line.
 */
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Lines holds the per-line requests, and PaymentNotCollected stays false unless a caller sets it.
/// </summary>
public sealed record CreateReturnCommand(
    string ClientRequestId,
    string SaleId,
    string Source,
    string Reason,
    AuthenticatedScope Scope,
    string PerformedByRole,
    IReadOnlyList<ReturnLineCommand> Lines,
    bool PaymentNotCollected = false);

/// <summary>
/// Warning is null unless set, and Duplicate is a flag alongside the return id and total.
/// </summary>
public sealed record ReturnResult(
    string ReturnId,
    long TotalAmount,
    bool Duplicate,
    string? Warning = null);

internal sealed class OnlinePlaceholderReturnLine
{
    public string SaleLineId { get; set; } = "";
    public string? MappedProductId { get; set; }
    public string? MappedUnit { get; set; }
    /// <summary>
    /// Unlike the nullable mapped strings beside it, this is a long and starts at zero.
    /// </summary>
    public long MappedTrackStock { get; set; }
    public string? MappedWarehouseId { get; set; }
}

public sealed record ReceiptSaleLine(
    string SaleLineId,
    string ProductId,
    string WarehouseId,
    string? Barcode,
    string ProductName,
    string Unit,
    long SoldQuantity,
    long ReturnedQuantity,
    long ReturnableQuantity,
    long UnitPrice,
    long LineTotal,
    string? VariantId = "",
    string? VariantName = null);

public sealed record ReceiptPayment(
    string Id,
    string Method,
    long Amount,
    long ChangeGiven,
    string? CustomerId);
