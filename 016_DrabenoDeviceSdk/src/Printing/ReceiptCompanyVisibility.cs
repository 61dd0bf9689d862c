namespace Drabeno.DeviceSdk.Printing;

/// <summary>Şirket bloğundaki alanları tek tek aç/kapat yapabilmek için.</summary>
public sealed record ReceiptCompanyVisibility(
    bool ShowName       = true,
    bool ShowAddress    = true,
    bool ShowPhone      = true,
    bool ShowTaxInfo    = true)
{
    /// <summary>
    /// Shared instance with every block field shown; records are immutable, so callers derive
    /// variants with a with-expression.
    /// </summary>
    public static readonly ReceiptCompanyVisibility All = new();
}
