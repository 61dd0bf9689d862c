/*
 * Accepts a gateway host only when it parses as a literal IP address in a loopback, link-local or
 * private range. Host names and blank strings fail before any range check.
 */
using System.Net;
using System.Net.Sockets;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// PaVo'ya gönderilen isteklerde geçit adresini doğrular.
/// <para>
/// Yalnız özel/yerel IP adresleri kabul edilir; ana bilgisayar adları reddedilir.
/// </para>
/// </summary>
public static class PavoPrivateNetworkGuard
{
    public static bool IsPrivateLanHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        if (!IPAddress.TryParse(host, out var ip))
        {
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || IsUniqueLocalIPv6(ip);
        }

        if (IPAddress.IsLoopback(ip))
        {
            return true;
        }

        var bytes = ip.GetAddressBytes();
        return bytes[0] switch
        {
            10 => true, // 10.0.0.0/8
            172 when bytes[1] >= 16 && bytes[1] <= 31 => true, // 172.16.0.0/12
            192 when bytes[1] == 168 => true, // 192.168.0.0/16
            169 when bytes[1] == 254 => true, // 169.254.0.0/16
            _ => false,
        };
    }

    private static bool IsUniqueLocalIPv6(IPAddress ip)
    {
        var first = ip.GetAddressBytes()[0];
        // Masking off the low bit makes both fc and fd first bytes match.
        return (first & 0xFE) == 0xFC; // fc00::/7
    }
}
