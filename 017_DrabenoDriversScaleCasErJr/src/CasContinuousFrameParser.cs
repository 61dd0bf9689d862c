using System.Globalization;
using System.Text.RegularExpressions;

namespace Drabeno.Drivers.Scale.CasErJr;

/// <summary>
/// Saf cevrimdisi ayristirma katmani. Bir CAS ER/JR RS232 cikti satirindan
/// tartim durumunu ve agirligi (kg) ayiklar.
/// <para>
/// "OL", "O.L" veya "OVERLOAD" iceren satirlar kapasite asimi olarak doner ve asla 0 agirlikla yutulmaz.
/// </para>
/// </summary>
public static class CasContinuousFrameParser
{
    // Satirdaki ilk sayi agirlik olarak alinir.
    private static readonly Regex WeightPattern =
        new(@"(?<sign>[-+])?\s*(?<num>\d+(?:\.\d+)?)", RegexOptions.Compiled);

    public static bool TryParse(string? rawLine, out CasFrameParseResult result)
    {
        result = default;
        // Null, empty or whitespace-only lines return false, and the result stays default.
        if (string.IsNullOrWhiteSpace(rawLine))
            return false;

        var line = rawLine.Trim();
        // Token checks run on an upper-cased copy, so "ol", "kg" or "st" match in any case, while
        // the weight is read from the original trimmed line.
        var upper = line.ToUpperInvariant();

        // Overload isareti (OL / O.L / OVERLOAD) — 0 agirlikla asla yutulmaz.
        if (ContainsToken(upper, "OL") || ContainsToken(upper, "O.L") || upper.Contains("OVERLOAD", StringComparison.Ordinal))
        {
            // Overload is checked before any number is read, so a line that has both a value and
            // an OL token never yields that value.
            result = new CasFrameParseResult(CasFrameStatus.Overload, 0m, HasStatusToken: true);
            return true;
        }

        var match = WeightPattern.Match(line);
        if (!match.Success)
            return false;

        var sign = match.Groups["sign"].Success ? match.Groups["sign"].Value : string.Empty;
        // The invariant culture keeps "." as the decimal separator on every machine locale. For
        // example, "-1.250" parses to -1.250.
        if (!decimal.TryParse(sign + match.Groups["num"].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var weightKg))
            return false;

        // Birim gram ise ("G" tokeni var, "KG" yok) deger kilograma cevrilir; aksi halde oldugu gibi kalir.
        var grams = ContainsToken(upper, "G") && !upper.Contains("KG", StringComparison.Ordinal)
            ? weightKg / 1000m
            : weightKg;

        var hasStable = ContainsToken(upper, "ST");
        var hasUnstable = ContainsToken(upper, "US");
        // When neither ST nor US is present, HasStatusToken is false and the status falls back to
        // Unstable.
        var hasStatusToken = hasStable || hasUnstable;

        // 'ST' varsa tartim stabil, yoksa dengelenmemis sayilir.
        var status = hasStable ? CasFrameStatus.Stable : CasFrameStatus.Unstable;

        result = new CasFrameParseResult(status, grams, hasStatusToken);
        return true;
    }

    /// <summary>Token'i yalnizca iki yaninda harf olmayan yerlerde arar (ornegin "STABIL" icindeki "ST" sayilmaz).</summary>
    private static bool ContainsToken(string upperLine, string token)
    {
        var index = upperLine.IndexOf(token, StringComparison.Ordinal);
        while (index >= 0)
        {
            var leftOk = index == 0 || !char.IsLetter(upperLine[index - 1]);
            var rightIndex = index + token.Length;
            var rightOk = rightIndex >= upperLine.Length || !char.IsLetter(upperLine[rightIndex]);
            if (leftOk && rightOk)
                return true;

            // The search resumes from index + 1, so a standalone token later in the line is still
            // found after an embedded one. In "STABIL ST", the second ST matches.
            index = upperLine.IndexOf(token, index + 1, StringComparison.Ordinal);
        }

        return false;
    }
}
