/*
 * Keeps the tunnel and cloud base URLs side by side, along with whether the tunnel lookup failed,
 * and picks a single target for whichever path is requested.
 */
namespace Drabeno.LocalCore.Bridge;

/// <summary>Tünel ve bulut köprüsü hedeflerini ayrı ayrı saklar; bir yol sorulduğunda yalnız o yolun hedefi döner.</summary>
public sealed record BridgeRemoteRoutes(
    string? TunnelBaseUrl,
    string? CloudBaseUrl,
    bool TunnelLookupFailed)
{
    /// <summary>
    /// "tunnel" or "cloud" forces that route and gives none if its URL is missing; any other value
    /// prefers the tunnel and falls back to cloud only if the lookup did not fail.
    /// </summary>
    public BridgeRemoteTarget ForWaiter(string path) => path switch
    {
        BridgeRemoteResolver.ModeTunnel => TunnelTarget(),
        "cloud" => CloudTarget(),
        _ => TunnelBaseUrl is not null ? TunnelTarget()
            : !TunnelLookupFailed ? CloudTarget()
            : new BridgeRemoteTarget(BridgeRemoteResolver.ModeNone, null),
    };

    private BridgeRemoteTarget TunnelTarget() => TunnelBaseUrl is null
        ? new BridgeRemoteTarget(BridgeRemoteResolver.ModeNone, null)
        : new BridgeRemoteTarget(BridgeRemoteResolver.ModeTunnel, TunnelBaseUrl);

    private BridgeRemoteTarget CloudTarget() => CloudBaseUrl is null
        ? new BridgeRemoteTarget(BridgeRemoteResolver.ModeNone, null)
        : new BridgeRemoteTarget(BridgeRemoteResolver.ModeBridge, CloudBaseUrl);
}
