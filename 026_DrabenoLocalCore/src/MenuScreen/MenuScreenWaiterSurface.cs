using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// Garson oturumunun erişim sınırı: menü ekranı v2'nin garson oturumu (amr=menu_screen_waiter)
/// YALNIZ adisyon ve masa yüzeyine erişir — ödeme/ayar/rapor/personel/stok yüzeyine HİÇBİRİNE.
/// {@link Classify} her isteği yol ve yönteme göre sınıflar. Listede olmayan yol reddedilir.
/// </summary>
public static class MenuScreenWaiterSurface
{
    public const string AuthenticationMethod = "menu_screen_waiter";
    public const string DeniedCode = "MENU_SCREEN_WAITER_DENIED";

    public static bool IsWaiterPrincipal(ClaimsPrincipal user)
        => user.FindFirstValue("amr") == AuthenticationMethod;

    public enum Verdict { Allowed, NeedsTransferPermission, Denied }

    /// <summary>
    /// Garson oturumu için istek sınıflandırması. NeedsTransferPermission: adisyonun masa
    /// aktarımı — çağıran, kullanıcının aktarma iznini ayrıca denetler.
    /// </summary>
    public static Verdict Classify(string method, string path)
    {
        // Only this exact path is allowed. "/health/live/" or any subpath goes through the rules
        // below.
        if (path.Equals("/health/live", StringComparison.OrdinalIgnoreCase)) return Verdict.Allowed;
        // Leading and trailing slashes are dropped, so "/restaurant/checks/" is treated the same
        // as "restaurant/checks".
        var s = path.Trim('/').Split('/');
        var isGet = HttpMethods.IsGet(method);
        var isPost = HttpMethods.IsPost(method);
        var isDelete = HttpMethods.IsDelete(method);

        if (Is(s, "menu-screen", "waiter", "me")) return isGet ? Verdict.Allowed : Verdict.Denied;
        if (s.Length < 2 || !s[0].Equals("restaurant", StringComparison.OrdinalIgnoreCase))
            return Verdict.Denied;
        if (isGet)
        {
            if (!(Is(s, "restaurant", "floor-state")
                || Is(s, "restaurant", "tables")
                || Is(s, "restaurant", "checks")
                || Is(s, "restaurant", "checks", "*")
                || Is(s, "restaurant", "waiter", "capabilities")
                || Is(s, "restaurant", "products", "*", "modifiers")))
                return Verdict.Denied;
            return Verdict.Allowed;
        }

        // Presence and check-request accept both POST and DELETE. Every other mutation must be a
        // POST, so PUT and PATCH are always denied.
        var mutation = isPost || isDelete;
        if (Is(s, "restaurant", "checks", "*", "presence"))
            return mutation ? Verdict.Allowed : Verdict.Denied;
        if (Is(s, "restaurant", "tables", "*", "check-request"))
            return mutation ? Verdict.Allowed : Verdict.Denied;
        if (!isPost) return Verdict.Denied;
        // Bu ekranın kendi adisyon akışı: açma, satır işlemleri, mutfağa gönderme,
        // taslak iptali, boş adisyonu kapatma.
        if (Is(s, "restaurant", "checks")
            || Is(s, "restaurant", "checks", "*", "lines")
            || Is(s, "restaurant", "checks", "*", "send-to-kitchen")
            || Is(s, "restaurant", "checks", "*", "discard-draft")
            || Is(s, "restaurant", "checks", "*", "close-empty"))
            return Verdict.Allowed;
        // Allowing this is left to the caller, which must still check the user's transfer
        // permission.
        if (Is(s, "restaurant", "checks", "*", "transfer-table")) return Verdict.NeedsTransferPermission;
        return Verdict.Denied;
    }

    private static bool Is(string[] s, params string[] pattern)
    {
        // The segment count must match exactly, so an allowed path with extra segments is denied.
        // "*" matches only a non-empty segment, so "checks//lines" does not match.
        if (s.Length != pattern.Length) return false;
        for (var i = 0; i < pattern.Length; i++)
            if (!(pattern[i] == "*" ? s[i].Length > 0 : s[i].Equals(pattern[i], StringComparison.OrdinalIgnoreCase))) return false;
        return true;
    }
}
