/*
 * Immutable records describe a central catalog product, the outcome of looking one up by barcode,
 * and an observation of a local product that carries its local id, row version and an optional
 * central id.
 */
namespace Drabeno.LocalCore.CentralCatalog;

public sealed record CentralCatalogProduct(
    string CentralProductId,
    string Barcode,
    string Name,
    string? Brand,
    string? Category,
    string Unit,
    decimal VatRate,
    string? ImageUrl);

public sealed record CentralCatalogLookupResult(
    CentralCatalogLookupStatus Status,
    string Barcode,
    CentralCatalogProduct? Product)
{
    /// <summary>
    /// Takes the product before the barcode, which is the reverse of the record's own order; only
    /// this factory sets a non-null Product.
    /// </summary>
    public static CentralCatalogLookupResult Found(CentralCatalogProduct product, string barcode)
        => new(CentralCatalogLookupStatus.Found, barcode, product);

    public static CentralCatalogLookupResult NotFound(string barcode)
        => new(CentralCatalogLookupStatus.NotFound, barcode, null);

    public static CentralCatalogLookupResult Unavailable(string barcode)
        => new(CentralCatalogLookupStatus.Unavailable, barcode, null);
}

public sealed record CatalogObservation(
    string Barcode,
    string Name,
    string? Unit,
    decimal? VatRate,
    string? CategoryName,
    decimal? PackageQuantity,
    bool IsWeighted,
    string? BarcodeOrigin,
    string LocalProductId,
    long LocalRowVersion,
    string? CentralProductId);
