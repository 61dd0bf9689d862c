/*
 * Immutable record for one color-and-size variant with opening stock, optional prices, SKU,
 * barcodes and an active flag that defaults to true.
 */
namespace Drabeno.LocalCore.V.Catalog.Models;

public sealed record AggregateVariantLine(
    string Color,
    string Size,
    long OpeningStock,
    long? SalePrice = null,
    long? PurchasePrice = null,
    string? Sku = null,
    IReadOnlyList<string>? Barcodes = null,
    bool Active = true);
