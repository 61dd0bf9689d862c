/*
 * Immutable records carry one heartbeat snapshot: the required status fields come first, then
 * optional nested records, with cloud sync able to hold a bridge tunnel state.
 */
using Drabeno.LocalCore.Components;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// The first six parameters must always be supplied; every later one defaults to null, so callers
/// can leave out any section they have nothing for.
/// </summary>
public sealed record HeartbeatPayload(
    string ApplicationVersion,
    string OsVersion,
    long LicenseDocumentVersion,
    string LocalState,
    DateTimeOffset? LastSuccessfulSyncUtc,
    string TerminalHealth,
    string? IndustryType = null,
    string? DbProvisioning = null,
    NetworkOutageHeartbeat? NetworkOutages = null,
    DeviceCapabilitiesHeartbeat? Capabilities = null,
    string? RemoteSupportNodeId = null,
    CloudSyncHeartbeat? CloudSync = null,
    TunnelHeartbeat? Tunnel = null,
    IReadOnlyList<ComponentHeartbeat>? Components = null);

/// <summary>雲端同步狀態心跳。</summary>
public sealed record CloudSyncHeartbeat(
    bool Enabled,
    string? BaseUrl,
    string? CloudInstallationId,
    DateTimeOffset? LastPushAtUtc,
    string? LastError,
    string? StoreId = null,
    string? StoreName = null,
    BridgeHeartbeat? Bridge = null);

/// <summary>本機↔雲端轉發隧道狀態。</summary>
public sealed record BridgeHeartbeat(
    bool Enabled,
    bool Connected,
    DateTimeOffset? Since);
