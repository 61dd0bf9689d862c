namespace Drabeno.LocalCore.Notifications;

/// <summary>
/// Device notification feed payload. <paramref name="WithdrawnIds"/> lists notifications the
/// kiosk should retire from its local copy. <paramref name="NextPollSeconds"/> is the
/// adaptive polling hint (null when absent).
/// </summary>
public sealed record ServerNotificationFeed(
    List<ServerNotificationItem> Items,
    long NextCursor,
    bool HasMore,
    string ServerTimeUtc,
    List<string>? WithdrawnIds = null,
    int? NextPollSeconds = null);
