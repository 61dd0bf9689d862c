/*
 * Request bodies for QR settings and bulk table QR creation; only BaseUrl, ServiceUserId, MenuId
 * and AutoAccept are required.
 */
namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Members other than BaseUrl default to null when the client omits them.
/// </summary>
public sealed record QrSettingsRequest(
        string BaseUrl,
        bool? RequireOpenTable = null,
        int? SessionHours = null,
        string? OrderWindowFrom = null,
        string? OrderWindowUntil = null,
        string? AutoAcceptMode = null,
        int? PendingSlaMinutes = null,
        int? PendingTimeoutMinutes = null);

public sealed record BulkTableQrRequest(
        string ServiceUserId,
        string MenuId,
        bool AutoAccept,
        bool? OrderingEnabled = null,
        bool? ServiceCallsEnabled = null,
        string? LabelPrefix = null);
