/*
 * Decides whether a request arriving over the cloud bridge may reach the local server. The method
 * and path shape are checked first, then the path is checked against the API list of the named
 * surface, and only then are the surface and local path set. On any false result, surface stays
 * None and localPath stays empty.
 */
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.FieldSales;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Bridge;

/// <summary>Bulut köprüsünden gelen isteğin yüzeyini ve yerel yolunu çözer; listede olmayan yol yerele hiç ulaşmaz.</summary>
public static class BridgeAllowlist
{
    private static readonly string[] Methods = ["GET", "HEAD", "POST", "PUT", "PATCH", "DELETE"];

    public static bool TryResolve(string? surfaceName, string? method, string? path, out BridgeSurface surface, out string localPath)
    {
        surface = BridgeSurface.None;
        localPath = string.Empty;
        // A missing method counts as GET and case is ignored, so "post" passes as POST.
        var verb = string.IsNullOrWhiteSpace(method) ? "GET" : method.ToUpperInvariant();
        // A path must be absolute and contain no "..", backslash or double slash before any
        // surface list is consulted.
        if (!Methods.Contains(verb) || string.IsNullOrEmpty(path) || path[0] != '/'
            || path.Contains("..", StringComparison.Ordinal) || path.Contains('\\') || path.Contains("//", StringComparison.Ordinal))
        {
            return false;
        }
        // Her yüzey kendi API listesiyle ve kendi uygulama önekiyle sınırlıdır.
        var allowed = surfaceName switch
        {
            BridgeProtocol.CapabilityWaiter => WaiterSurface.IsAllowedApiPath(path) || WaiterSurface.TryGetRemoteRelativePath(path, out _),
            BridgeProtocol.CapabilityFieldSales => FieldSalesSurface.IsAllowedApiPath(path) || FieldSalesSurface.TryGetRemoteRelativePath(path, out _),
            BridgeProtocol.CapabilityCourier => CourierAppSurface.IsAllowedApiPath(path),
            _ => false,
        };
        // An unknown surface name is never allowed; courier accepts only its API paths, while
        // waiter and field sales also accept their remote relative app paths.
        if (!allowed)
        {
            return false;
        }
        // Unknown names were rejected above, so the default arm is reached only by the courier
        // capability.
        surface = surfaceName switch
        {
            BridgeProtocol.CapabilityWaiter => BridgeSurface.Waiter,
            BridgeProtocol.CapabilityFieldSales => BridgeSurface.FieldSales,
            _ => BridgeSurface.Courier,
        };
        // The path is passed on unchanged, with no prefix stripped.
        localPath = path;
        return true;
    }
}
