namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
/// Türkçe ölçü birimi sözcüklerini kanonik birimlere çevirir.
/// PACK (koli/kasa/paket/düzine/bağ) ve BASE (adet/kg/gr/lt/ml/mt); kutu/şişe ADET sayılır.
/// </summary>
public static class TurkishUnitNormalizer
{
    /// <summary>
    /// Nothing folds Turkish letters before lookup, so both spellings must be listed. Keys are
    /// matched ignoring case after Normalize trims and lowercases.
    /// </summary>
    private static readonly Dictionary<string, string> PackAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["koli"] = "KOLI", ["koli."] = "KOLI", ["karton"] = "KOLI",
            ["kasa"] = "KASA",
            ["paket"] = "PAKET", ["pkt"] = "PAKET",
            ["duzine"] = "DUZINE", ["düzine"] = "DUZINE",
            ["bağ"] = "BAG", ["bag"] = "BAG",
        };

    private static readonly Dictionary<string, string> BaseAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["adet"] = "ADET", ["ad"] = "ADET", ["ad."] = "ADET", ["tane"] = "ADET", ["tn"] = "ADET",
            ["kutu"] = "ADET", ["şişe"] = "ADET", ["sise"] = "ADET",
            ["kg"] = "KG", ["kilo"] = "KG", ["kilogram"] = "KG",
            ["gr"] = "GR", ["gram"] = "GR",
            ["lt"] = "LT", ["l"] = "LT", ["litre"] = "LT",
            ["ml"] = "ML",
            ["mt"] = "MT", ["metre"] = "MT",
        };

    /// <summary>Canonical birim + PACK mi BASE mi.</summary>
    public sealed record UnitToken(string Canonical, bool IsPack);

    /// <summary>
    /// Türkçe sözcüğü PACK veya BASE canonical'a çevirir. Anlaşılamazsa null.
    /// </summary>
    public static UnitToken? Normalize(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return null;
        // Trailing dots and commas are removed, so "ad." and "kg," match. Pack names are tried
        // before base names.
        var norm = word.Trim().TrimEnd('.', ',').ToLowerInvariant();
        
        // Pack aranır
        if (PackAliases.TryGetValue(norm, out var packC)) return new UnitToken(packC, true);
        
        // Base aranır
        if (BaseAliases.TryGetValue(norm, out var baseC)) return new UnitToken(baseC, false);
        
        // Büyük harfe çevrilmiş kanonik biçim denemeleri
        var up = norm.ToUpperInvariant();
        if (up is "KOLI" or "KASA" or "PAKET" or "DUZINE" or "BAG") return new UnitToken(up, true);
        if (up is "ADET" or "KG" or "GR" or "LT" or "ML" or "MT") return new UnitToken(up, false);
        
        // Unknown words, numbers or misspellings give null rather than a guess.
        return null;
    }

    /// <summary>Ürün birimi sayılabilir mi (boş ya da ADET)?</summary>
    public static bool IsCountableBase(string productUnit) =>
        string.IsNullOrWhiteSpace(productUnit) || 
        productUnit.Equals("ADET", StringComparison.OrdinalIgnoreCase);

    /// <summary>Gösterim/etiket: canonical → Türkçe tek şekil.</summary>
    public static string Label(string canonical) => canonical switch
    {
        "ADET" => "adet", "KOLI" => "koli", "KASA" => "kasa",
        "PAKET" => "paket", "DUZINE" => "düzine", "BAG" => "bağ",
        "KG" => "kg", "GR" => "gr", "LT" => "lt", "ML" => "ml", "MT" => "mt",
        _ => canonical.ToLowerInvariant(),
    };
}
