using System.Globalization;
using System.Text;

namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>
/// Görsel eşleştirme için ürün adı normalizasyonu: Türkçe harf katlama, ASCII harf/rakam tokenlarına
/// bölme ve sayı, birim ile jenerik pazarlama kelimelerinin çıkarılması.
/// </summary>
public static class ProductNameNormalizer
{
    /// <summary>
    /// Önemli tokenları boşlukla birleştirilmiş olarak döndürür.
    /// </summary>
    public static string NormalizedKey(string? input)
    {
        return string.Join(' ', SignificantTokens(input));
    }

    /// <summary>
    /// <see cref="NormalizedKey"/> ile aynı tokenları ayraçsız birleştirerek döndürür.
    /// </summary>
    public static string CompactKey(string? input)
    {
        return string.Concat(SignificantTokens(input));
    }

    /// <summary>
    /// Normalize edilmiş önemli tokenları döndürür (birim etiketleri, sayılar
    /// ve düşük değerli pazarlama kelimeleri çıkarıldı).
    /// </summary>
    public static IReadOnlyList<string> SignificantTokens(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return Array.Empty<string>();
        }

        // Characters outside ASCII that the fold table does not cover act as separators. For
        // example, "crème" splits into "cr" and "me".
        var folded = FoldTurkish(input);
        var tokens = new List<string>();

        // ASCII harf/rakam dışındaki her karakter token ayracıdır.
        var current = new StringBuilder();
        foreach (var ch in folded)
        {
            if (char.IsAsciiLetterOrDigit(ch))
            {
                current.Append(ch);
                continue;
            }

            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        var significant = new List<string>(tokens.Count);
        foreach (var token in tokens)
        {
            if (token.Length == 0)
            {
                continue;
            }

            // Only all-digit tokens are dropped. "Süt 1 lt" gives ["sut"], but "Süt 1lt" keeps
            // "1lt" as a token.
            if (IsNumeric(token) || UnitTokens.Contains(token) || LowPriorityTokens.Contains(token))
            {
                continue;
            }

            significant.Add(token);
        }

        return significant;
    }

    /// <summary>
    /// Uzantısız dosya adından kompakt anahtar üretir. Ad noktalarla birden fazla parçaya ayrılıyorsa
    /// ilk parça atlanır, kalanlar anahtar için kullanılır.
    /// </summary>
    public static string CompactKeyFromFileName(string fileNameWithoutExtension)
    {
        // "0042.tam.yagli.sut" skips "0042" and gives "tamyaglisut". A name without dots is used
        // whole.
        var parts = fileNameWithoutExtension.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var rest = parts.Length > 1 ? string.Join(' ', parts.Skip(1)) : fileNameWithoutExtension;
        return CompactKey(rest);
    }

    private static bool IsNumeric(string token)
    {
        return token.All(char.IsAsciiDigit);
    }

    // Türkçe kültürle küçük harfe çevirip Türkçe özel harfleri ASCII karşılıklarına katlar.
    private static string FoldTurkish(string input)
    {
        // Under tr-TR, 'I' becomes 'ı' and 'İ' becomes 'i'. The fold then turns 'ı' into 'i', so
        // both end as 'i'.
        var lower = input.ToLower(new CultureInfo("tr-TR"));
        var builder = new StringBuilder(lower.Length);
        foreach (var ch in lower)
        {
            builder.Append(TurkishFold.TryGetValue(ch, out var folded) ? folded : ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Keys are lowercase only because lookup happens after the lowercasing.
    /// </summary>
    private static readonly Dictionary<char, char> TurkishFold = new()
    {
        ['ç'] = 'c',
        ['ğ'] = 'g',
        ['ı'] = 'i',
        ['ö'] = 'o',
        ['ş'] = 's',
        ['ü'] = 'u',
        ['î'] = 'i'
    };

    // Birim ve ambalaj kelimeleri.
    private static readonly HashSet<string> UnitTokens = new(StringComparer.Ordinal)
    {
        "kg", "kilogram", "gr", "g", "gram", "adet", "tane", "paket", "koli", "litre", "lt", "ml"
    };

    // Ürünü ayırt etmeyen jenerik pazarlama kelimeleri.
    private static readonly HashSet<string> LowPriorityTokens = new(StringComparer.Ordinal)
    {
        "taze", "gunluk", "dogal", "yerli", "ekonomik", "buyuk", "kucuk"
    };
}
