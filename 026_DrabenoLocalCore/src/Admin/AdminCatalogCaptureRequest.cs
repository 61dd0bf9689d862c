using System.Collections.Generic;

namespace Drabeno.LocalCore.Admin;

/// <summary>
/// Batch price-shift request applying a method and value to many products
/// at once, with optional exact per-product overrides.
/// </summary>
public sealed record BulkCatalogPriceRequest(
    IReadOnlyList<string> ProductIds,
    string Method,
    decimal Value,
    IReadOnlyList<BulkCatalogPriceOverride>? Overrides = null,
    string? PriceKind = null);

/// <summary>
/// An exact price for one product, in minor units, that overrides the result of the request's
/// method and value for that product.
/// </summary>
public sealed record BulkCatalogPriceOverride(
    string ProductId,
    long ExactPriceMinor);

/// <summary>
/// Set a product's sell price (SalePrice minor units).
/// </summary>
public sealed record SetBranchPriceRequest(
    string ProductId,
    long SalePrice);

/// <summary>
/// Bulk-set a product VAT rate in basis points.
/// </summary>
public sealed record BulkProductVatRequest(
    IReadOnlyList<string> ProductIds,
    int? VatRateBp);

/// <summary>
/// Local preflight for bulk VAT: how many products change or stay the same,
/// plus any blockers and warnings.
/// </summary>
public sealed record BulkProductVatPreflightResponse(
    int ChangeCount,
    int UnchangedCount,
    IReadOnlyList<BulkProductVatBlocker> Blockers,
    IReadOnlyList<BulkProductVatWarning> Warnings);

/// <summary>
/// One blocker found by the bulk VAT preflight, with a code, a message and the documents it
/// concerns.
/// </summary>
public sealed record BulkProductVatBlocker(
    string Code,
    string Message,
    IReadOnlyList<BulkProductVatDocument> Documents);
