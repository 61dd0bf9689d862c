/*
 * Immutable request records for restaurant check actions: voiding a line, sending a check to the
 * kitchen, adding a payment with optional per-line allocations, and paying a partial sale.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// RowVersion and ManagerApproval have no defaults here, unlike the payment request, where approval
/// defaults to null.
/// </summary>
public sealed record VoidRestaurantCheckLineRequest(
    string ClientRequestId,
    string Reason,
    long RowVersion,
    Drabeno.LocalCore.Sales.ManagerApprovalRequest ManagerApproval,
    string StockDisposition = null);

public sealed record SendToKitchenRequest(
    string ClientRequestId,
    string CollectionMethod = null,
    long? DeclaredTenderedAmount = null,
    string Note = null);

/// <summary>
/// Quantity is nullable, so an allocation may give only an Amount for a check line.
/// </summary>
public sealed record RestaurantPaymentAllocationInput(string CheckLineId, long? Quantity, long Amount);

/// <summary>
/// Tendered, applied and change amounts are separate values, and these records do not check how
/// they relate.
/// </summary>
public sealed record AddRestaurantCheckPaymentRequest(
    string ClientRequestId,
    string Method,
    long TenderedAmount,
    long AppliedAmount,
    long ChangeAmount,
    string Reference,
    string Note,
    IReadOnlyList<RestaurantPaymentAllocationInput> Allocations = null,
    string CustomerId = null,
    string OdenmezKisiId = null,
    Drabeno.LocalCore.Sales.ManagerApprovalRequest ManagerApproval = null,
    string PaymentMethodKod = null);

/// <summary>
/// Uses the same amount fields as the payment request but has no request id, allocations or
/// approval.
/// </summary>
public sealed record CheckPartialSalePaymentInput(
    string Method,
    long TenderedAmount,
    long AppliedAmount,
    long ChangeAmount,
    string PaymentMethodKod = null);
