namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>
/// <see cref="Drabeno.LocalCore.CentralCatalog.ProductBarcodeController.ContributeFirm"/> için:
/// merkezî şemaya göndermeyeceğimiz karekodlar (firma-içi etiket kimliği, tartılı/misc sentinel,
/// sayısal olmayan dahili kodlar, 2 ile başlayan 8/13 haneli dahili barkodlar) ve GTIN sağlama hanesi.
/// </summary>
public static class BarcodeContributionFilter
{
    public const string SkipGenerated = "GENERATED";
    public const string SkipWeighted = "WEIGHTED";
    public const string SkipMisc = "MISC_PRODUCT";
    public const string SkipNonNumeric = "NON_NUMERIC";
    public const string SkipTooShort = "TOO_SHORT";
    public const string SkipTooLong = "TOO_LONG";
    public const string SkipInStorePrefix = "IN_STORE_PREFIX";
    public const string SkipChecksum = "CHECKSUM";

    /// <summary>
    /// Geçerliyse <c>null</c>, değilse sunucu tarafındaki atlama sebebi sabiti.
    /// </summary>
    public static string? SkipReason(string barcode, string? origin, bool isWeighted, bool isMiscProduct)
    {
        // Origin, weighted and misc checks come first, so those reasons are reported even for
        // barcodes that would also fail the digit rules.
        if (string.Equals(origin, SkipGenerated, StringComparison.Ordinal))
        {
            return SkipGenerated;
        }

        if (isWeighted)
        {
            return SkipWeighted;
        }

        if (isMiscProduct)
        {
            return SkipMisc;
        }

        var digits = barcode.Trim();
        // Only ASCII 0-9 pass, which keeps the later "digit - '0'" arithmetic within 0..9; an
        // empty or whitespace-only input passes here and is then reported TOO_SHORT.
        if (!digits.All(char.IsAsciiDigit))
        {
            return SkipNonNumeric;
        }

        if (digits.Length < 8)
        {
            return SkipTooShort;
        }

        if (digits.Length > 14)
        {
            return SkipTooLong;
        }

        // GS1: 2 ile başlayan 13 hane ve EAN-8 için firma-içi kullanım aralığı (in-store).
        if ((digits.Length == 13 || digits.Length == 8) && digits[0] == '2')
        {
            return SkipInStorePrefix;
        }

        // Lengths 9 to 11 are accepted without a check digit test.
        if (digits.Length is 8 or (>= 12 and <= 14) && !HasValidGtinCheckDigit(digits))
        {
            return SkipChecksum;
        }

        return null;
    }

    /// <summary>
    /// GTIN-14, UPC-A (12), EAN-13 (13) ve EAN-8 (8) için sağdan sola tek/çift 3-ağırlık doğrulaması.
    /// </summary>
    public static bool HasValidGtinCheckDigit(string digits)
    {
        // Expects ASCII digits and at least two characters; the last digit is the check digit.
        // Example 4006381333931: weighted sum 89, expected (10-9)%10=1, which matches.
        var sum = 0;
        var weightThree = true;
        for (var i = digits.Length - 2; i >= 0; i--)
        {
            var n = digits[i] - '0';
            sum += weightThree ? n * 3 : n;
            weightThree = !weightThree;
        }

        // The outer modulo turns a sum ending in 0 into expected 0 instead of 10.
        var expected = (10 - sum % 10) % 10;
        return expected == digits[^1] - '0';
    }
}
