/*
 * Mutable row holding one product's catalog and scale fields. String properties start empty rather
 * than null. The nullable numbers and barcode tell an absent value apart from zero.
 */
namespace Drabeno.LocalCore.Scale.PriceLabel;

public class ScaleCatalogProductRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsWeighted { get; set; }
    public long SalePrice { get; set; }
    public string TaxMode { get; set; } = "inclusive";
    public int VatRateBp { get; set; }
    public int TareGrams { get; set; }
    public int? ShelfLifeDays { get; set; }
    public int? DepartmentNo { get; set; }
    public string? PrimaryBarcode { get; set; }
    public bool IsActive { get; set; } = true;
    public bool ScaleEnabled { get; set; }
}
