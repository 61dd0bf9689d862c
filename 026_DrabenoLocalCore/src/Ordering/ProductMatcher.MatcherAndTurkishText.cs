using System.Globalization;
using System.Text;

namespace Drabeno.LocalCore.Ordering;

/// <summary>
/// Best is null unless Status is Matched; LeftoverTokens is filled only by a scored match, never by
/// an exact one.
/// </summary>
public sealed record ProductMatch(
    ProductMatchStatus Status,
    ProductCandidate Best,
    IReadOnlyList<ProductCandidate> Candidates,
    IReadOnlyList<string> LeftoverTokens);

/// <summary>
/// Turns a dictated phrase into catalogue products.
///
/// A phrase that spells out a product name exactly is looked up directly. Otherwise the
/// phrase is cut into tokens and each one scored against every product name, so word order
/// does not matter and a token may match the SHORT product name rather than the full one —
/// the catalogue calls an item <c>AYRAN (L) AIRAL 1 KG AYRAN</c> while the barmen say
/// "ayran". Unknown tokens become LEFTOVER rather than being forced onto a product, and a
/// close second product is reported as AMBIGUOUS rather than silently defaulted — the
/// contract forbids defaulting to a product.
/// </summary>
public sealed class ProductMatcher
{
    /// <summary>A phrase is accepted as a match once its best product scores at least this.</summary>
    public const double MatchThreshold = 0.70;

    /// <summary>A product is offered as a candidate at all (matched, or available for
    /// the operator to choose) once it covers at least this share.</summary>
    public const double CandidateThreshold = 0.45;

    /// <summary>Two products within this margin of each other are ambiguous, not a match.</summary>
    public const double AmbiguityMargin = 0.08;

    private const int MaxCandidates = 5;

    private sealed record Entry(MatchableProduct Product, IReadOnlyList<string[]> Names);

    private readonly List<Entry> _entries;

    /// <summary>
    /// Several entries may share one key; Match then reports them as ambiguous rather than picking
    /// one.
    /// </summary>
    private readonly Dictionary<string, List<Entry>> _exact = new(StringComparer.Ordinal);

    public ProductMatcher(IEnumerable<MatchableProduct> products)
    {
        _entries = new List<Entry>();
        foreach (var product in products)
        {
            // A null or blank name normalises to no tokens and is dropped; Aliases itself must not
            // be null, since Concat throws on it.
            var names = new[] { product.Name, product.ShortName }.Concat(product.Aliases)
                .Select(raw => Tokens(Key(raw)))
                .Where(t => t.Length > 0)
                .ToList();

            // A product with no usable name is left out and can never be matched.
            if (names.Count == 0)
                continue;

            var entry = new Entry(product, names);
            _entries.Add(entry);

            foreach (var key in names.Select(n => string.Join(' ', n)).Distinct(StringComparer.Ordinal))
            {
                if (!_exact.TryGetValue(key, out var list))
                    _exact[key] = list = new List<Entry>();
                list.Add(entry);
            }
        }
    }

    public ProductMatch Match(IReadOnlyList<string> phraseTokens)
    {
        // Each element is renormalised and split, so one element may yield several tokens or none.
        var tokens = phraseTokens
            .SelectMany(t => Tokens(Key(t)))
            .ToArray();

        if (tokens.Length == 0)
            return new ProductMatch(ProductMatchStatus.NotFound, null!, Array.Empty<ProductCandidate>(), Array.Empty<string>());

        // Needs the whole phrase in catalogue word order; synonyms are already applied, so "coca
        // cola" looks up "koka kola".
        if (_exact.TryGetValue(string.Join(' ', tokens), out var exact) && exact.Count > 0)
        {
            // Collapses a product passed in more than once, so only different products count as a
            // clash.
            var exactCandidates = exact
                .DistinctBy(e => e.Product.ProductId)
                .Select(e => new ProductCandidate(e.Product.ProductId, e.Product.Name, 1.0))
                .ToList();

            if (exactCandidates.Count != 1)
                return new ProductMatch(ProductMatchStatus.Ambiguous, null!, exactCandidates.Take(MaxCandidates).ToList(), Array.Empty<string>());

            return new ProductMatch(ProductMatchStatus.Matched, exactCandidates[0], exactCandidates, Array.Empty<string>());
        }

        var scored = new List<(Entry Entry, double Score, bool[] Used)>();
        foreach (var entry in _entries)
        {
            var best = 0.0;
            bool[]? bestUsed = null;
            foreach (var name in entry.Names)
            {
                var (score, used) = Score(tokens, name);
                // The first name wins a tie. bestUsed stays null only while best is 0, which is
                // below CandidateThreshold, so it is never stored null.
                if (score > best)
                {
                    best = score;
                    bestUsed = used;
                }
            }
            if (best >= CandidateThreshold)
                scored.Add((entry, best, bestUsed!));
        }

        if (scored.Count == 0)
            return new ProductMatch(ProductMatchStatus.NotFound, null!, Array.Empty<ProductCandidate>(), Array.Empty<string>());

        // Sort is not stable; a tie for first place still ends as Ambiguous, since a gap of 0 is
        // within AmbiguityMargin.
        scored.Sort((a, b) => b.Score.CompareTo(a.Score));
        var top = scored[0];

        var candidates = scored.Take(MaxCandidates)
            .Select(s => new ProductCandidate(s.Entry.Product.ProductId, s.Entry.Product.Name, Math.Round(s.Score, 3)))
            .ToList();

        // Compared on unrounded scores: 0.86 against 0.79 differs by 0.07 and counts as close.
        var close = scored.Skip(1).Where(s => top.Score - s.Score < AmbiguityMargin).ToList();

        if (top.Score >= MatchThreshold && close.Count == 0)
        {
            var leftovers = tokens.Where((_, i) => !top.Used[i]).ToList();
            return new ProductMatch(ProductMatchStatus.Matched, candidates[0], candidates, leftovers);
        }

        // Also reached by a lone candidate scoring from 0.45 up to 0.70, so a weak single hit is
        // offered for choice, not reported as NotFound.
        return new ProductMatch(ProductMatchStatus.Ambiguous, null!, candidates, Array.Empty<string>());
    }

    /// <summary>
    /// Scores one token sequence against one product name.
    /// <para>
    /// The phrase must be covered (how well does the product answer the caller?) and the
    /// name should be covered too, but by how much it DOES do so only breaks ties: a user
    /// says "cola" and means Koka Kola even though the catalogue also carries KOKA KOLA
    /// AASHA, and a missing penalty would make it ambiguous.
    /// </para>
    /// </summary>
    private static (double Score, bool[] Used) Score(string[] phrase, string[] name)
    {
        // Units and bare numbers in a product name ("1 KG", "L") say nothing about what the
        // product is, so product-name noise is not allowed to lower a score.
        var named = name.Where(n => !NameNoise.Contains(n) && !n.All(char.IsDigit)).ToArray();
        if (named.Length == 0)
            named = name;

        // Name tokens are not consumed: several phrase tokens may land on the same one, each
        // taking its most similar name token, the first on a tie.
        var used = new bool[phrase.Length];
        var usedName = new bool[named.Length];
        var covered = 0.0;

        for (var i = 0; i < phrase.Length; i++)
        {
            var bestTokenScore = 0.0;
            var bestIndex = -1;
            for (var j = 0; j < named.Length; j++)
            {
                var s = Similarity(phrase[i], named[j]);
                if (s > bestTokenScore)
                {
                    bestTokenScore = s;
                    bestIndex = j;
                }
            }

            if (bestIndex >= 0 && bestTokenScore > 0)
            {
                used[i] = true;
                usedName[bestIndex] = true;
                covered += bestTokenScore;
            }
        }

        var phraseCoverage = covered / phrase.Length;
        // Example: "iki ayran" against "ayran" covers 1.0 over 2 tokens, 0.5, raised to 1.0 / 1 ×
        // 0.9 = 0.9.
        var unmatchedTokens = used.Count(u => !u);

        // A single unmatched token in a longer phrase is usually noise such as a quantity;
        // score the rest of the phrase instead, with a small penalty.
        if (unmatchedTokens == 1 && phrase.Length >= 2)
            phraseCoverage = Math.Max(phraseCoverage, (covered / (phrase.Length - 1)) * 0.9);

        var nameCoverage = (double)usedName.Count(h => h) / named.Length;

        // Name coverage adds at most 0.2, so a match needs phrase coverage of at least 0.625. "iki
        // ayran" above scores 0.72 + 0.2 = 0.92.
        return (0.8 * phraseCoverage + 0.2 * nameCoverage, used);
    }

    /// <summary>
    /// How alike two tokens are, 0..1. Exact and stem-equal count fully; otherwise an edit
    /// distance with a length-scaled allowance, so "cay" stays distinct from "kay" while
    /// "coka" still reads as "koka" — the catalogue's own spelling.
    /// </summary>
    internal static double Similarity(string a, string b)
    {
        if (a == b)
            return 1.0;
        // Only one side is stemmed at a time, so two different inflections of one word do not meet
        // here.
        if (Stem(a) == b || Stem(b) == a)
            return 0.95;
        // Directional: only a phrase token of four or more letters that begins a name token
        // counts, so "lahm" reads as "lahmacun" at 0.85.
        if (a.Length >= 4 && b.StartsWith(a, StringComparison.Ordinal))
            return 0.85;

        var longest = Math.Max(a.Length, b.Length);
        // Set by the shorter token: up to 3 letters no edits, 4–5 one, 6 or more two. "coka"
        // against "koka" is one edit, 1 − 1/4 = 0.75.
        var allowance = Math.Min(a.Length, b.Length) switch
        {
            <= 3 => 0,
            <= 5 => 1,
            _ => 2
        };

        if (allowance == 0)
            return 0.0;

        var distance = TurkishText.Distance(a, b, allowance);
        if (distance > allowance)
            return 0.0;

        return 1.0 - (double)distance / longest;
    }

    /// <summary>
    /// Strips the regular Turkish endings so a dictated inflection matches the catalogue's
    /// base form, or the other way round. A stem is never left shorter than three letters.
    /// </summary>
    internal static string Stem(string t)
    {
        foreach (var suffix in Suffixes)
        {
            // The first suffix in list order that fits wins, not the longest, so reordering
            // Suffixes changes stems.
            if (t.Length - suffix.Length >= 3 && t.EndsWith(suffix, StringComparison.Ordinal))
                return t[..^suffix.Length];
        }
        return t;
    }

    /// <summary>
    /// Applied per token to catalogue names and phrases alike, so keys must be single normalised
    /// words.
    /// </summary>
    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.Ordinal)
    {
        ["cola"] = "kola",
        ["coke"] = "kola",
        ["coca"] = "koka",
        ["cocacola"] = "kola",
        ["cocakola"] = "kola",
        ["lahmacin"] = "lahmacun",
        ["lahmajun"] = "lahmacun"
    };

    /// <summary>
    /// Entries must be lower-case with Turkish letters folded; only name tokens are filtered, never
    /// phrase tokens.
    /// </summary>
    private static readonly HashSet<string> NameNoise = new(StringComparer.Ordinal)
    {
        "ml", "cl", "lt", "l", "litre", "gr", "g", "kg", "adet", "porsiyon",
        "pet", "kutu", "sise", "cam", "x"
    };

    private static readonly string[] Suffixes =
    {
        "lari", "leri", "larini", "lerini", "dan", "den", "tan", "ten",
        "yi", "yu", "nu", "ni", "lar", "ler", "i", "u", "a", "e"
    };

    private static string Key(string raw) => TurkishText.Normalize(raw);

    private static string[] Tokens(string key) =>
        TurkishText.Tokens(key).Select(t => Synonyms.TryGetValue(t, out var canonical) ? canonical : t).ToArray();
}

/// <summary>
/// Turkish-aware normalisation used for matching.
///
/// Invariant culture case-folding turns İ into "i̇" (i + combining dot), so lookups made from
/// Turkish names silently miss. This folds Turkish letters to an ASCII-ish form instead.
/// </summary>
public static class TurkishText
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var lower = text.Trim().ToLower(Tr);
        var sb = new StringBuilder(lower.Length);
        var run = 0;

        for (var i = 0; i < lower.Length; i++)
        {
            var c = Fold(lower[i]);

            // Apostrophes vanish without a space, so "Ayran'ı" becomes the single token "ayrani".
            if (c is '\'' or '`' or '´' or '’')
                continue;

            // A decimal separator only survives between two digits, so the prices and
            // volumes already imported keep matching; any other comma or dot is punctuation.
            if ((c == ',' || c == '.') && i > 0 && i + 1 < lower.Length &&
                char.IsDigit(lower[i - 1]) && char.IsDigit(lower[i + 1]))
            {
                // Neighbours are read from the lowered text, so "1,5" and "1.5" both become "1.5".
                sb.Append('.');
                run = 0;
                continue;
            }

            if (!char.IsLetterOrDigit(c))
            {
                run = 0;
                if (sb.Length > 0 && sb[^1] != ' ')
                    sb.Append(' ');
                continue;
            }

            // A letter repeated three or more times is a stutter ("cooolaaa") and collapses
            // to a single letter, while a real double letter survives.
            if (char.IsLetter(c) && sb.Length > 0 && sb[^1] == c)
            {
                run++;
                if (run == 2)
                    sb.Length--;
                if (run >= 2)
                    continue;
            }
            else
            {
                run = 0;
            }

            sb.Append(c);
        }

        return sb.ToString().Trim();
    }

    public static string[] Tokens(string normalized) =>
        normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Folds Turkish-specific letters to ASCII-ish equivalents for a canonical lookup key.</summary>
    private static char Fold(char c) => c switch
    {
        'ı' => 'i',
        'ş' => 's',
        'ğ' => 'g',
        'ü' => 'u',
        'ö' => 'o',
        'ç' => 'c',
        'â' => 'a',
        'î' => 'i',
        'û' => 'u',
        _ => c
    };

    /// <summary>
    /// Damerau–Levenshtein distance, capped. Anything beyond <paramref name="max"/> returns
    /// max + 1, so callers can reject "far enough apart" without paying for the full matrix.
    /// </summary>
    public static int Distance(string a, string b, int max)
    {
        if (a == b)
            return 0;
        if (Math.Abs(a.Length - b.Length) > max)
            return max + 1;

        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++)
            d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++)
            d[0, j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            var rowMin = int.MaxValue;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                var value = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);

                // An adjacent swap counts as one edit, so "ayarn" is 1 from "ayran".
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    value = Math.Min(value, d[i - 2, j - 2] + 1);

                d[i, j] = value;
                rowMin = Math.Min(rowMin, value);
            }
            // Once every cell in a row exceeds max, no later cell can fall back under it.
            if (rowMin > max)
                return max + 1;
        }

        return d[a.Length, b.Length];
    }
}
