/*
 * Batch request holding a list of variant lines, each with color and size plus optional barcodes,
 * SKU and prices.
 */
using System.ComponentModel.DataAnnotations;

namespace Drabeno.LocalCore.Catalog;

public sealed record BulkCreateProductVariantsRequest(IReadOnlyList<BulkVariantLine> Lines);

public sealed record BulkVariantLine(
    [MaxLength(128)] string? Color,
    [MaxLength(128)] string? Size,
    IReadOnlyList<string>? Barcodes = null,
    string? Sku = null,
    long? SalePrice = null,
    long? PurchasePrice = null);
