/*
 * Defines two immutable request records that carry product data: one for updating a catalog
 * product and one for creating an aggregate product with variant lines.
 */
using Drabeno.LocalCore.Application.Models;
using Drabeno.LocalCore.V.Catalog.Models;

namespace Drabeno.LocalCore.Application.Models;

/// <summary>
/// The first thirteen parameters are required. The trailing ones have defaults, so a caller that
/// omits them gets null for the optional strings and price and false for IsDomestic and
/// ScalePluAuto.
/// </summary>
public sealed record UpdateCatalogProductRequest(
    string Name,
    string CategoryId,
    string Unit,
    bool IsWeighted,
    string? ScalePlu,
    long PurchasePrice,
    long SalePrice,
    int VatRateBp,
    string TaxMode,
    string? Barcode,
    long CriticalStock,
    bool IsActive,
    long RowVersion,
    long? SecondSalePrice = null,
    string? ExpiryDate = null,
    string? StockCode = null,
    bool IsDomestic = false,
    string? BarcodeOrigin = null,
    string? ScalePrefix = null,
    bool ScalePluAuto = false);

/// <summary>
/// This record has no RowVersion or IsActive. Record equality compares Variants by reference, so
/// two requests with equal variant contents in different lists are unequal.
/// </summary>
public sealed record CreateAggregateProductRequest(
    string Name,
    string CategoryId,
    string Unit,
    long PurchasePrice,
    long SalePrice,
    int VatRateBp,
    string TaxMode,
    long CriticalStock,
    string? Barcode,
    IReadOnlyList<AggregateVariantLine> Variants,
    long? SecondSalePrice = null,
    string? ExpiryDate = null,
    string? StockCode = null,
    bool IsDomestic = false);
