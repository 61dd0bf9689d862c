using System.Net;
using System.Net.Sockets;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>
/// Lightweight host check: returns true only for RFC1918/loopback/link-local literal IPs.
/// Anything else (public IP, any DNS name) is rejected so a misconfigured deployment can't
/// take this driver to the public internet.
/// </summary>
public static class HuginPrivateNetworkGuard
{
    public static bool IsPrivateLanHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        // Only literal addresses pass; a DNS name fails here and is never resolved.
        if (!IPAddress.TryParse(host, out var ip))
        {
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || IsUniqueLocalIPv6(ip);
        }

        if (IPAddress.IsLoopback(ip)) return true;
        var bytes = ip.GetAddressBytes();
        // IPv4 RFC1918 + link-local.
        return bytes[0] switch
        {
            10 => true,
            172 => bytes[1] is >= 16 and <= 31,
            192 => bytes[1] == 168,
            169 => bytes[1] == 254,
            _ => false,
        };
    }

    private static bool IsUniqueLocalIPv6(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        return (bytes[0] & 0xFE) == 0xFC; // fc00::/7.
    }
}
