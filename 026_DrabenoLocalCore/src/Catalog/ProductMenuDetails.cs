namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// QR menü detayları: alerjen / beslenme / kalori / hazırlama / öne çıkan.
/// Alerjen ve beslenme etiketleri sabit kod listesi olarak saklanır (CSV, ör. "gluten,milk");
/// ayrıştırma/birleştirme burada toplanır.
/// </summary>
public static class ProductMenuDetails
{
    /// <summary>Geçerli alerjen kodları.</summary>
    public static readonly IReadOnlyList<string> AllergenCodes =
    [
        "gluten", "crustaceans", "egg", "fish", "peanut", "soy",
        "milk", "nuts", "celery", "mustard", "sesame", "sulphites", "lupin", "molluscs"
    ];

    /// <summary>Geçerli beslenme etiketleri.</summary>
    public static readonly IReadOnlyList<string> DietCodes =
        ["vegan", "vegetarian", "gluten_free", "lactose_free", "spicy"];

    /// <summary>
    /// Eski TR etiketlerinden enum koduna çeviri sözlüğü (büyük/küçük harf duyarsız). Sözlükte olmayan
    /// değerler olduğu gibi (küçük harfe çekilerek) kalır.
    /// </summary>
    static readonly Dictionary<string, string> LegacyAllergenAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sut"] = "milk", ["süt"] = "milk",
        ["yumurta"] = "egg",
        ["balik"] = "fish", ["balık"] = "fish",
        ["findik"] = "nuts", ["fındık"] = "nuts", ["kuruyemis"] = "nuts", ["kuruyemiş"] = "nuts",
        ["yerfistigi"] = "peanut", ["yer fıstığı"] = "peanut",
        ["soya"] = "soy",
        ["kereviz"] = "celery",
        ["hardal"] = "mustard",
        ["susam"] = "sesame",
        ["sulfit"] = "sulphites", ["sülfit"] = "sulphites",
    };

    /// <summary>Kalori üst sınırı (kcal).</summary>
    public const int MaxCaloriesKcal = 20_000;

    /// <summary>Hazırlama süresi üst sınırı (dakika, <see cref="MaxCaloriesKcal"/> ile aynı fikir).</summary>
    public const int MaxPrepMinutes = 600;

    /// <summary>CSV → string[]. <see cref="LegacyAllergenAliases"/>'taki eski TR etiketi enum koduna çevrilir,
    /// diğer her string küçük harfe çekilir; tekrarlar atılır.</summary>
    public static IReadOnlyList<string> Split(string? csv)
    {
        // Null, empty or whitespace input yields an empty list, so a NULL ("unknown") column reads
        // as no tags.
        if (string.IsNullOrWhiteSpace(csv)) return [];
        var list = new List<string>();
        foreach (var raw in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The alias lookup ignores case, so "SÜT" and "süt" both become "milk". Any other
            // value is only lowercased and is not checked against the code lists.
            var normalized = LegacyAllergenAliases.TryGetValue(raw, out var alias) ? alias : raw.ToLowerInvariant();
            // Duplicates are removed after mapping, so "süt,milk" gives a single "milk", and
            // first-seen order is kept.
            if (!list.Contains(normalized, StringComparer.Ordinal)) list.Add(normalized);
        }
        return list;
    }

    /// <summary>string[]/null → CSV (null/boş → null kolon). Trim + lowercase; izinli listede olmayan ilk kod
    /// <paramref name="invalid"/> ile döner.</summary>
    public static string? ToCsv(IReadOnlyList<string>? tags, IReadOnlyList<string> allowed, out string? invalid)
    {
        invalid = null;
        if (tags is null || tags.Count == 0) return null;
        var clean = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in tags)
        {
            // Null and whitespace entries are skipped rather than rejected. Legacy aliases are not
            // applied here, so "süt" fails validation on write.
            var trimmed = (raw?.Trim().ToLowerInvariant()) ?? string.Empty;
            if (trimmed.Length == 0) continue;
            if (!allowed.Contains(trimmed, StringComparer.Ordinal))
            {
                // This reports the caller's original string, untrimmed and in its own case.
                invalid = raw;
                return null;
            }
            clean.Add(trimmed);
        }
        // Output follows the order of the allowed list, not the input, and holds no duplicates:
        // ["Milk", " gluten", "milk"] gives "gluten,milk". A list of only blanks stores NULL.
        return clean.Count == 0 ? null : string.Join(',', allowed.Where(clean.Contains));
    }
}

/// <summary>Ürün detay satırı — <c>GET /catalog/products/{id}/menu-details</c> cevabı.</summary>
public sealed record ProductMenuDetailsDto(
    IReadOnlyList<string> Allergens,
    IReadOnlyList<string> DietTags,
    int? CaloriesKcal,
    int? PrepMinutes,
    bool IsFeatured);

/// <summary>Güncelleme gövdesi — tüm alanlar yazılır; null/boş etiket listeleri ve null sayılar kolonu temizler,
/// null IsFeatured false sayılır.</summary>
public sealed record UpdateProductMenuDetailsRequest(
    IReadOnlyList<string>? Allergens,
    IReadOnlyList<string>? DietTags,
    int? CaloriesKcal,
    int? PrepMinutes,
    bool? IsFeatured);
