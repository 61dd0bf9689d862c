/*
 * Declares immutable request records for creating, reassigning and transitioning courier
 * dispatches, collecting payment, and posting or reversing courier account entries; each of the
 * six starts with a client request identifier.
 */
namespace Drabeno.LocalCore.Courier;

public sealed record CreateCourierDispatchRequest(
    string ClientRequestId,
    string SourceType,
    string SourceId,
    string CourierId,
    string? PromisedAt = null,
    string? DeliveryOwner = null,
    string? CollectionOwner = null,
    string? OriginDeviceId = null,
    bool DepartImmediately = false);

public sealed record ReassignCourierDispatchRequest(
    string ClientRequestId,
    string CourierId,
    string? Reason = null);

/// <summary>
/// Cash and card amounts are nullable here, so a transition can leave them out, whereas the collect
/// request defaults both to zero.
/// </summary>
public sealed record CourierDispatchTransitionRequest(
    string ClientRequestId,
    string? Reason = null,
    long? CollectedCash = null,
    long? CollectedCard = null);

public sealed record CollectCourierPaymentRequest(
    string ClientRequestId,
    long CollectedCash = 0,
    long CollectedCard = 0);

public sealed record CourierAccountEntryRequest(
    string ClientRequestId,
    string CourierId,
    long Amount,
    string Reason,
    string? Direction = null,
    string? DispatchId = null);

public sealed record ReverseCourierEntryRequest(
    string ClientRequestId,
    string Reason);
