namespace Drabeno.LocalCore.Notifications;

/// <summary>
/// One server-originated notification exactly as it appears in the
/// GET /api/notifications bell-load response.
/// </summary>
public sealed record ServerNotificationItem(
    string NotificationId,
    string Type,
    string DisplayMode,
    string Severity,
    string Title,
    string Body,
    string? ActionUrl,
    DateTimeOffset? ExpiresAtUtc,
    bool ShowOnce,
    bool RequireAcknowledgement,
    string? ActionsJson,
    DateTimeOffset? StartsAtUtc);
