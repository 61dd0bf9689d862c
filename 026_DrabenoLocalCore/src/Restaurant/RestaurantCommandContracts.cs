/*
 * Declares immutable request records for restaurant check commands: a partial sale, closing a
 * check, setting a note, cancelling a payment or the check, and updating a line.
 */
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Restaurant;

public sealed record CreateCheckPartialSaleRequest(
	string ClientRequestId,
	IReadOnlyList<CheckPartialSalePaymentInput> Payments);

public sealed record CloseRestaurantCheckRequest(
	string ClientRequestId,
	InvoiceCustomerRequest? InvoiceCustomer = null,
	EInvoiceSaleRequest? EInvoice = null);

/// <summary>
/// RowVersion may be left null here, unlike in the line update request, where it must be given.
/// </summary>
public sealed record SetRestaurantCheckNoteRequest(
	string Note,
	long? RowVersion = null);

public sealed record CancelRestaurantCheckPaymentRequest(
	string ClientRequestId,
	string Reason,
	ManagerApprovalRequest? ManagerApproval = null);

public sealed record CancelRestaurantCheckRequest(
	string ClientRequestId,
	string Reason,
	string? StockDisposition = null,
	string? OnlineReasonCode = null);

/// <summary>
/// ManagerApproval has no default, so every line update must supply one, while StockDisposition and
/// Reason default to null.
/// </summary>
public sealed record UpdateRestaurantCheckLineRequest(
	string ClientRequestId,
	long Quantity,
	string? Note,
	long RowVersion,
	ManagerApprovalRequest ManagerApproval,
	string? StockDisposition = null,
	string? Reason = null);
