namespace Drabeno.LocalCore.Online;

/// <summary>String constants for <c>OnlineOrder.Status</c>. Constants (not an enum) because
/// platforms invent statuses the local shop doesn't model — so unknown values pass through
/// instead of throwing.</summary>
public static class OnlineOrderStatus
{
    public const string Received = "RECEIVED";
    public const string AwaitingAcceptance = "AWAITING_ACCEPTANCE";
    public const string Accepted = "ACCEPTED";
    public const string Preparing = "PREPARING";
    public const string Ready = "READY";
    public const string ReadyForPickup = "READY_FOR_PICKUP";
    public const string CourierAssigned = "COURIER_ASSIGNED";
    public const string PickedUp = "PICKED_UP";
    public const string Delivered = "DELIVERED";
    public const string Rejected = "REJECTED";
    public const string Cancelled = "CANCELLED";
    /// <summary>
    /// DeliveryFailed is not in Terminal below, so orders in this state stay among those the queue
    /// keeps asking for.
    /// </summary>
    public const string DeliveryFailed = "DELIVERY_FAILED";
    public const string Completed = "COMPLETED";

    /// <summary>
    /// Ordinal comparison makes membership case-sensitive, so "received" is not a known status. A
    /// new constant above must be added here too, or All will not report it.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Received, AwaitingAcceptance, Accepted, Preparing, Ready, ReadyForPickup,
        CourierAssigned, PickedUp, Delivered, Rejected, Cancelled, DeliveryFailed, Completed,
    };

    /// <summary>Orders in these states are at an end — the queue stops asking for them.</summary>
    public static readonly IReadOnlySet<string> Terminal = new HashSet<string>(StringComparer.Ordinal)
    {
        Delivered, Rejected, Cancelled, Completed,
    };
}
