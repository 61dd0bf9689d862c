/*
 * Immutable request records carry client input for opening a restaurant check, adding a line,
 * setting a line's unit price, reopening and continuing a check. Each starts with a
 * ClientRequestId, and records compare by value.
 */
namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// The collection method and declared tendered amount are null unless given.
/// </summary>
public sealed record OpenRestaurantCheckRequest(
    string ClientRequestId,
    string CheckType,
    string TableId,
    int GuestCount,
    string Note,
    string CustomerId,
    string CustomerPhone,
    string CustomerName,
    string DeliveryAddress,
    string DeliveryRegion,
    string DeliveryCourierName,
    string? CollectionMethod = null,
    long? DeclaredTenderedAmount = null);

/// <summary>
/// Modifier option ids are null when omitted, and SeparateLine is false unless set.
/// </summary>
public sealed record AddRestaurantCheckLineRequest(
    string ClientRequestId,
    string ProductId,
    long Quantity,
    string Note,
#pragma warning disable CA1002
    IReadOnlyList<string>? ModifierOptionIds = null,
#pragma warning restore CA1002
    bool SeparateLine = false);

/// <summary>
/// Carries a row version and a manager approval along with the new unit price.
/// </summary>
public sealed record SetRestaurantCheckLinePriceRequest(
    string ClientRequestId,
    long UnitPrice,
    long RowVersion,
    Drabeno.LocalCore.Sales.ManagerApprovalRequest ManagerApproval);

public sealed record ReopenRestaurantCheckRequest(
    string ClientRequestId,
    string Method,
    string ReasonCode,
    string Reason,
    string? TargetTableId = null);

/// <summary>
/// TargetTableId is null unless given.
/// </summary>
public sealed record ContinueRestaurantCheckRequest(
    string ClientRequestId,
    string? TargetTableId = null);
