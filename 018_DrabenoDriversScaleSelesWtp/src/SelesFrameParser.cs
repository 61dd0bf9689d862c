using System.Globalization;
using System.Text.RegularExpressions;

namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// ENQ/ACK/DC1 el sıkışmasından sonra gelen Seles WTP satırını ayrıştırır, örneğin
/// "ST,GS:   12.345kg". Baştaki iki harfli token durumdur (ST kararlı, US dengesiz, OL kapasite
/// aşımı, diğerleri bilinmeyen); token yoksa satır bayraksız dengesiz sayılır.
/// </summary>
public static class SelesFrameParser
{
    private static readonly Regex StatusPattern =
        new(@"^(?<token>[A-Za-z]{2})\s*,", RegexOptions.Compiled);

    // Durum tokeninden sonraki ilk sayı ağırlıktır ("GS:" gibi etiketler sayı içermez).
    private static readonly Regex WeightPattern =
        new(@"(?<sign>[-+])?\s*(?<num>\d+(?:\.\d+)?)\s*(?<unit>kg|g)?", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool TryParse(string? rawLine, out SelesFrameParseResult result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(rawLine))
            return false;

        var line = rawLine.Trim();
        var status = StatusPattern.Match(line);
        var token = status.Success ? status.Groups["token"].Value.ToUpperInvariant() : null;

        // Kapasite aşımı sayı okunmadan döner; OL satırındaki bir değer asla ağırlık olarak yutulmaz.
        if (token == "OL")
        {
            result = new SelesFrameParseResult(SelesFrameStatus.Overload, 0m, HasStatusToken: true);
            return true;
        }

        var match = WeightPattern.Match(line, status.Success ? status.Length : 0);
        if (!match.Success ||
            !decimal.TryParse(match.Groups["sign"].Value + match.Groups["num"].Value,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var weight))
            return false;

        if (match.Groups["unit"].Value.Equals("g", StringComparison.OrdinalIgnoreCase))
            weight /= 1000m;

        var frameStatus = token switch
        {
            null => SelesFrameStatus.Unstable,
            "ST" => SelesFrameStatus.Stable,
            "US" => SelesFrameStatus.Unstable,
            _ => SelesFrameStatus.Unknown,
        };

        result = new SelesFrameParseResult(frameStatus, weight, HasStatusToken: token is not null);
        return true;
    }
}
