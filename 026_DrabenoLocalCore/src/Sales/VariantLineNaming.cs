/*
 * Builds the text shown for sale lines that carry a product variant. Colour and size are joined
 * into one variant name, and the older " / " separator is rewritten to ", " before any use. From
 * that name the code gives either a long display name or a short fiscal name that must fit in 32
 * characters. A tenant capability flag decides whether variants appear on sale lines.
 */
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Industry;
using System.Data;

namespace Drabeno.LocalCore.Sales;

public static class VariantLineNaming
{
    public const string PartSeparator = ", ";
    public const string NameSeparator = " - ";

    private const string LegacyPartSeparator = " / ";

    public const int FiscalNameMaxLength = 32;

    public static string? FormatVariantName(string? color, string? size)
    {
        var c = (color ?? "").Trim();
        var s = (size ?? "").Trim();
        // Both parts are trimmed first, so " Red " and "M" give "Red, M". Blank inputs are
        // dropped, and if both are blank the result is null.
        if (c != "" && s != "") return c + PartSeparator + s;
        if (c != "") return c;
        if (s != "") return s;
        return null;
    }

    public static string? Normalize(string? variantName)
    {
        if (string.IsNullOrWhiteSpace(variantName)) return null;
        // For example, "Red / M" becomes "Red, M".
        return variantName.Trim().Replace(LegacyPartSeparator, PartSeparator, StringComparison.Ordinal);
    }

    public static string Compose(string productName, string? variantName)
    {
        var normalized = Normalize(variantName);
        // "Shirt" with "Red, M" gives "Shirt - Red, M". With no variant, only the product name is
        // returned.
        return normalized == null ? productName : productName + NameSeparator + normalized;
    }

    public static string FiscalName(string productName, string? variantName, int maxLength = FiscalNameMaxLength)
    {
        var normalized = Normalize(variantName);
        if (normalized == null) return productName;
        // Each ", "-separated part is abbreviated and the results are joined with "/". "Red,
        // Large" becomes "RED/LAR".
        var short2 = string.Join("/", normalized.Split(PartSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(Abbreviate));
        if (short2.Length == 0) return productName;
        var candidate = productName + " " + short2;
        // If the name is too long, the variant is dropped instead of cut. The product name is
        // returned as it is, even when it is itself longer than maxLength.
        return candidate.Length <= maxLength ? candidate : productName;
    }

    private static string Abbreviate(string part)
    {
        var p = part.Trim();
        var u = p.ToUpper(new System.Globalization.CultureInfo("tr-TR"));
        // Turkish casing is used, so i maps to İ. Parts of four characters or fewer are kept
        // whole, and longer parts are cut to three.
        return u.Length <= 4 ? u : u.Substring(0, 3);
    }

    public static async Task<bool> IsEnabledAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
    {
        var caps = await TenantCapabilities.LoadAsync(conn, tx, tenantId, ct);
        // If no capabilities are stored for the tenant, the result is false.
        return caps?.ShowVariantOnSaleLines == true;
    }
}
