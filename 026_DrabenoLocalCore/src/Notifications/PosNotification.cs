namespace Drabeno.LocalCore.Notifications;

/// <summary>
/// Shape of a notification record as PosSite's UI consumes it. Identical for
/// server-originated and locally-originated notifications — the UI never branches
/// on the source.
/// </summary>
public sealed record PosNotification(
    string NotificationId,
    long ServerSeq,
    string Title,
    string Body,
    string Severity,
    string DisplayMode,
    string Type,
    string? ActionUrl,
    string? ActionsJson, // raw JSON string as received from server / stored locally
    bool ShowOnce,
    bool RequireAck,
    DateTimeOffset? StartsAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset ReceivedAtUtc,
    DateTimeOffset? DisplayedAtUtc,
    DateTimeOffset? SeenAtUtc,
    DateTimeOffset? AcknowledgedAtUtc,
    bool DeliveredSynced,
    bool SeenSynced,
    bool AckSynced,
    bool Dismissed);

/// <summary>
/// Id convention for locally-originated (Tier A) notifications. The reserved
/// "local:" prefix guarantees no collision with GUID notification_ids from the
/// server. The source segment keeps ids unique per origin; the per-source id must
/// already be unique within its own table.
/// </summary>
public static class PosNotificationIds
{
    /// <summary>
    /// Local and IsLocal both read this constant, so they always agree on what marks a local id.
    /// </summary>
    public const string LocalPrefix = "local:";

    /// <summary>Type string that marks a gateway-pushed message.</summary>
    public const string PatronMessageType = "PATRON_MESSAGE";

    /// <summary>
    /// For example, Local("orders", "42") gives "local:orders:42", which IsLocal accepts.
    /// </summary>
    public static string Local(string source, string id) => $"{LocalPrefix}{source}:{id}";

    /// <summary>
    /// Ordinal match is case-sensitive and culture-independent, so "LOCAL:x" is not treated as
    /// local. A null id throws rather than returning false.
    /// </summary>
    public static bool IsLocal(string notificationId)
        => notificationId.StartsWith(LocalPrefix, StringComparison.Ordinal);
}
