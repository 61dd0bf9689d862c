/*
 * Turns a label's expiry mode and its candidate dates into an expiry date. A manual date passes
 * through unchanged, and the other modes add a shelf life in days to a production or packaging
 * date. A missing input gives null rather than an error.
 */
namespace Drabeno.LocalCore.Labels;

/// <summary>
/// Given a label's expiry calculation mode, produce the actual expiry date.
/// Pure function — caller persists.
/// </summary>
public static class ExpiryCalculation
{
    public const string Manual = "MANUAL";
    public const string FromProduction = "FROM_PRODUCTION";
    public const string FromPackaging = "FROM_PACKAGING";
    public const string ProductDefault = "PRODUCT_DEFAULT";

    /// <summary>
    /// Ordinal comparison makes mode matching case-sensitive, the same as the switch in Calculate.
    /// </summary>
    public static readonly IReadOnlySet<string> ValidModes = new HashSet<string>(
    [
        Manual, FromProduction, FromPackaging, ProductDefault
    ], StringComparer.Ordinal);

    /// <summary>
    /// PRODUCT_DEFAULT uses the production date with the product's default shelf life and ignores
    /// shelfLifeDays. For example, 30 days gives the production date plus 30. Any other unknown
    /// mode throws ArgumentException instead of returning null.
    /// </summary>
    public static DateOnly? Calculate(
        string calcMode,
        DateOnly? manualExpiryDate,
        DateOnly? productionDate,
        DateOnly? packagingDate,
        int? shelfLifeDays,
        int? productDefaultShelfLifeDays)
        => calcMode switch
        {
            Manual => manualExpiryDate,
            FromProduction => productionDate is not null && shelfLifeDays is not null
                ? productionDate.Value.AddDays(shelfLifeDays.Value)
                : null,
            FromPackaging => packagingDate is not null && shelfLifeDays is not null
                ? packagingDate.Value.AddDays(shelfLifeDays.Value)
                : null,
            ProductDefault => productionDate is not null && productDefaultShelfLifeDays is not null
                ? productionDate.Value.AddDays(productDefaultShelfLifeDays.Value)
                : null,
            _ => throw new ArgumentException($"Bilinmeyen SKT hesaplama modu: {calcMode}", nameof(calcMode)),
        };
}

public sealed record UploadLabelAssetRequest(string Base64, string? Extension, string? DisplayName);
