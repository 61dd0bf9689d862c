/*
 * Picks a stable hardware identifier from the machine's network adapters. Loopback, tunnel and
 * adapters whose name or description marks them as virtual, VPN or Bluetooth are dropped, as are
 * those with no physical address or an all-zero one. The remaining addresses become hex strings
 * and are sorted ordinally, so the same set of adapters always gives the same first value whatever
 * order the OS lists them in.
 */
using System.Net.NetworkInformation;

namespace Drabeno.LocalCore.Fiscal;

public static class FiscalHardwareIdResolver
{
    public static string? ResolveDefaultHardwareId()
    {
        return CandidateAdapters()
            .OrderBy(mac => mac, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    public static IReadOnlyList<string> ListCandidateHardwareIds()
    {
        return CandidateAdapters()
            .OrderBy(mac => mac, StringComparer.Ordinal)
            .ToList();
    }

    private static IEnumerable<string> CandidateAdapters()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            // Name and description are lower-cased so the substring filters below match regardless
            // of letter case.
            var name = nic.Name.ToLowerInvariant();
            var description = nic.Description.ToLowerInvariant();
            if (ContainsAny(name, "vpn", "virtual", "loopback", "bluetooth", "pseudo", "tap", "tun", "vmware", "hyper-v", "virtualbox") ||
                ContainsAny(description, "vpn", "virtual", "bluetooth", "pseudo", "tap-windows", "vmware", "hyper-v", "virtualbox"))
                continue;

            var bytes = nic.GetPhysicalAddress()?.GetAddressBytes();
            if (bytes is null || bytes.Length == 0 || bytes.All(b => b == 0))
                continue;

            // Convert.ToHexString writes uppercase hex with no separators, so a six-byte address
            // becomes a 12-character string.
            yield return Convert.ToHexString(bytes);
        }
    }

    private static bool ContainsAny(string haystack, params string[] needles)
        => needles.Any(haystack.Contains);
}
