namespace Drabeno.LocalCore.Licensing;

/// <summary>Cloud / health hints.</summary>
public sealed record TunnelHeartbeat(
    string Hostname,
    bool AgentRunning,
    bool QrBaseUrlOnTunnel = false,
    bool QrTokensIssuedOnTunnel = false,
    bool WaiterRemoteEnabled = false,
    bool FieldSalesRemoteEnabled = false);
