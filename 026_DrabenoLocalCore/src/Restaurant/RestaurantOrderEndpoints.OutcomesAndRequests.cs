/*
 * Declares the private outcome enums used inside the restaurant order endpoints and the immutable
 * request records for delivery refunds, payment corrections, supplements, zone and cari changes,
 * and declared settlement.
 */
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    private enum CloseReversalOutcome
    {
        Reversed,
        ReceiptFinalized,
        NotReversed
    }

    private enum SaleUndoOutcome
    {
        Undone,
        ReceiptFinalized,
        NotReversed
    }
}

public sealed record DeliveryRefundRequest(
    string ClientRequestId,
    string Reason,
    IReadOnlyList<DeliveryRefundLineRequest> Lines);

/// <summary>
/// Quantity is a long and Disposition a free string; the record itself applies no range or value
/// checks.
/// </summary>
public sealed record DeliveryRefundLineRequest(
    string SaleLineId,
    long Quantity,
    string Disposition);

public sealed record DeliveryPaymentCorrectionRequest(
    string ClientRequestId,
    string ToMethod,
    string Reason);

public sealed record DeliverySupplementRequest(string ClientRequestId);

public sealed record SetCheckDeliveryZoneRequest(string ZoneId, string ClientRequestId);

public sealed record SetRestaurantCheckCariRequest(string CariId);

public sealed record RestaurantCheckProCariOverrideRequest(string Action, string Reason);

/// <summary>
/// Every member after ClientRequestId defaults to null, so a request may carry only its id and
/// leave method, tendered amount, customer, approval and note unset.
/// </summary>
public sealed record SettleDeclaredRequest(
    string ClientRequestId,
    string? CollectionMethod = null,
    long? DeclaredTenderedAmount = null,
    string? CustomerId = null,
    ManagerApprovalRequest? ManagerApproval = null,
    string? Note = null);
