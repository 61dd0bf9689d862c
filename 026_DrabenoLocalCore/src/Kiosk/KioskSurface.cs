using System.Security.Claims;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Authorization vocabulary for the kiosk surface (authority matrix).
/// </summary>
public static class KioskSurface
{
    /// <summary>
    /// Path prefixes a kiosk principal may ever reach. Everything else the host exposes is
    /// off-limits by construction, independent of role claims.
    /// </summary>
    public static bool IsAllowedApiPath(string path) =>
        path.Equals("/kiosk", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/kiosk/", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/health/live", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kiosk routes that carry configuration or mutate provisioning.
    /// </summary>
    public static bool IsConfigOrProvisionPath(string path) =>
        path.StartsWith("/kiosk/configs", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/kiosk/bundles", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/kiosk/upsell-rules", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/kiosk/reports", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/kiosk/admin/provision", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/kiosk/admin/deprovision", StringComparison.OrdinalIgnoreCase);

    /// <summary>True iff this principal was authenticated as a kiosk.</summary>
    public static bool IsKioskPrincipal(ClaimsPrincipal? user) => KioskIdentityService.IsKioskPrincipal(user);

    /// <summary>
    /// This matches /kiosk/terminal/state, any /kiosk/sessions/... path ending in /heartbeat, and
    /// any /kiosk/sessions/ path with exactly three slashes. For example, "/kiosk/sessions/abc"
    /// matches, but "/kiosk/sessions/abc/items" has four slashes and does not.
    /// </summary>
    public static bool IsNoisyPollingPath(string? path)
    {
        // A null path is never treated as noisy.
        if (path is null)
        {
            return false;
        }

        return path.Equals("/kiosk/terminal/state", StringComparison.OrdinalIgnoreCase)
            || (path.StartsWith("/kiosk/sessions/", StringComparison.OrdinalIgnoreCase)
                && (path.EndsWith("/heartbeat", StringComparison.OrdinalIgnoreCase)
                    || path.Count(c => c == '/') == 3));
    }

    public const string DeniedCode = "KIOSK_SURFACE_DENIED";
}
