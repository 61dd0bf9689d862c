using System.Globalization;
using System.Text;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// One ranked candidate for an unmapped provider item.
/// </summary>
public sealed record MappingSuggestion(
    string ProductId,
    string Name,
    long? PriceMinor,
    double Score,
    string Confidence);

/// <summary>
/// Deterministic, dependency-free fuzzy ranker that suggests plausible Drabeno products for a
/// provider item (the operator still confirms — this never auto-maps). A token (word)
/// similarity blended with character-trigram overlap handles Turkish token order and renamed
/// products; letters are normalized (diacritics folded, lowercased, a small filler-word list
/// dropped). A match on the provider item key (stock code or product id) short-circuits to an
/// EXACT suggestion. Pure and side-effect free so it is trivially unit-testable.
/// </summary>
public static class MappingSuggestionEngine
{
    public const string Exact = "EXACT";
    public const string High = "HIGH";
    public const string Medium = "MEDIUM";
    public const string Low = "LOW";

    /// <summary>Filler words dropped before comparison (both sides).</summary>
    private static readonly HashSet<string> FillerWords = new(StringComparer.Ordinal)
    {
        "porsiyon", "adet", "ad", "gr", "g", "gram", "kg", "ml", "lt", "l", "cl",
        "buyuk", "kucuk", "orta", "boy", "tek", "duble", "1", "x", "ve", "ile", "the",
    };

    /// <summary>
    /// Lowercase + diacritic-folding (Turkish letters first) with every
    /// non-alphanumeric run collapsed to a single space.
    /// </summary>
    public static string Normalize(string text)
    {
        // The tr-TR culture lowercases 'I' to dotless 'ı' and 'İ' to 'i'; the switch below then
        // folds 'ı' to 'i', so both capitals end up as plain 'i'.
        string lower = text.ToLower(CultureInfo.GetCultureInfo("tr-TR"));
        var sb = new StringBuilder(lower.Length);
        foreach (char raw in lower)
        {
            // Only the listed letters are folded; any other accented letter is kept and still
            // counts as a letter.
            char c = raw switch
            {
                'ı' => 'i', 'ş' => 's', 'ç' => 'c', 'ğ' => 'g', 'ö' => 'o', 'ü' => 'u',
                'â' => 'a', 'î' => 'i', 'û' => 'u',
                _ => raw,
            };
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }

        // Collapses runs of spaces and trims the ends; input with no letters or digits becomes
        // empty.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static HashSet<string> Words(string normalized)
    {
        var set = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !FillerWords.Contains(w)).ToHashSet(StringComparer.Ordinal);
        // If every word is a filler (e.g. "1 adet"), the unfiltered words are kept, so the union
        // below is never empty for a non-empty name.
        return set.Count == 0
            ? normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal)
            : set;
    }

    private static HashSet<string> Trigrams(string normalized)
    {
        // Spaces are dropped so word splitting matters less; the padding gives even a one-letter
        // name trigrams: "a" becomes "  a " with "  a" and " a ".
        string padded = $"  {normalized.Replace(" ", string.Empty, StringComparison.Ordinal)} ";
        var set = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i + 3 <= padded.Length; i++)
        {
            set.Add(padded.Substring(i, 3));
        }

        return set;
    }

    /// <summary>0.5 × token Jaccard + 0.5 × trigram Dice over the normalized names.</summary>
    public static double NameSimilarity(string a, string b)
    {
        string na = Normalize(a);
        string nb = Normalize(b);
        if (na.Length == 0 || nb.Length == 0)
        {
            return 0d;
        }

        if (na == nb)
        {
            return 1d;
        }

        HashSet<string> wa = Words(na), wb = Words(nb);
        double tokenJaccard = (double)wa.Intersect(wb).Count() / wa.Union(wb).Count();

        HashSet<string> ta = Trigrams(na), tb = Trigrams(nb);
        double trigramDice = (2d * ta.Intersect(tb).Count()) / (ta.Count + tb.Count);

        return Math.Round((0.5 * tokenJaccard) + (0.5 * trigramDice), 4);
    }

    /// <summary>
    /// The engine's scoring rule for one (provider item, candidate) pair: name similarity,
    /// price within 10% adds 0.05, further than 40% subtracts 0.05, clamped to [0, 1].
    /// The price adjustment applies only when both prices are positive.
    /// </summary>
    public static double Score(string providerName, long? providerPriceMinor, MappingCandidate candidate)
    {
        double score = NameSimilarity(providerName, candidate.Name);
        if (providerPriceMinor is > 0 && candidate.PriceMinor is > 0)
        {
            // The gap is relative to the candidate's price: provider 11000 vs candidate 10000
            // gives 0.10 (bonus), while provider 10000 vs candidate 11000 gives about 0.091.
            double ratio = Math.Abs(providerPriceMinor.Value - candidate.PriceMinor.Value)
                / (double)candidate.PriceMinor.Value;
            if (ratio <= 0.10)
            {
                score += 0.05;
            }
            else if (ratio > 0.40)
            {
                score -= 0.05;
            }
        }

        // The bonus can push a perfect name match above 1, hence the clamp.
        return Math.Clamp(Math.Round(score, 4), 0d, 1d);
    }

    /// <summary>The confidence band the operator sees.</summary>
    public static string ConfidenceOf(double score) => score switch
    {
        >= 0.85 => High,
        >= 0.60 => Medium,
        _ => Low,
    };

    /// <summary>
    /// Ranked suggestions for one unmapped provider item: an exact stock-code or product-id match
    /// is returned alone (score 1.0, EXACT); otherwise scored candidates are ranked by name
    /// similarity, with an explainable bonus when the price is within 10% (and a penalty beyond
    /// 40%), and the weak tail (score &lt; 0.3) dropped. Ties break by name.
    /// </summary>
    public static IReadOnlyList<MappingSuggestion> Suggest(
        string providerItemKey,
        string providerName,
        long? providerPriceMinor,
        IReadOnlyList<MappingCandidate> candidates,
        int take = 3)
    {
        // The first matching candidate wins; stock codes compare case-insensitively, product ids
        // exactly.
        MappingCandidate? exact = candidates.FirstOrDefault(c =>
            string.Equals(c.StockCode, providerItemKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.ProductId, providerItemKey, StringComparison.Ordinal));
        if (exact is not null)
        {
            return new[] { new MappingSuggestion(exact.ProductId, exact.Name, exact.PriceMinor, 1.0, Exact) };
        }

        return candidates
            .Select(c => (candidate: c, score: Score(providerName, providerPriceMinor, c)))
            .Where(x => x.score >= 0.3)
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.candidate.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(take)
            .Select(x => new MappingSuggestion(x.candidate.ProductId, x.candidate.Name,
                x.candidate.PriceMinor, x.score, ConfidenceOf(x.score)))
            .ToList();
    }
}
