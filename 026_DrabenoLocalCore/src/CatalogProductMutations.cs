/*
 * Row and request shapes for reading and editing catalog products. Dapper fills the row classes by
 * matching result column names to property names. The upload request carries image bytes as Base64
 * text together with a file extension.
 */
using Dapper;
using Npgsql;
using NpgsqlTypes;

public sealed record UploadCatalogProductImageRequest(string Base64, string Extension)
{
    public string Base64 { get; init; } = Base64;
    public string Extension { get; init; } = Extension;
}

/// <summary>
/// Holds only the id, the stored image path and two product flags, a lighter shape than
/// CatalogProductRow for image lookups.
/// </summary>
internal sealed class CatalogProductImageLookupRow
{
    public string Id { get; set; } = string.Empty;
    public string? ImagePath { get; set; }
    public bool IsMiscProduct { get; set; }
    public bool IsOnlinePlaceholder { get; set; }
}

internal sealed class CatalogProductRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public string Unit { get; set; } = string.Empty;
    public bool IsWeighted { get; set; }
    public string? ScalePlu { get; set; }
    public string? PrimaryBarcode { get; set; }
    /// <summary>
    /// Nullable, so a product without a purchase price reads as null rather than zero.
    /// </summary>
    public long? PurchasePrice { get; set; }
    public long SalePrice { get; set; }
    public int VatRateBp { get; set; }
    public string TaxMode { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public long CriticalStock { get; set; }
    public long StockQuantity { get; set; }
    public long? SecondSalePrice { get; set; }
    public string? ExpiryDate { get; set; }
    public string? StockCode { get; set; }
    public string ImageSource { get; set; } = string.Empty;
    public string? ImagePath { get; set; }
    public string? ResolvedImagePath { get; set; }
    /// <summary>
    /// Stays SALE when a query doesn't select this column, since Dapper leaves properties without a
    /// matching column at their initializer.
    /// </summary>
    public string ProductRole { get; set; } = "SALE";
    public string VariantSearch { get; set; } = string.Empty;
    public bool IsDomestic { get; set; }
    public bool HasVariants { get; set; }
    public long RowVersion { get; set; }
}

internal sealed class CatalogPriceSourceRow
{
    public string ProductId { get; set; } = string.Empty;
    public long BasePrice { get; set; }
}

/// <summary>
/// Same as CatalogPriceSourceRow except that BasePrice is nullable, so a product with no base price
/// yields null instead of a number.
/// </summary>
internal sealed class CatalogBulkPriceSourceRow
{
    public string ProductId { get; set; } = string.Empty;
    public long? BasePrice { get; set; }
}

internal sealed class CatalogProductUpdateRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? CategoryId { get; set; }
    public string Unit { get; set; } = string.Empty;
    /// <summary>
    /// The weighted and active flags are held as long rather than bool here, while
    /// CatalogProductRow exposes them as bool, so code using this row must treat them as numbers.
    /// </summary>
    public long IsWeightedValue { get; set; }
    public string? ScalePlu { get; set; }
    public long PurchasePrice { get; set; }
    /// <summary>
    /// Keeps both a base and an effective sale price, whereas CatalogProductRow has a single
    /// SalePrice.
    /// </summary>
    public long BaseSalePrice { get; set; }
    public long EffectiveSalePrice { get; set; }
    public int VatRateBp { get; set; }
    public string TaxMode { get; set; } = string.Empty;
    public string? PrimaryBarcode { get; set; }
    public long CriticalStock { get; set; }
    public long IsActiveValue { get; set; }
    public long? SecondSalePrice { get; set; }
    public string? ExpiryDate { get; set; }
    public string? StockCode { get; set; }
    public long RowVersion { get; set; }
}
