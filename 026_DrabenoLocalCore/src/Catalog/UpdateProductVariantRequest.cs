/*
 * Input for changing a variant; unlike creation it also carries a non-nullable active flag and row
 * version.
 */
using System.ComponentModel.DataAnnotations;

namespace Drabeno.LocalCore.Catalog;

public sealed record UpdateProductVariantRequest(
    [MaxLength(128)] string? Color,
    [MaxLength(128)] string? Size,
    [MaxLength(128)] string? VariantBarcode,
    long? PurchasePrice,
    long? SalePrice,
    bool IsActive,
    long RowVersion);
