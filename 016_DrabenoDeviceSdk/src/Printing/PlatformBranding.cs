using System.Reflection;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Sipariş platformlarının fişte gösterilen adları ve gömülü logo PNG'leri.
/// Logolar ilk okumadan sonra önbellekte tutulur.
/// </summary>
public static class PlatformBranding
{
    /// <summary>
    /// Codes match case-insensitively. Two codes share one logo file, so they share one cache
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string? Logo)> Platforms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["yemeksepeti"] = ("YEMEKSEPETİ", "yemeksepeti.png"),
        ["trendyol_go"] = ("UBER EATS - TRENDYOL GO", "uber-eats.png"),
        ["uber_eats"] = ("UBER EATS", "uber-eats.png"),
        ["getir"] = ("GETİR", "getir.png"),
        ["migros"] = ("MİGROS YEMEK", "migros.png"),
    };

    /// <summary>
    /// Keyed by logo file name, not platform code, so a shared file is read only once.
    /// </summary>
    private static readonly Dictionary<string, byte[]?> Cache = new(StringComparer.Ordinal);

    /// <summary>Bilinen platformun görünen adı; bilinmeyen kodda kodun büyük harfli hali.</summary>
    public static string Name(string providerCode) =>
        Platforms.TryGetValue(providerCode, out var entry) ? entry.Name : providerCode.ToUpperInvariant();

    /// <summary>Logo PNG baytları; platform bilinmiyorsa, logosu yoksa ya da kaynak bulunamazsa null döner.</summary>
    public static byte[]? LogoPng(string providerCode)
    {
        // Unknown code or a platform without a logo returns null without touching the cache.
        if (!Platforms.TryGetValue(providerCode, out var entry) || entry.Logo is null)
        {
            return null;
        }

        // One lock covers lookup and load, so parallel callers never read the same resource twice.
        lock (Cache)
        {
            if (Cache.TryGetValue(entry.Logo, out var cached))
            {
                // The same array instance is returned on every call; callers must not change it.
                return cached;
            }

            using var stream = typeof(PlatformBranding).Assembly.GetManifestResourceStream($"Drabeno.DeviceSdk.PlatformLogos.{entry.Logo}");
            byte[]? bytes = null;
            if (stream is not null)
            {
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                bytes = memory.ToArray();
            }

            // A missing resource is cached as null too, so later calls don't search the assembly
            // again.
            Cache[entry.Logo] = bytes;
            return bytes;
        }
    }
}
