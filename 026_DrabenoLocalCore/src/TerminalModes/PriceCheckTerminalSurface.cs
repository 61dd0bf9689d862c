/*
 * Decides whether a request is blocked on a price-check terminal. Reads always pass. Any write
 * that WaiterTerminalSurface counts as a money operation is blocked, and so are parked sales,
 * inventory documents and every restaurant route below the listed roots.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.TerminalModes;

public static class PriceCheckTerminalSurface
{
    public const string DeniedCode = "TERMINAL_MODE_PRICE_CHECK_ONLY";
    public const string DeniedMessage = "Bu terminal Fiyat Gör modunda: yalnız fiyat sorgulanır; satış, iade, belge ve tahsilat kasadan yapılır. Gerekirse Mühendis Girişi > Teknik Servis > Terminal Modu'ndan değiştirilebilir.";

    private static Regex Route(string pattern) => new(
        "^" + pattern + "/?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex[] ExtraRoutes =
    {
        Route("/pos/parked-sales(/.*)?"),
        Route("/pos/inventory-documents(/.*)?"),
        Route("/restaurant/(checks|tables|table-sessions|qr-orders|reservations|waitlist)(/.*)?")
    };

    /// <summary>
    /// Returns true to refuse. It uses only the method and path, with no body or database access,
    /// so it runs synchronously.
    /// </summary>
    public static bool IsDeniedOperation(string method, string path)
    {
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method)) return false;
        if (WaiterTerminalSurface.IsMoneyOperation(method, path)) return true;
        foreach (var route in ExtraRoutes)
            if (route.IsMatch(path)) return true;
        return false;
    }
}
