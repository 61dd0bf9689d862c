namespace Drabeno.LocalCore;

/// <summary>
/// Product create request of the back office, the cloud commands and the ingredient screen.
/// Prices are minor units; stock quantities are thousandths of a unit.
/// </summary>
public sealed record CreateCatalogProductRequest(
    string Name,
    string? CategoryId,
    string Unit,
    bool IsWeighted,
    string? ScalePlu,
    long PurchasePrice,
    long SalePrice,
    int VatRateBp,
    string TaxMode,
    string? Barcode,
    long CriticalStock,
    long OpeningStock = 0,
    long? SecondSalePrice = null,
    string? ExpiryDate = null,
    string? Source = null,
    string? StockCode = null,
    string? ProductSource = null,
    string? CentralProductId = null,
    bool IsDomestic = false,
    IReadOnlyList<string>? Barcodes = null,
    string? BarcodeOrigin = null,
    string? ScalePrefix = null,
    bool ScalePluAuto = false,
    string? ProductRole = null);

/// <summary>
/// Where a product barcode came from, as stored in product_barcodes.origin.
/// </summary>
internal static class BarcodeOrigin
{
    private static readonly HashSet<string> Known = new(["TYPED", "GENERATED", "SYNC", "TEMPLATE", "IMPORT"], StringComparer.Ordinal);

    /// <summary>Upper-cased known origin, or null for a blank or unknown value.</summary>
    public static string? Normalize(string? origin)
    {
        var value = origin?.Trim().ToUpperInvariant();
        return value is not null && Known.Contains(value) ? value : null;
    }

    /// <summary>The declared origin, else the request source when it names an origin, else TYPED.</summary>
    public static string ForCreate(string? origin, string? source)
        => Normalize(origin) ?? Normalize(source) ?? "TYPED";
}

/// <summary>
/// Asks for a central catalog enrichment pass after products were added; requests made before
/// the pass runs merge into one.
/// </summary>
public sealed class CatalogEnrichmentTrigger
{
    private int _pending;

    public void Request() => Interlocked.Exchange(ref _pending, 1);
}

internal sealed class CatalogCategoryUpdateRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }
    public string? Color { get; set; }
    public long SortOrder { get; set; }
    public long RowVersion { get; set; }
}

internal sealed class CatalogCategoryRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }
    public string? Color { get; set; }
    public long SortOrder { get; set; }
    public bool IsActive { get; set; }
    public long ProductCount { get; set; }
    public long RowVersion { get; set; }
}

internal sealed class CatalogWarehouseRow
{
    public string Id { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public string? WarehouseType { get; set; }
    public bool IsActive { get; set; }
    public long ProductCount { get; set; }
    public long StockValue { get; set; }
    public string? LastCountAt { get; set; }
    public long RowVersion { get; set; }
}

internal sealed class CatalogStockMovementRow
{
    public string Id { get; set; } = string.Empty;
    public string OccurredAt { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? PrimaryBarcode { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public long Quantity { get; set; }
    public string Unit { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Note { get; set; }
}

internal sealed class ExistingCatalogMovementRow
{
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string WarehouseId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string MovementType { get; set; } = string.Empty;
}

internal sealed class CatalogStockProductRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public long PurchasePrice { get; set; }
}
