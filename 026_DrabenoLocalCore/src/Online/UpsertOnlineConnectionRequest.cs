namespace Drabeno.LocalCore.Online;

/// <summary>
/// The online connection form as posted to the API.
///
/// <paramref name="ServiceUserId"/> is optional and defaults to null.
/// </summary>
public sealed record UpsertOnlineConnectionRequest(
    string DisplayName,
    bool IsEnabled,
    string ProviderStoreId,
    bool AutoAccept,
    int DefaultPrepMinutes,
    string? IntegrationMode,
    bool NotifySound,
    bool NotifyWindows,
    bool BringToFront,
    string? ServiceUserId = null);

/// <summary>
/// Nullable, so an accept may omit the prep time.
/// </summary>
public sealed record AcceptOnlineOrderRequest(int? PrepMinutes);

/// <summary>
/// Declared non-nullable: a reject is expected to name a reason.
/// </summary>
public sealed record RejectOnlineOrderRequest(string ReasonCode);
