/*
 * Sorts clothing variant sizes into a natural order. Each size becomes a key of class, number and
 * raw text. Class 0 is empty or a known letter size, class 1 is a size that starts with a number,
 * and class 2 is everything else. Compare orders keys by class, then number, then case-insensitive
 * Turkish text. OrderByColorThenSize applies Compare after a case-insensitive Turkish sort by
 * color.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Drabeno.LocalCore.Catalog;

public static class VariantSizeOrder
{
    private static readonly Dictionary<string, int> LetterRank = BuildLetterRank();

    /// <summary>
    /// The group index becomes the rank, so synonyms such as "XXL" and "2XL" tie on number and fall
    /// through to the text comparison. The one-size group ranks after 6XL.
    /// </summary>
    private static Dictionary<string, int> BuildLetterRank()
    {
        // Eş anlamlı setler AYNI rank'e konur (yoksa tie-break alfabetik istenmeyen "S" vs "STD" üretiyordu).
        string[][] groups =
        [
            ["4XS"],
            ["3XS", "XXXS"],
            ["2XS", "XXS"],
            ["XS"],
            ["S"],
            ["M"],
            ["L"],
            ["XL"],
            ["2XL", "XXL"],
            ["3XL", "XXXL"],
            ["4XL", "XXXXL"],
            ["5XL"],
            ["6XL"],
            ["STD", "STANDART", "STANDARD", "TEK", "UNI", "ONESIZE", "ONE SIZE"],
        ];
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var r = 0; r < groups.Length; r++)
            foreach (var name in groups[r])
                map[name] = r;
        return map;
    }

    public static (int cls, double num, string raw) Key(string? size)
    {
        var t = (size ?? string.Empty).Trim();
        // An empty or null size gets number -1, which places it before 4XS (rank 0) within class
        // 0.
        if (t.Length == 0) return (0, -1, t);

        // Spaces are removed before the lookup, so "X L" matches "XL" and "ONE SIZE" matches
        // "ONESIZE".
        var compact = t.Replace(" ", string.Empty);
        if (LetterRank.TryGetValue(compact, out var r)) return (0, r, t);
        if (LetterRank.TryGetValue(t, out r)) return (0, r, t);

        // For example, "38" gives (1, 38), "42.5" gives (1, 42.5) and "10Y" gives (1, 10). "ABC"
        // gives (2, 0) and is ordered by its text alone.
        if (TryLeadingNumber(t, out var num)) return (1, num, t);

        return (2, 0, t);
    }

    public static int Compare(string? a, string? b)
    {
        var (ac, an, at) = Key(a);
        var (bc, bn, bt) = Key(b);
        if (ac != bc) return ac.CompareTo(bc);
        if (an != bn) return an.CompareTo(bn);
        return string.Compare(at, bt, CultureInfo.GetCultureInfo("tr-TR"), CompareOptions.IgnoreCase);
    }

    public static IEnumerable<T> OrderByColorThenSize<T>(IEnumerable<T> items, Func<T, string> color,
        Func<T, string> size)
    {
        return items
            .OrderBy(i => color(i) ?? string.Empty, StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true))
            .ThenBy(size, Comparer<string>.Create((a, b) => Compare(a, b)));
    }

    private static bool TryLeadingNumber(string s, out double value)
    {
        // Collects digits, plus '.' or ',' anywhere after the first character. A comma is turned
        // into a dot before invariant parsing, so "42,5" yields 42.5. A run that does not parse,
        // such as "1.2.3", returns false, and the size falls into class 2.
        var i = 0;
        while (i < s.Length && (char.IsDigit(s[i]) || ((s[i] == '.' || s[i] == ',') && i > 0))) i++;
        value = 0;
        if (i == 0) return false;
        return double.TryParse(s[..i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
