using System.Text.RegularExpressions;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// Keeps VKN/TCKN out of logs and operator-facing text while preserving the leading and trailing two digits for support.
/// </summary>
public static partial class EInvoiceRedaction
{
    /// <summary>
    /// The lookarounds stop a 10–11 digit run from matching inside a longer digit string, so
    /// numbers of 12 or more digits stay unmasked.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d{10,11}(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex TaxNumberPattern();

    public static string? Mask(string? text) =>
        string.IsNullOrEmpty(text)
            ? text
            : TaxNumberPattern().Replace(text, Mask10);

    /// <summary>
    /// This also handles 11-digit values: 12345678901 becomes 12*******01.
    /// </summary>
    private static string Mask10(Match m)
    {
        var value = m.Value;
        var prefix = value[..2];
        var masked = new string('*', value.Length - 4);
        var tail = value[^2..];
        return prefix + masked + tail;
    }
}
