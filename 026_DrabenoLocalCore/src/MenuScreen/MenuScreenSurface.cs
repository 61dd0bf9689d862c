/*
 * Defines the narrow set of request paths a menu screen machine may call. Allowed paths are
 * /health/live plus any /menu-screen/ path not under a back-office prefix, all compared ignoring
 * case. Because the back-office check uses prefix matching, "/Menu-Screen/Configs/1" is denied
 * while "/menu-screen/catalog" is allowed.
 */
using System.Security.Claims;

namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// Menü ekranı makinesinin erişebildiği dar API yüzeyi.
/// </summary>
public static class MenuScreenSurface
{
    public const string DeniedCode = "MENU_SCREEN_SURFACE_DENIED";

    /// <summary>Menü ekranı sanal kullanıcısının erişebildiği path'ler.</summary>
    public static bool IsAllowedApiPath(string path) =>
        path.StartsWith("/menu-screen/", StringComparison.OrdinalIgnoreCase) && !IsBackofficePath(path)
        || path.Equals("/health/live", StringComparison.OrdinalIgnoreCase);

    /// <summary>Arka ofis yüzeyi — menü ekranı makinesine açık değil.</summary>
    public static bool IsBackofficePath(string path) =>
        path.StartsWith("/menu-screen/configs", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/menu-screen/terminals", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/menu-screen/waiter-pins", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/menu-screen/admin/provision", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/menu-screen/admin/deprovision", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Delegates to the identity service so the amr check lives in one place.
    /// </summary>
    public static bool IsMenuScreenPrincipal(ClaimsPrincipal user) => MenuScreenIdentityService.IsMenuScreenPrincipal(user);
}
