namespace Drabeno.LocalCore.Industry;

/// <summary>
/// Bilinmeyen Business alanları null kalır.
/// </summary>
public sealed record BusinessIndustrySettings(
    bool? HasBarcodeScale,
    bool? HasGreengrocerDepartment)
{
    /// <summary>
    /// Shared instance with both flags null, meaning neither value is known.
    /// </summary>
    public static readonly BusinessIndustrySettings Empty = new(null, null);
}
