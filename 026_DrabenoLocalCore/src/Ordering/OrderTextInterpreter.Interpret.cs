/*
 * Interpret parses the text, matches each segment's product words with the matcher, and may
 * replace that match with one that includes hint words. It then turns each segment's splits, and
 * any leftover quantity, into separate lines. Phrases and notes are rewritten with the user's own
 * spelling through a map built from the raw text. ToQuoteRequests turns the resolved lines into
 * quote requests.
 */
using System.Globalization;

namespace Drabeno.LocalCore.Ordering;

public static class OrderTextInterpreter
{
    public static OrderTextInterpretation Interpret(string text, ProductMatcher matcher)
    {
        ParsedOrderText zarf = OrderTextParser.Parse(text);
        // Restore swaps each space-separated word found in the map for the user's lowercase
        // spelling and leaves unknown words as they are.
        Dictionary<string, string> surface = SurfaceMap(text);
        string Restore(string term) => string
            .Join(' ', term.Split(' ').Select(t => surface.TryGetValue(t, out string? ham) ? ham : t));

        var lines = new List<InterpretedLine>();
        var warnings = new List<string>();
        // The line index is the current list count, so indexes run in order across all segments,
        // and lines from one segment share its match and phrase.
        void Ekle(OrderTextAction action, long qty, IReadOnlyList<string> lineNotes,
            in ParsedSegment seg, in (ProductMatch Match, string Phrase, bool WeightGiven) resolved) => lines.Add(
            new InterpretedLine(lines.Count, action, resolved.Match.Status, resolved.Phrase,
                resolved.Match.Best, resolved.Match.Candidates, qty, seg.QuantityGiven, resolved.WeightGiven, lineNotes));

        foreach (ParsedSegment seg in zarf.Segments)
        {
            IReadOnlyList<string> term = seg.ProductTokens!;
            var lineNotes = seg.Notes!.Select(Restore).ToList();
            (ProductMatch Match, string Phrase, bool WeightGiven) resolved = new(
                matcher.Match(term),
                Restore(string.Join(' ', term)),
                seg.Unit == "KG");
            // İpucu terimleriyle birlikte eşleşme daha iyiyse o kullanılır; değilse ipucu not olarak kalır.
            if (seg.HintTokens!.Count > 0)
            {
                ProductMatch withHint = matcher.Match(term.Concat(seg.HintTokens).ToList());
                // The hint match wins only if it matched and the plain match did not, or its score
                // is equal or higher, so ties favour the hint.
                if (withHint.Status is ProductMatchStatus.Matched
                    && (resolved.Match.Status is not ProductMatchStatus.Matched
                        || withHint.Best.Score >= resolved.Match.Best.Score))
                {
                    resolved.Match = withHint;
                }
                else
                {
                    lineNotes.Add(Restore(string.Join(' ', seg.HintTokens)));
                }
            }

            // Words the final match did not use are kept as notes.
            lineNotes.AddRange(resolved.Match.LeftoverTokens.Select(Restore));

            long totalQty = ToScaled(seg.Quantity);
            decimal breakdownSum = seg.Splits!.Sum(s => s.Count ?? 0m);

            // When the split counts exceed the total, one line with the whole quantity is written
            // instead, and the split notes are dropped.
            if (seg.Splits!.Count > 0 && breakdownSum > seg.Quantity)
            {
                warnings.Add($"'{resolved.Phrase}': {Fmt(seg.Quantity)} adet istendi ama ayrıntılar {Fmt(breakdownSum)} adet tutuyor.");
                Ekle(seg.Action, totalQty, lineNotes, seg, resolved);
            }
            else
            {
                // A split with a null count gives a zero-quantity line. For example, quantity 5
                // with splits of 2 and 1 gives lines of 2000 and 1000, then a remainder line of
                // 2000.
                foreach (ParsedSplit split in seg.Splits!)
                {
                    Ekle(seg.Action, ToScaled(split.Count ?? 0m),
                        lineNotes.Concat(split.Notes!.Select(Restore)).ToList(), seg, resolved);
                }

                decimal remainder = seg.Quantity - breakdownSum;
                // With no splits, the remainder is the whole quantity, so a quantity of 0 yields
                // no line for that segment.
                if (remainder > 0m)
                {
                    Ekle(seg.Action, ToScaled(remainder), lineNotes, seg, resolved);
                }
            }
        }

        return new OrderTextInterpretation(zarf.Normalized, lines, zarf.Flags, warnings);
    }

    /// <summary>
    /// Çözümlenmiş satırları <see cref="QuoteLineRequest"/> listesine çevirir.
    /// </summary>
    public static List<QuoteLineRequest> ToQuoteRequests(OrderTextInterpretation interpretation) =>
        interpretation.Resolved.Select(l => new QuoteLineRequest(
            l.Product.ProductId, l.Quantity, l.WeightGiven, null, l.Notes)).ToList();

    /// <summary>
    /// Quantities are stored in thousandths, so 1.5 becomes 1500 and 0.0005 rounds away from zero
    /// to 1.
    /// </summary>
    private static long ToScaled(decimal q) =>
        (long)decimal.Round(q * 1000m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Formats with at most three decimals and a Turkish comma, so 2.5 prints as "2,5".
    /// </summary>
    private static string Fmt(decimal q) => q.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// Normalleşmiş sözcükten kullanıcının yazdığı (küçük harfli) ham sözcüğe eşleme;
    /// ifade ve notlar kullanıcının kendi yazımıyla geri gösterilir.
    /// </summary>
    private static Dictionary<string, string> SurfaceMap(string text)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(text))
        {
            return map;
        }

        CultureInfo tr = CultureInfo.GetCultureInfo("tr-TR");
        foreach (string token in text.Split([' ', '\t', '\r', '\n', ',', ';', '.', '!', '?', '+', '/', '(', ')'],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            string norm = TurkishText.Normalize(token);
            // Tokens that normalize to nothing or to several words are skipped.
            if (norm.Length <= 0 || norm.Contains(' '))
            {
                continue;
            }

            // For duplicate normalized words, the first spelling seen is kept.
            if (!map.ContainsKey(norm))
            {
                // Quote marks are trimmed, and lowercasing uses Turkish rules, so "I" becomes "ı".
                map[norm] = token.Trim('\'', '"', '’').ToLower(tr);
            }
        }

        return map;
    }
}
