using System.Text.Json;

namespace Drabeno.LocalCore.Industry;

/// <summary>
/// Sektör tabanının üzerine açılan ek yetenekler (<c>tenants.capability_addons</c>, JSON dizi
/// metni). Bkz. <see cref="IndustryCapabilitiesResolver"/>.
/// </summary>
public static class CapabilityAddons
{
    public static IReadOnlyList<string> All { get; } =
    [
        "weighted", "label_scale", "extra_units", "variants", "catalog_lookup", "preparation_printer", "modifiers", "recipes",
    ];

    /// <summary>Bağımlı ek yetenek yalnız gerektirdiğiyle birlikte açılabilir.</summary>
    public static IReadOnlyList<(string Dependent, string Required)> Requires { get; } =
    [
        ("label_scale", "weighted"),
    ];

    public static bool IsValid(string addon) => All.Contains(addon, StringComparer.Ordinal);

    /// <summary>Bilinmeyenleri atar, tekrarları birleştirir, <see cref="All"/> sırasına dizer.</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? addons)
    {
        var set = new HashSet<string>(addons?.Select(a => a.Trim()) ?? [], StringComparer.Ordinal);
        return All.Where(set.Contains).ToArray();
    }

    /// <summary>Boş ya da okunamayan metin boş küme olur.</summary>
    public static IReadOnlyList<string> Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return [];
        try
        {
            return Normalize(JsonSerializer.Deserialize<string[]>(stored));
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static string Serialize(IEnumerable<string> addons) => JsonSerializer.Serialize(Normalize(addons));
}
