namespace Drabeno.LocalCore.Notifications;

/// <summary>
/// One notification whose per-device lifecycle state still has to be sent to the server:
/// delivered, seen and/or acknowledged.
/// </summary>
public sealed record PendingNotificationSync(
    string NotificationId,
    bool NeedsDelivered,
    bool NeedsSeen,
    bool NeedsAck);
