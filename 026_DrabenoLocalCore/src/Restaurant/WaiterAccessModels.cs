/*
 * Immutable records: three single-value ones carrying a TLS flag, a remote path string and a
 * remote flag, and a status snapshot combining configured and live LAN, TLS and remote connection
 * details.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record WaiterAccessTlsRequest(bool Enabled);

/// <summary>
/// Path is stored as given; the status snapshot's RemotePath falls back to "both" when unset.
/// </summary>
public sealed record WaiterAccessRemotePathRequest(string Path);

public sealed record WaiterAccessRemoteRequest(bool Enabled);

/// <summary>Snapshot para o hub UI / auth-status — calculado em runtime, não persistido.</summary>
public sealed record WaiterAccessStatus(
    bool ConfiguredEnabled,
    bool ListeningNow,
    bool RestartRequired,
    string LanHost,
    int LanPort,
    bool TlsEnabled,
    bool ConfiguredTlsEnabled,
    string ConnectUrl,
    string ConfiguredConnectUrl,
    bool RemoteEnabled,
    bool RemoteAvailable,
    string RemoteConnectUrl,
    Bridge.BridgeStatus? Bridge = null,
    string RemoteMode = "none",
    string RemotePath = "both",
    string? TunnelConnectUrl = null,
    string? CloudConnectUrl = null);
