/*
 * Mutable internal row model for a stored product variant, with nullable barcode, SKU and prices,
 * an active flag and a stock count.
 */
namespace Drabeno.LocalCore.Catalog;

internal sealed class ProductVariantRow
{
    /// <summary>
    /// String members start as empty rather than null, so an unpopulated row never reads null for
    /// them.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string Size { get; set; } = string.Empty;
    public string? VariantBarcode { get; set; }
    public string? VariantSku { get; set; }
    public long? PurchasePrice { get; set; }
    public long? SalePrice { get; set; }
    public bool IsActive { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
    public long RowVersion { get; set; }
    public long Stock { get; set; }
}
