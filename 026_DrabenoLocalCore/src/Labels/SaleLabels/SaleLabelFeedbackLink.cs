/*
 * Fills a feedback link template with a sale's id and document number, and checks that a template
 * yields a short, absolute http or https link.
 */
using System.Text.RegularExpressions;

namespace Drabeno.LocalCore.Labels.SaleLabels;

public static class SaleLabelFeedbackLink
{
    private const string SampleSaleId = "01JAAAAAAAAAAAAAAAAAAAAAAA";

    private const string SampleDocumentNo = "KASA10-0000000000001";

    /// <summary>
    /// Each pattern matches its braced token case-insensitively, in either of the two spellings it
    /// lists.
    /// </summary>
    private static readonly Regex DocumentNoToken = new(@"\{(fis|fi\u015F)\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SaleIdToken = new(@"\{(satis|sat\u0131\u015F)\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The document number is replaced first, then the sale id. Both are URL-escaped, which also
    /// escapes braces, so a substituted value cannot form a token for the second pass.
    /// </summary>
    public static string Build(string template, string saleId, string documentNo)
    {
        var withDoc = DocumentNoToken.Replace(template.Trim(), _ => Uri.EscapeDataString(documentNo));
        return SaleIdToken.Replace(withDoc, _ => Uri.EscapeDataString(saleId));
    }

    public static string? Validate(string template)
    {
        // Fixed samples fill the tokens so the length check measures a realistic link: one
        // document token becomes 20 characters, so an 85-character template containing it builds
        // to exactly 100 and passes.
        var built = Build(template, SampleSaleId, SampleDocumentNo);
        if (built.Length > SaleLabelCompanyInfoStore.MaxFeedbackUrlLength)
            return $"Link en fazla {SaleLabelCompanyInfoStore.MaxFeedbackUrlLength} karakter olabilir (uzun link QR'ı okunmaz yapar; kısa link kullanın).";
        if (built.Any(char.IsWhiteSpace) || !Uri.TryCreate(built, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host))
            return "Link http:// ya da https:// ile başlayan geçerli bir adres olmalıdır.";
        return null;
    }
}
