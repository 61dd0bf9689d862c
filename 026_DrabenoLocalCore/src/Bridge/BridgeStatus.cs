/*
 * Snapshot of the bridge's enabled and connected flags, last error and optional reconnect delay in
 * seconds.
 */
namespace Drabeno.LocalCore.Bridge;

public sealed record BridgeStatus(
    bool Enabled,
    bool Connected,
    DateTimeOffset? Since,
    string? LastError,
    DateTimeOffset? LastErrorAt,
    int? ReconnectInSeconds);
