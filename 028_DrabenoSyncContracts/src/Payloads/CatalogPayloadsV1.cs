/*
 * Mutable data classes carry catalog and setup records as JSON-shaped payloads: products with
 * their barcodes and variants, price changes, categories, customers, branches, terminals and the
 * tenant profile. Only ProductV1 nests other types here, holding lists of BarcodeV1 and VariantV1;
 * every other link is a string id with no check that the target exists. Properties are nullable,
 * so a field left out of the JSON reads as null rather than zero or false. Most types carry a long
 * RowVersion whose meaning is left to the code that reads it.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

public sealed class ProductV1
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? ShortName { get; set; }
    public string? CategoryId { get; set; }
    public string? Brand { get; set; }
    public string? Unit { get; set; }
    public long? UnitDivisor { get; set; }
    public bool? IsWeighted { get; set; }
    /// <summary>
    /// Prices are whole long values with no fractional part, and PurchasePrice, SalePrice and
    /// SecondSalePrice are independent; no ordering or relation among them is enforced.
    /// </summary>
    public long? PurchasePrice { get; set; }
    public long? SalePrice { get; set; }
    public long? SecondSalePrice { get; set; }
    public long? VatRateBp { get; set; }
    public string? TaxMode { get; set; }
    /// <summary>
    /// MinStock, MaxStock and CriticalStock are separate nullable values; the class does not check
    /// that the minimum stays below the maximum.
    /// </summary>
    public long? MinStock { get; set; }
    public long? MaxStock { get; set; }
    public long? CriticalStock { get; set; }
    public bool? TrackLot { get; set; }
    public bool? TrackSerial { get; set; }
    public bool? TrackExpiry { get; set; }
    public bool? TrackStock { get; set; }
    public bool? IsSemiFinished { get; set; }
    public bool? IsActive { get; set; }
    public bool? Deleted { get; set; }
    public string? ProductSource { get; set; }
    public string? CentralProductId { get; set; }
    public bool? IsOnlinePlaceholder { get; set; }
    /// <summary>
    /// Both lists are null when the JSON omits them, which differs from an empty list, so readers
    /// must handle both cases.
    /// </summary>
    public List<BarcodeV1>? Barcodes { get; set; }
    public List<VariantV1>? Variants { get; set; }
    public long? RowVersion { get; set; }
}

public sealed class BarcodeV1
{
    public string? Barcode { get; set; }
    public bool? IsPrimary { get; set; }
    public long? PackSize { get; set; }
    /// <summary>
    /// A string reference with no check that it matches the Id of any VariantV1 in the same
    /// product's Variants list.
    /// </summary>
    public string? VariantId { get; set; }
}

public sealed class VariantV1
{
    public string? Id { get; set; }
    public string? Color { get; set; }
    public string? Size { get; set; }
    public string? VariantSku { get; set; }
    public long? SalePrice { get; set; }
    public long? PurchasePrice { get; set; }
    public bool? IsActive { get; set; }
}

public sealed class PriceChangedV1
{
    public string? PriceHistoryId { get; set; }
    public string? ProductId { get; set; }
    public string? VariantId { get; set; }
    public string? Scope { get; set; }
    public string? BranchId { get; set; }
    public string? PriceKind { get; set; }
    /// <summary>
    /// OldPrice and NewPrice are independent whole values; nothing here requires them to differ.
    /// </summary>
    public long? OldPrice { get; set; }
    public long? NewPrice { get; set; }
    public string? EffectiveAt { get; set; }
    public string? ChangedBy { get; set; }
    public string? Source { get; set; }
    public string? CommandId { get; set; }
    public long? RowVersion { get; set; }
    public bool? BranchOverrideRemoved { get; set; }
}

public sealed class CategoryV1
{
    public string? Id { get; set; }
    public string? ParentId { get; set; }
    public string? Name { get; set; }
    public bool? IsActive { get; set; }
    public long? SortOrder { get; set; }
    public string? Color { get; set; }
    public bool? Deleted { get; set; }
    public long? RowVersion { get; set; }
}

public sealed class CustomerV1
{
    public string? Id { get; set; }
    public string? Kod { get; set; }
    public string? Unvan { get; set; }
    public string? Tip { get; set; }
    public bool? IsActive { get; set; }
    public long? CreditLimitKurus { get; set; }
    public long? AcilisBakiyeKurus { get; set; }
    public long? RowVersion { get; set; }
}

public sealed class BranchV1
{
    public string? Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Timezone { get; set; }
    public string? NegativeStockMode { get; set; }
    public bool? IsActive { get; set; }
    public long? RowVersion { get; set; }
    public string? CategoryMode { get; set; }
    public string? BusinessDayCutoff { get; set; }
    public string? BusinessDayMode { get; set; }
    /// <summary>
    /// A nullable int with no range check, so any hour value, including a negative one, passes
    /// through unchanged.
    /// </summary>
    public int? DayEndSafetyHour { get; set; }
}

public sealed class TerminalV1
{
    public string? Id { get; set; }
    public string? BranchId { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public bool? IsPrimary { get; set; }
    public bool? IsActive { get; set; }
    public bool? FiscalShared { get; set; }
    public string? WarehouseId { get; set; }
    public long? RowVersion { get; set; }
}

public sealed class TenantProfileV1
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? IndustryType { get; set; }
    public string? CapabilityProfile { get; set; }
    public bool? HasBarcodeScale { get; set; }
    public bool? HasGreengrocerDepartment { get; set; }
    public long? RestaurantTableCount { get; set; }
    public long? RowVersion { get; set; }
    /// <summary>
    /// Declared read-only, so callers replace the whole list through the setter instead of adding
    /// to it.
    /// </summary>
    public IReadOnlyList<string>? CapabilityAddons { get; set; }
}
