/*
 * Holds one sale line's purchase price and average unit cost for a product variant.
 */
namespace Drabeno.LocalCore.Sales;

public sealed class SaleLineCostRow {
    public long PurchasePrice { get; set; }
    public long AvgUnitCost { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public string VariantId { get; set; } = string.Empty;
}
