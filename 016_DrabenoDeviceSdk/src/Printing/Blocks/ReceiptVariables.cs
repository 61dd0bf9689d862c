/*
 * Stores named values for placeholder substitution and condition evaluation. Callers fill values
 * with Set, SetMoney or SetFlag, each replacing any earlier value for the key, then call Apply on
 * templates and Evaluate on condition trees. Each value holds display text and an optional number.
 * Ordering operators use only the number, equality prefers the numbers when both sides have one,
 * and other text comparisons pass through ReceiptRenderer.TurkishUpper. KeysFor supplies the
 * designer's key lists per family.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing.Blocks;

/// <summary>Bir placeholder'a bağlanan değer: baskı için metin, koşul için ham sayı.</summary>
public sealed record ReceiptVariable(string Text, long? Number = null);

/// <summary>
/// Değişken bağlamı + placeholder uygulama + koşul değerlendirme; tasarımcı
/// anahtar kümeleri <see cref="KeysFor"/>'dan gelir.
/// </summary>
public sealed class ReceiptVariables
{
    /// <summary>
    /// The root segment must start with a lowercase letter and be followed by at least one dotted
    /// segment, so "{firma.adi}" and "{proCari.kural}" match and "{x}" or "{Firma.adi}" stays
    /// literal text.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{([a-z][a-zA-Z0-9]*(?:\.[a-zA-Z0-9]+)+)\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The lists keep display order, and the sets built from them below serve lookups.
    /// </summary>
    public static readonly IReadOnlyList<string> SaleKeys =
    [
        "firma.adi", "firma.adres", "firma.telefon", "firma.vergiDairesi", "firma.vergiNo",
        "sube.adi", "kasa.adi", "kasiyer.adi", "belge.no", "belge.tarih", "belge.saat", "belge.tekrarBaski",
        "musteri.adi", "musteri.telefon", "musteri.adres", "musteri.bakiye",
        "satis.araToplam", "satis.indirim", "satis.kdv", "satis.toplam", "satis.urunSayisi",
        "satis.not", "satis.siraNo", "satis.maliFisNo", "satis.odemeTipi", "satis.paraUstu", "satis.paketServis",
        "proCari.kural", "proCari.sonrakiSeviye",
    ];

    public static readonly IReadOnlyList<string> TicketKeys =
    [
        "firma.adi", "firma.adres", "firma.telefon", "firma.vergiDairesi", "firma.vergiNo",
        "kasa.adi", "kasiyer.adi", "belge.no", "belge.tarih", "belge.saat", "belge.tekrarBaski",
        "istasyon.adi", "masa.adi", "siparis.tipi",
        "musteri.adi", "musteri.telefon", "musteri.adres", "satis.not",
        "satis.toplam", "satis.urunSayisi", "satis.odemeTipi", "satis.siraNo", "satis.paketServis", "bekletme.kodu",
    ];

    private static readonly IReadOnlySet<string> SaleKeySet = new HashSet<string>(SaleKeys, StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> TicketKeySet = new HashSet<string>(TicketKeys, StringComparer.Ordinal);

    /// <summary>Tasarımcı operatör listesi.</summary>
    public static readonly IReadOnlySet<string> Operators = new HashSet<string>(StringComparer.Ordinal)
    { "HAS_VALUE", "EMPTY", "EQUALS", "NOT_EQUALS", "CONTAINS", "GREATER_THAN", "LESS_THAN" };

    /// <summary>
    /// Every family other than Ticket gets the sale keys.
    /// </summary>
    public static IReadOnlySet<string> KeysFor(ReceiptBlockFamily family) =>
        family == ReceiptBlockFamily.Ticket ? TicketKeySet : SaleKeySet;

    /// <summary>
    /// Keys are case-sensitive and are not checked against the key lists.
    /// </summary>
    private readonly Dictionary<string, ReceiptVariable> _values = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing key gives null, not an empty value.
    /// </summary>
    public ReceiptVariable? this[string key] => _values.TryGetValue(key, out var value) ? value : null;

    public ReceiptVariables Set(string key, string? text, long? number = null)
    {
        // Null text is stored as an empty string.
        _values[key] = new ReceiptVariable(text ?? string.Empty, number);
        return this;
    }

    public ReceiptVariables SetMoney(string key, long? minor)
    {
        // A null amount stores empty text with no number, so HAS_VALUE is false and the ordering
        // operators fail. Otherwise the number is in minor units.
        _values[key] = minor is { } m
            ? new ReceiptVariable(ReceiptRenderer.FormatMoney(new MoneyMinor(m)), m)
            : new ReceiptVariable(string.Empty);
        return this;
    }

    public ReceiptVariables SetFlag(string key, bool value)
    {
        // True stores "Evet" with the number 1. False stores empty text with the number 0, so
        // EMPTY holds and EQUALS "0" matches.
        _values[key] = new ReceiptVariable(value ? "Evet" : string.Empty, value ? 1 : 0);
        return this;
    }

    /// <summary>
    /// Şablon metnine değerleri yerleştirir; bilinmeyen placeholder <b>boşa</b>
    /// düşer.
    /// </summary>
    public string Apply(string template)
    {
        // Text without '{' is returned unchanged, skipping the regex.
        if (template.IndexOf('{') < 0) return template;
        // Known keys give their text and unknown keys give empty text. Braces that do not match
        // the pattern stay literal.
        return Placeholder.Replace(template, match =>
            _values.TryGetValue(match.Groups[1].Value, out var value) ? value.Text : string.Empty);
    }

    /// <summary>Şablonda geçen ham placeholder'lar.</summary>
    public static IEnumerable<string> PlaceholdersIn(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) yield break;
        // Results are produced lazily, and a placeholder that appears twice is yielded twice.
        foreach (Match match in Placeholder.Matches(text)) yield return match.Groups[1].Value;
    }

    /// <summary>
    /// Tasarımcı koşulu: tek koşul ya da AND/OR grubu; boş grup blok basar.
    /// </summary>
    public bool Evaluate(ReceiptBlockCondition? condition)
    {
        switch (condition)
        {
            case null:
                return true;
            case ReceiptBlockCondition.Group group:
                // An empty group is true for both AND and OR.
                if (group.Conditions.Count == 0) return true;
                foreach (var child in group.Conditions)
                {
                    var result = Evaluate(child);
                    // OR stops at the first true child and AND stops at the first false child.
                    // After the loop, OR is false and AND is true.
                    if (group.Any && result) return true;
                    if (!group.Any && !result) return false;
                }
                return !group.Any;
            case ReceiptBlockCondition.Single single:
                return EvaluateSingle(single);
            default:
                // Any other condition subclass counts as true.
                return true;
        }
    }

    private bool EvaluateSingle(ReceiptBlockCondition.Single single)
    {
        var variable = this[single.Field];
        var text = variable?.Text.Trim() ?? string.Empty;
        var expected = (single.Value ?? string.Empty).Trim();
        // Only an invariant integer parses: "12.5", "" and "abc" leave expectedNumber null.
        long? expectedNumber = long.TryParse(expected, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

        // Unknown operators count as true.
        return single.Operator switch
        {
            "HAS_VALUE" => text.Length > 0,
            "EMPTY" => text.Length == 0,
            "EQUALS" => AreEqual(variable, text, expected, expectedNumber),
            "NOT_EQUALS" => !AreEqual(variable, text, expected, expectedNumber),
            "CONTAINS" => expected.Length > 0 && Fold(text).Contains(Fold(expected), StringComparison.Ordinal),
            "GREATER_THAN" => variable?.Number is { } gt && expectedNumber is { } gtE && gt > gtE,
            "LESS_THAN" => variable?.Number is { } lt && expectedNumber is { } ltE && lt < ltE,
            _ => true,
        };
    }

    private static bool AreEqual(ReceiptVariable? variable, string text, string expected, long? expectedNumber)
    {
        // Numbers win when both sides have one, so a variable with the number 5 equals "5"
        // whatever its text says. Otherwise both texts are compared after folding.
        if (variable?.Number is { } number && expectedNumber is { } en) return number == en;
        return string.Equals(Fold(text), Fold(expected), StringComparison.Ordinal);
    }

    private static string Fold(string value) => ReceiptRenderer.TurkishUpper(value);
}
