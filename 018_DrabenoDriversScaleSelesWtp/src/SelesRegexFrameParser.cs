using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// "Sürekli çıktı (regex)" modunda her satırı kullanıcının desenine göre ayrıştırır. Varsayılan
/// desen <c>^(ST|US),GS:\s*([-+]?\s*\d+\.\d+)kg</c>: 1. grup durum tokeni, 2. grup ağırlık (kg).
/// </summary>
public static class SelesRegexFrameParser
{
    public static bool TryCompile(
        string? pattern,
        [NotNullWhen(true)] out Regex? regex,
        [NotNullWhen(false)] out string? error)
    {
        regex = null;
        if (string.IsNullOrWhiteSpace(pattern))
        {
            error = "Regex deseni bos.";
            return false;
        }

        try
        {
            regex = new Regex(pattern, RegexOptions.CultureInvariant);
            error = null;
            return true;
        }
        catch (ArgumentException ex)
        {
            error = $"Gecersiz regex: {ex.Message}";
            return false;
        }
    }

    /// <param name="captureGroup">Ağırlığı taşıyan grup numarası.</param>
    /// <param name="stableCaptureGroup">Durum tokenini taşıyan grup; null ise cihaz kararlılığı okunmaz.</param>
    /// <param name="stableToken">Durum grubunda kararlı okumayı gösteren metin (ör. "ST").</param>
    public static SelesParseResult Parse(
        string? rawLine,
        Regex regex,
        int captureGroup,
        int? stableCaptureGroup = null,
        string? stableToken = null)
    {
        if (string.IsNullOrEmpty(rawLine))
            return Fail(null, "Satir bos.");

        var match = regex.Match(rawLine);
        if (!match.Success)
            return Fail(null, "Satir regex desenine uymuyor.");

        if (captureGroup < 0 || captureGroup >= match.Groups.Count || !match.Groups[captureGroup].Success)
            return Fail(null, $"Regex'te agirlik grubu ({captureGroup}) bulunamadi.");

        var raw = match.Groups[captureGroup].Value;
        // The default pattern allows a space between the sign and the digits ("- 1.250"), so all
        // whitespace is removed before parsing; a comma is read as the decimal separator.
        var text = string.Concat(raw.Where(c => !char.IsWhiteSpace(c))).Replace(',', '.');
        if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var weight))
            return Fail(raw, $"Agirlik sayiya cevrilemedi: '{raw}'.");

        bool? stable = null;
        if (stableCaptureGroup is int group && group >= 0 && group < match.Groups.Count && match.Groups[group].Success)
        {
            stable = stableToken is not null &&
                     string.Equals(match.Groups[group].Value.Trim(), stableToken.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        return new SelesParseResult(true, weight, raw, null, stable);
    }

    private static SelesParseResult Fail(string? rawValue, string message) =>
        new(false, null, rawValue, message, null);
}
