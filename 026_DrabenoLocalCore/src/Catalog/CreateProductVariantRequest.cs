/*
 * Input for one new variant: color, size and barcode are each capped at 128 characters by
 * annotation, and both prices may be absent.
 */
using System.ComponentModel.DataAnnotations;

namespace Drabeno.LocalCore.Catalog;

public sealed record CreateProductVariantRequest(
    [MaxLength(128)] string? Color,
    [MaxLength(128)] string? Size,
    [MaxLength(128)] string? VariantBarcode,
    long? PurchasePrice,
    long? SalePrice)
{
}
