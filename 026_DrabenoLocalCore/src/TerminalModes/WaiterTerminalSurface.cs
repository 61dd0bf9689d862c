using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.TerminalModes;

/// <summary>Garson PC modundaki terminalin ödeme yüzeyi: okuma dışı isteklerde para doğuran uçlar
/// bu terminalde reddedilir.</summary>
public static class WaiterTerminalSurface
{
    public const string DeniedCode = "TERMINAL_MODE_WAITER_NO_PAYMENT";

    public const string DeniedMessage =
        "Bu terminal Garson PC modunda: ödeme alma, adisyon kapatma, indirim ve satış kasadan yapılır. "
        + "Gerekirse Mühendis Girişi > Teknik Servis > Terminal Modu'ndan bu terminale kapatma izni verilebilir.";

    /// <summary>
    /// The pattern is anchored at both ends and allows one trailing slash. So "/sales" and
    /// "/SALES/" match, but "/sales/123" does not.
    /// </summary>
    private static Regex Route(string pattern) => new(
        "^" + pattern + "/?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsMoneyOperation(string method, string path)
    {
        // GET, HEAD and OPTIONS are never blocked, so read routes sharing a path with a money
        // route stay open.
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method)) return false;
        foreach (var route in MoneyRoutes) if (route.IsMatch(path)) return true;
        return false;
    }

    /// <summary>
    /// Order does not matter, because the first match blocks the request. A new money endpoint is
    /// only blocked once its pattern is added here.
    /// </summary>
    private static readonly Regex[] MoneyRoutes =
    [
        // Ödeme alma + ödeme iptali.
        Route(@"/restaurant/checks/[^/]+/payments(/[^/]+/cancel)?"),
        // Adisyonu kapatma + beyanlı kapatma/teslimat iadesi/ödeme düzeltmesi/bahşiş/sadakat kullanımı.
        Route(@"/restaurant/checks/[^/]+/(close|settle-declared|delivery-refund|payment-correction|tip|loyalty-redeem)"),
        // Adisyon düzeltmeleri ve iptalleri.
        Route(@"/restaurant/checks/[^/]+/adjustments(/[^/]+/cancel)?"),
        // Pro cari aşım onayı.
        Route(@"/restaurant/checks/[^/]+/pro-cari/override"),
        // Doğrudan satış: yeni fiş, belge iptali, satış iptali/iadesi/mali belge.
        Route(@"/sales"), Route(@"/sales/document-cancel"), Route(@"/sales/[^/]+/(cancel|returns|fiscal/[^/]+)"),
        // Para doğuran müstakil uçlar: iade, paket siparişi, kurye tahsilatı/mutabakatı/hesabı,
        // cari tahsilat/ödeme ve veresiye fişi kesimi.
        Route(@"/returns(/.*)?"), Route(@"/retail-package-orders(/.*)?"), Route(@"/courier-dispatches/[^/]+/collect-payment"), Route(@"/courier-settlements(/.*)?"),
        Route(@"/courier-account/.+"), Route(@"/backoffice/cari/[^/]+/(tahsilat|odeme)"), Route(@"/backoffice/cari/[^/]+/veresiye-fisleri/[^/]+/kes"),
        // Kasa hesabı, kasa→kasa transferi ve eşleşme kasa hareketidir.
        Route(@"/backoffice/kasa-(hesap|transfer|eslesme)(/.*)?"),
    ];
}
