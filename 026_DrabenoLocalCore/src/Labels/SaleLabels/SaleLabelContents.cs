/*
 * Defines the allowed QR content choices for sale labels and the company header record.
 */
namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Satış etiketindeki QR içeriği seçenekleri.</summary>
public static class SaleLabelQrContents
{
    public const string SaleCode = "SALE_CODE";
    public const string FeedbackLink = "FEEDBACK_LINK";

    /// <summary>
    /// Null and any other string are invalid; the match is exact and case-sensitive.
    /// </summary>
    public static bool IsValid(string? value) => value is SaleCode or FeedbackLink;
}

/// <summary>Yerleşik satış etiketindeki firma üstbilgisi.</summary>
public sealed record SaleLabelHeader(string? CompanyName, string? Website, string? Phone)
{
    /// <summary>
    /// Only null counts as missing, so an empty string in any field makes the header non-empty.
    /// </summary>
    public bool IsEmpty => CompanyName == null && Website == null && Phone == null;
}
