/*
 * Builds the outbox payloads for master data records. Each public method reads one record of one
 * kind by id, scoped to the tenant, through Dapper on the caller's connection and optional
 * transaction. It maps the result into a private row class, then reshapes it into an anonymous
 * object with camel-case fields. In most queries, flag columns go through the dialect's BoolAsInt
 * and timestamps through TimestampAsText before string.Format fills the SQL, so one query text
 * serves each dialect. Integer flags become booleans by comparing with zero. Every method returns
 * null when no row matches, and all but the expense method also return the row_version beside the
 * payload.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Pos.ParkedSales;
using Drabeno.LocalCore.Tenancy;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.CloudSync.Outbox;

/// <summary>
/// Outbox enqueue icin master veri payload helper'lari.
///
/// Mutasyon handler'lari (urun/kategori/cari/sube/terminal/tenant) bu helper'lari cagirip
/// gonderilecek payload'i ve surumunu (row_version) alir.
///
/// Payload, buluttaki alan adlariyla ayni anonim object olarak uretilir.
/// </summary>
public static class MasterDataPayloads
{
    // ---------- PRODUCT ----------

    private sealed class ProductRow
    {
        /// <summary>
        /// Dapper fills these properties by matching the quoted column aliases in the product
        /// query, so renaming a property needs the same change to its alias.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? ShortName { get; set; }
        public string? CategoryId { get; set; }
        public string? Brand { get; set; }
        public string Unit { get; set; } = string.Empty;
        public long UnitDivisor { get; set; }
        /// <summary>
        /// Flag columns are read as long, because the dialect expression yields an integer, and
        /// become booleans only in the payload via a != 0 check.
        /// </summary>
        public long IsWeighted { get; set; }
        public long PurchasePrice { get; set; }
        public long SalePrice { get; set; }
        public long? SecondSalePrice { get; set; }
        public long VatRateBp { get; set; }
        public string TaxMode { get; set; } = string.Empty;
        public long MinStock { get; set; }
        public long MaxStock { get; set; }
        public long CriticalStock { get; set; }
        public long TrackLot { get; set; }
        public long TrackSerial { get; set; }
        public long TrackExpiry { get; set; }
        // Eski satirlar NULL donebilir; long? ki Dapper crashlemesin.
        public long? TrackStock { get; set; }
        public long? IsSemiFinished { get; set; }
        public long IsActive { get; set; }
        /// <summary>
        /// Holds deleted_at as text from TimestampAsText. Any non-empty value marks the product
        /// deleted in the payload.
        /// </summary>
        public string? DeletedAt { get; set; }
        public string? ProductSource { get; set; }
        public string? CentralProductId { get; set; }
        // Eski satirlar NULL donebilir; long? ki Dapper crashlemesin.
        public long? IsOnlinePlaceholder { get; set; }
        /// <summary>
        /// Copied into the payload and also returned separately as the version, so both carry the
        /// same number.
        /// </summary>
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// One active barcode row of the product. IsPrimary arrives as an integer and PackSize is
    /// passed through unchanged.
    /// </summary>
    private sealed class BarcodeRow
    {
        public string Barcode { get; set; } = string.Empty;
        public long IsPrimary { get; set; }
        public long PackSize { get; set; }
        /// <summary>
        /// A null here is sent as an empty string, not null, in the barcode payload.
        /// </summary>
        public string? VariantId { get; set; }
    }

    /// <summary>
    /// One non-deleted variant of the product. The nullable prices stay null in the payload when
    /// the column is NULL.
    /// </summary>
    private sealed class VariantRow
    {
        public string Id { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string? VariantSku { get; set; }
        public long? SalePrice { get; set; }
        public long? PurchasePrice { get; set; }
        public long IsActive { get; set; }
    }

    /// <summary>
    /// Reads the product row first and returns null before running the barcode and variant queries
    /// if it is missing. It then loads the barcodes and variants and nests them as arrays under the
    /// product fields. A soft-deleted product is still returned, with isDeleted true and isActive
    /// false.
    /// </summary>
    public static async Task<(object Payload, long Version)?> ProductAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string productId, CancellationToken ct)
    {
        // Keeps the dialect's flag wrapper in a local so the nine placeholders below stay short.
        // Each call returns the SQL expression for one column.
        var boolCols = dialect.BoolAsInt;

        // The numbered placeholders are filled positionally by string.Format below. The order of
        // the arguments must match {0} to {8}, or a flag would be read from the wrong column.
        const string productSql = """
            SELECT id AS "Id", name AS "Name", short_name AS "ShortName", category_id AS "CategoryId",
                   brand AS "Brand", unit AS "Unit", unit_divisor AS "UnitDivisor",
                   {0} AS "IsWeighted",
                   purchase_price AS "PurchasePrice", sale_price AS "SalePrice", second_sale_price AS "SecondSalePrice",
                   vat_rate_bp AS "VatRateBp", tax_mode AS "TaxMode",
                   min_stock AS "MinStock", max_stock AS "MaxStock", critical_stock AS "CriticalStock",
                   {1} AS "TrackLot", {2} AS "TrackSerial", {3} AS "TrackExpiry",
                   {4} AS "TrackStock", {5} AS "IsSemiFinished",
                   {6} AS "IsActive", {7} AS "IsOnlinePlaceholder",
                   product_source AS "ProductSource", central_product_id AS "CentralProductId",
                   row_version AS "RowVersion", {8} AS "DeletedAt"
              FROM products
             WHERE id=@ProductId AND tenant_id=@TenantId
            """;
        var product = await conn.QuerySingleOrDefaultAsync<ProductRow>(new CommandDefinition(
            string.Format(productSql,
                boolCols("is_weighted"),
                boolCols("track_lot"),
                boolCols("track_serial"),
                boolCols("track_expiry"),
                boolCols("track_stock"),
                boolCols("is_semi_finished"),
                boolCols("is_active"),
                boolCols("is_online_placeholder"),
                dialect.TimestampAsText("deleted_at")),
            new { ProductId = productId, TenantId = tenantId }, tx, cancellationToken: ct));
        if (product is null) return null;

        // Soft-deleted barcodes are excluded. Ordering by is_primary DESC puts the primary barcode
        // first, then creation time and the barcode text break ties, so the array order is stable
        // between calls.
        const string barcodesSql = """
            SELECT barcode AS "Barcode", {0} AS "IsPrimary", pack_size AS "PackSize", variant_id AS "VariantId"
              FROM product_barcodes
             WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
             ORDER BY is_primary DESC, created_at, barcode
            """;
        // An empty result gives an empty list, so the payload always carries a barcodes array,
        // possibly empty.
        var barcodes = (await conn.QueryAsync<BarcodeRow>(new CommandDefinition(
            string.Format(barcodesSql, dialect.BoolAsInt("is_primary")),
            new { ProductId = productId, TenantId = tenantId }, tx, cancellationToken: ct))).ToList();

        // Variants are sorted by color, then size, then id, so two variants with the same color
        // and size still come out in a fixed order.
        const string variantsSql = """
            SELECT id AS "Id", color AS "Color", size AS "Size", variant_sku AS "VariantSku",
                   sale_price AS "SalePrice", purchase_price AS "PurchasePrice", {0} AS "IsActive"
              FROM product_variants
             WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
             ORDER BY color, size, id
            """;
        var variants = (await conn.QueryAsync<VariantRow>(new CommandDefinition(
            string.Format(variantsSql, dialect.BoolAsInt("is_active")),
            new { ProductId = productId, TenantId = tenantId }, tx, cancellationToken: ct))).ToList();

        // Field names here become the payload keys. Each is spelled in camel case to match the
        // cloud-side fields, so a rename changes the wire format.
        var payload = new
        {
            id = product.Id,
            name = product.Name,
            shortName = product.ShortName,
            categoryId = product.CategoryId,
            brand = product.Brand,
            unit = product.Unit,
            unitDivisor = product.UnitDivisor,
            isWeighted = product.IsWeighted != 0,
            purchasePrice = product.PurchasePrice,
            salePrice = product.SalePrice,
            secondSalePrice = product.SecondSalePrice,
            vatRateBp = product.VatRateBp,
            taxMode = product.TaxMode,
            minStock = product.MinStock,
            maxStock = product.MaxStock,
            criticalStock = product.CriticalStock,
            trackLot = product.TrackLot != 0,
            trackSerial = product.TrackSerial != 0,
            trackExpiry = product.TrackExpiry != 0,
            trackStock = product.TrackStock.GetValueOrDefault(1) != 0,
            isSemiFinished = product.IsSemiFinished.GetValueOrDefault() != 0,
            isActive = string.IsNullOrEmpty(product.DeletedAt) && product.IsActive != 0,
            isDeleted = !string.IsNullOrEmpty(product.DeletedAt),
            productSource = product.ProductSource,
            centralProductId = product.CentralProductId,
            isOnlinePlaceholder = product.IsOnlinePlaceholder.GetValueOrDefault() != 0,
            barcodes = barcodes.Select(x => new { barcode = x.Barcode, isPrimary = x.IsPrimary != 0, packSize = x.PackSize, variantId = x.VariantId ?? string.Empty }).ToArray(),
            variants = variants.Select(v => new { id = v.Id, color = v.Color, size = v.Size, variantSku = v.VariantSku, salePrice = v.SalePrice, purchasePrice = v.PurchasePrice, isActive = v.IsActive != 0 }).ToArray(),
            rowVersion = product.RowVersion,
        };
        // Returns the payload together with the row version, which callers use as the message
        // version.
        return (payload, product.RowVersion);
    }

    // ---------- CATEGORY ----------

    private sealed class CategoryRow
    {
        /// <summary>
        /// Category flags and sort order are nullable, so missing values are filled with defaults
        /// in the payload rather than failing the mapping.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? ParentId { get; set; }
        public long? IsActive { get; set; }
        public long? SortOrder { get; set; }
        public string? Color { get; set; }
        public long RowVersion { get; set; }
        public string? DeletedAt { get; set; }
    }

    /// <summary>
    /// Loads one category by id and tenant and returns null when none matches. Soft-deleted
    /// categories are still returned, marked isDeleted.
    /// </summary>
    public static async Task<(object Payload, long Version)?> CategoryAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string categoryId, CancellationToken ct)
    {
        const string sql = """
            SELECT id AS "Id", parent_id AS "ParentId", name AS "Name", {0} AS "IsActive",
                   sort_order AS "SortOrder", color AS "Color", row_version AS "RowVersion",
                   {1} AS "DeletedAt"
              FROM categories
             WHERE id=@CategoryId AND tenant_id=@TenantId
            """;
        var row = await conn.QuerySingleOrDefaultAsync<CategoryRow>(new CommandDefinition(
            string.Format(sql, dialect.BoolAsInt("is_active"), dialect.TimestampAsText("deleted_at")),
            new { CategoryId = categoryId, TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null) return null;

        // Computed once because it feeds both isActive and isDeleted. For example, a deleted_at
        // text of any timestamp gives deleted true, isActive false and isDeleted true.
        var deleted = !string.IsNullOrEmpty(row.DeletedAt);
        var payload = new
        {
            id = row.Id,
            parentId = row.ParentId,
            name = row.Name,
            isActive = !deleted && row.IsActive.GetValueOrDefault(1) != 0,
            sortOrder = row.SortOrder.GetValueOrDefault(),
            color = row.Color,
            isDeleted = deleted,
            rowVersion = row.RowVersion,
        };
        return (payload, row.RowVersion);
    }

    // ---------- CUSTOMER ----------

    private sealed class CustomerRow
    {
        /// <summary>
        /// Fields keep the column names of cari_hesap. This row has no deleted_at, so the payload
        /// carries no deletion flag.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Kod { get; set; } = string.Empty;
        public string Unvan { get; set; } = string.Empty;
        public string Tip { get; set; } = string.Empty;
        public long IsActive { get; set; }
        public long? CreditLimitKurus { get; set; }
        public long AcilisBakiyeKurus { get; set; }
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// Loads one cari_hesap row by id and tenant. isActive is the only flag converted, and
    /// creditLimitKurus stays null when the column is NULL.
    /// </summary>
    public static async Task<(object Payload, long Version)?> CustomerAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string cariId, CancellationToken ct)
    {
        const string sql = """
            SELECT id AS "Id", kod AS "Kod", unvan AS "Unvan", tip AS "Tip", {0} AS "IsActive",
                   credit_limit_kurus AS "CreditLimitKurus", acilis_bakiye_kurus AS "AcilisBakiyeKurus",
                   row_version AS "RowVersion"
              FROM cari_hesap
             WHERE id=@CariId AND tenant_id=@TenantId
            """;
        var row = await conn.QuerySingleOrDefaultAsync<CustomerRow>(new CommandDefinition(
            string.Format(sql, dialect.BoolAsInt("is_active")),
            new { CariId = cariId, TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null) return null;

        var payload = new
        {
            id = row.Id,
            kod = row.Kod,
            unvan = row.Unvan,
            tip = row.Tip,
            isActive = row.IsActive != 0,
            creditLimitKurus = row.CreditLimitKurus,
            acilisBakiyeKurus = row.AcilisBakiyeKurus,
            rowVersion = row.RowVersion,
        };
        return (payload, row.RowVersion);
    }

    // ---------- BRANCH ----------

    private sealed class BranchRow
    {
        /// <summary>
        /// Combines the branch with fields from two optional settings tables. Every
        /// settings-derived property is nullable because a branch may have no settings row.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Timezone { get; set; } = string.Empty;
        public string? NegativeStockMode { get; set; }
        public long? IsActive { get; set; }
        public long RowVersion { get; set; }
        public string? DeletedAt { get; set; }
        public string? CategoryMode { get; set; }
        public string? BusinessDayCutoffTime { get; set; }
        public long? BusinessDayCutoffConfigured { get; set; }
        public string? BusinessDayMode { get; set; }
        public long? DayEndSafetyHour { get; set; }
    }

    /// <summary>
    /// Builds the branch payload with normalized settings. A missing or out-of-range setting falls
    /// back to a fixed value instead of being sent raw.
    /// </summary>
    public static async Task<(object Payload, long Version)?> BranchAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string branchId, CancellationToken ct)
    {
        // Both settings tables are LEFT JOINed, so a branch without a settings row is still
        // returned with NULLs in those columns. Sales settings match on tenant and branch, while
        // restaurant settings match on branch id alone.
        const string sql = """
            SELECT b.id AS "Id", b.code AS "Code", b.name AS "Name", b.timezone AS "Timezone",
                   b.negative_stock_mode AS "NegativeStockMode", {0} AS "IsActive",
                   b.row_version AS "RowVersion", {1} AS "DeletedAt",
                   s.category_mode AS "CategoryMode",
                   r.business_day_cutoff_time AS "BusinessDayCutoffTime",
                   {2} AS "BusinessDayCutoffConfigured",
                   r.business_day_mode AS "BusinessDayMode", {3} AS "DayEndSafetyHour"
              FROM branches b
              LEFT JOIN branch_sales_settings s ON s.tenant_id = b.tenant_id AND s.branch_id = b.id
              LEFT JOIN branch_restaurant_settings r ON r.branch_id = b.id
             WHERE b.id=@BranchId AND b.tenant_id=@TenantId
            """;
        // AsLong wraps day_end_safety_hour so it maps into the long? property. The four arguments
        // fill {0} to {3} in order.
        var row = await conn.QuerySingleOrDefaultAsync<BranchRow>(new CommandDefinition(
            string.Format(sql,
                dialect.BoolAsInt("b.is_active"),
                dialect.TimestampAsText("b.deleted_at"),
                dialect.BoolAsInt("r.business_day_cutoff_configured"),
                dialect.AsLong("r.day_end_safety_hour")),
            new { BranchId = branchId, TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null) return null;

        var payload = new
        {
            id = row.Id,
            code = row.Code,
            name = row.Name,
            timezone = row.Timezone,
            negativeStockMode = row.NegativeStockMode,
            isActive = string.IsNullOrEmpty(row.DeletedAt) && row.IsActive.GetValueOrDefault(1) != 0,
            rowVersion = row.RowVersion,
            categoryMode = BranchCategoryModes.Normalize(row.CategoryMode),
            businessDayCutoff = BranchBusinessDayCutoff(row.BusinessDayCutoffConfigured, row.BusinessDayCutoffTime),
            businessDayMode = row.BusinessDayMode == "DAY_END" ? "DAY_END" : "CLOCK",
            dayEndSafetyHour = row.DayEndSafetyHour is >= 0 and <= 23
                ? row.DayEndSafetyHour
                : (long)Drabeno.LocalCore.DayEnd.DayEndSettings.Default.SafetyHour,
        };
        return (payload, row.RowVersion);
    }

    /// <summary>
    /// Returns the normalized cutoff only when the configured flag is exactly 1 and the time
    /// normalizes. Otherwise it returns null.
    /// </summary>
    private static string? BranchBusinessDayCutoff(long? configured, string? cutoffTime)
    {
        // A flag of null, 0 or any value other than 1 yields null without calling TryNormalize.
        // For example, configured 1 with a time that TryNormalize rejects also yields null.
        return configured == 1
            && BusinessDayCutoffEndpoints.TryNormalize(cutoffTime, out var normalized)
                ? normalized
                : null;
    }

    // ---------- TERMINAL ----------

    private sealed class TerminalRow
    {
        /// <summary>
        /// Terminal flags IsPrimary and FiscalShared are nullable and are read as false when NULL.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public long IsActive { get; set; }
        public long? IsPrimary { get; set; }
        public long? FiscalShared { get; set; }
        public string? WarehouseId { get; set; }
        public long RowVersion { get; set; }
        public string? DeletedAt { get; set; }
    }

    /// <summary>
    /// Loads one terminal by id and tenant. A deleted terminal is still returned, but with isActive
    /// false, and the payload carries no separate isDeleted field.
    /// </summary>
    public static async Task<(object Payload, long Version)?> TerminalAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string terminalId, CancellationToken ct)
    {
        var boolCols = dialect.BoolAsInt;

        const string sql = """
            SELECT id AS "Id", branch_id AS "BranchId", code AS "Code", name AS "Name",
                   {0} AS "IsActive", {1} AS "IsPrimary", {2} AS "FiscalShared",
                   warehouse_id AS "WarehouseId", row_version AS "RowVersion",
                   {3} AS "DeletedAt"
              FROM terminals
             WHERE id=@TerminalId AND tenant_id=@TenantId
            """;
        // The four arguments fill {0} to {3} in order, matching is_active, is_primary,
        // fiscal_shared and deleted_at.
        var row = await conn.QuerySingleOrDefaultAsync<TerminalRow>(new CommandDefinition(
            string.Format(sql, boolCols("is_active"), boolCols("is_primary"), boolCols("fiscal_shared"), dialect.TimestampAsText("deleted_at")),
            new { TerminalId = terminalId, TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null) return null;

        var payload = new
        {
            id = row.Id,
            branchId = row.BranchId,
            code = row.Code,
            name = row.Name,
            isPrimary = row.IsPrimary.GetValueOrDefault() != 0,
            isActive = string.IsNullOrEmpty(row.DeletedAt) && row.IsActive != 0,
            fiscalShared = row.FiscalShared.GetValueOrDefault() != 0,
            warehouseId = row.WarehouseId,
            rowVersion = row.RowVersion,
        };
        return (payload, row.RowVersion);
    }

    // ---------- TENANT (kendi tenant'i) ----------

    private sealed class TenantRow
    {
        /// <summary>
        /// The two tenant feature flags stay nullable through to the payload, so an unset value is
        /// sent as null rather than false.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? IndustryType { get; set; }
        public string? CapabilityProfile { get; set; }
        public string? CapabilityAddons { get; set; }
        public long? HasBarcodeScale { get; set; }
        public long? HasGreengrocerDepartment { get; set; }
        public long? RestaurantTableCount { get; set; }
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// Reads the tenant row by id alone, since the tenant itself is the record. It builds the
    /// profile payload with tri-state flags and parsed capability add-ons.
    /// </summary>
    public static async Task<(object Payload, long Version)?> TenantProfileAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, CancellationToken ct)
    {
        // Unlike the other queries, nothing is formatted into this text. The flag columns are read
        // as they are stored and mapped straight into long?.
        const string sql = """
            SELECT id AS "Id", name AS "Name", industry_type AS "IndustryType", capability_profile AS "CapabilityProfile",
                   capability_addons AS "CapabilityAddons",
                   has_barcode_scale AS "HasBarcodeScale", has_greengrocer_department AS "HasGreengrocerDepartment",
                   restaurant_table_count AS "RestaurantTableCount", row_version AS "RowVersion"
              FROM tenants
             WHERE id=@TenantId
            """;
        var row = await conn.QuerySingleOrDefaultAsync<TenantRow>(new CommandDefinition(
            sql, new { TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null) return null;

        var payload = new
        {
            id = row.Id,
            name = row.Name,
            industryType = row.IndustryType,
            capabilityProfile = row.CapabilityProfile,
            hasBarcodeScale = row.HasBarcodeScale is null ? (bool?)null : row.HasBarcodeScale != 0,
            hasGreengrocerDepartment = row.HasGreengrocerDepartment is null ? (bool?)null : row.HasGreengrocerDepartment != 0,
            restaurantTableCount = row.RestaurantTableCount,
            rowVersion = row.RowVersion,
            capabilityAddons = CapabilityAddons.Parse(row.CapabilityAddons),
        };
        return (payload, row.RowVersion);
    }

    // ---------- PAYMENT METHODS ----------

    private sealed class PaymentMethodRow
    {
        /// <summary>
        /// Keeps the odeme_yontemleri column names. All six flag properties are long and are
        /// converted with != 0.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Kod { get; set; } = string.Empty;
        public string Ad { get; set; } = string.Empty;
        public long SistemTanimli { get; set; }
        public string DavranisSinifi { get; set; } = string.Empty;
        public long Aktif { get; set; }
        public long Sira { get; set; }
        public long PosVisible { get; set; }
        public long IadeVisible { get; set; }
        public long GiderVisible { get; set; }
        public long CariVisible { get; set; }
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// Loads one payment method by id and tenant. The row has no deleted_at, so only its own aktif
    /// flag describes its state.
    /// </summary>
    public static async Task<(object Payload, long Version)?> PaymentMethodAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string id, CancellationToken ct)
    {
        var boolCols = dialect.BoolAsInt;

        const string sql = """
            SELECT id AS "Id", kod AS "Kod", ad AS "Ad", {0} AS "SistemTanimli",
                   davranis_sinifi AS "DavranisSinifi", {1} AS "Aktif", sira AS "Sira",
                   {2} AS "PosVisible", {3} AS "IadeVisible",
                   {4} AS "GiderVisible", {5} AS "CariVisible",
                   row_version AS "RowVersion"
              FROM odeme_yontemleri
             WHERE id=@Id AND tenant_id=@TenantId
            """;
        // Six dialect-wrapped flags fill {0} to {5} in the order they appear in the query.
        var row = await conn.QuerySingleOrDefaultAsync<PaymentMethodRow>(new CommandDefinition(
            string.Format(sql, boolCols("sistem_tanimli"), boolCols("aktif"), boolCols("pos_visible"), boolCols("iade_visible"), boolCols("gider_visible"), boolCols("cari_visible")),
            new { Id = id, TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null) return null;

        var payload = new
        {
            id = row.Id,
            kod = row.Kod,
            ad = row.Ad,
            sistemTanimli = row.SistemTanimli != 0,
            davranisSinifi = row.DavranisSinifi,
            aktif = row.Aktif != 0,
            sira = row.Sira,
            posVisible = row.PosVisible != 0,
            iadeVisible = row.IadeVisible != 0,
            giderVisible = row.GiderVisible != 0,
            cariVisible = row.CariVisible != 0,
            rowVersion = row.RowVersion,
        };
        return (payload, row.RowVersion);
    }

    // ---------- KASA HESAP ----------

    private sealed class KasaHesapRow
    {
        /// <summary>
        /// Row for one kasa_hesap record. BranchId is nullable and stays null in the payload when
        /// the column is NULL.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Kod { get; set; } = string.Empty;
        public string Ad { get; set; } = string.Empty;
        public string Tip { get; set; } = string.Empty;
        public string? BranchId { get; set; }
        public string ParaBirimi { get; set; } = string.Empty;
        public long IsActive { get; set; }
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// Loads one kasa_hesap row by id and tenant and converts only is_active to a boolean.
    /// </summary>
    public static async Task<(object Payload, long Version)?> KasaHesapAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string id, CancellationToken ct)
    {
        const string sql = """
            SELECT id AS "Id", kod AS "Kod", ad AS "Ad", tip AS "Tip", branch_id AS "BranchId",
                   para_birimi AS "ParaBirimi", {0} AS "IsActive", row_version AS "RowVersion"
              FROM kasa_hesap
             WHERE id=@Id AND tenant_id=@TenantId
            """;
        var row = await conn.QuerySingleOrDefaultAsync<KasaHesapRow>(new CommandDefinition(
            string.Format(sql, dialect.BoolAsInt("is_active")),
            new { Id = id, TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null) return null;

        var payload = new
        {
            id = row.Id,
            kod = row.Kod,
            ad = row.Ad,
            tip = row.Tip,
            branchId = row.BranchId,
            paraBirimi = row.ParaBirimi,
            isActive = row.IsActive != 0,
            rowVersion = row.RowVersion,
        };
        return (payload, row.RowVersion);
    }

    // ---------- STAFF (user_roles ile) ----------

    private sealed class StaffRow
    {
        /// <summary>
        /// User fields needed for the staff payload. DeletedAt comes back as text and only its
        /// emptiness is checked.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public long IsActive { get; set; }
        public long RowVersion { get; set; }
        public string? DeletedAt { get; set; }
    }

    private sealed class StaffRoleRow
    {
        /// <summary>
        /// One role assignment. BranchId stays null when the assignment has no branch.
        /// </summary>
        public string Code { get; set; } = string.Empty;
        public string? BranchId { get; set; }
    }

    /// <summary>
    /// Reads the user first and returns null before querying roles if the user is missing. It then
    /// attaches every role assignment of that user as an array.
    /// </summary>
    public static async Task<(object Payload, long Version)?> StaffAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string userId, CancellationToken ct)
    {
        const string userSql = """
            SELECT id AS "Id", full_name AS "FullName", {0} AS "IsActive",
                   row_version AS "RowVersion", {1} AS "DeletedAt"
              FROM users
             WHERE id=@UserId AND tenant_id=@TenantId
            """;
        var user = await conn.QuerySingleOrDefaultAsync<StaffRow>(new CommandDefinition(
            string.Format(userSql, dialect.BoolAsInt("is_active"), dialect.TimestampAsText("deleted_at")),
            new { UserId = userId, TenantId = tenantId }, tx, cancellationToken: ct));
        if (user is null) return null;

        // Tenant scoping is applied through the roles table. Results are ordered by role code,
        // then branch, so the array order does not vary between calls.
        const string rolesSql = """
            SELECT r.code AS "Code", ur.branch_id AS "BranchId"
              FROM user_roles ur
              JOIN roles r ON r.id=ur.role_id
             WHERE ur.user_id=@UserId AND r.tenant_id=@TenantId
             ORDER BY r.code, ur.branch_id
            """;
        // A user with no assignments gets an empty roles array, not null.
        var roles = (await conn.QueryAsync<StaffRoleRow>(new CommandDefinition(
            rolesSql, new { UserId = userId, TenantId = tenantId }, tx, cancellationToken: ct))).ToList();

        var payload = new
        {
            id = user.Id,
            fullName = user.FullName,
            isActive = string.IsNullOrEmpty(user.DeletedAt) && user.IsActive != 0,
            roles = roles.Select(r => new { code = r.Code, branchId = r.BranchId }).ToArray(),
            rowVersion = user.RowVersion,
        };
        // The version is the user row's own row_version. Role rows contribute no version of their
        // own.
        return (payload, user.RowVersion);
    }

    // ---------- EXPENSE ----------

    private sealed class ExpenseRow
    {
        /// <summary>
        /// The category name comes from a LEFT JOIN and is null when no gider_kategori row matches
        /// the same tenant.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string KategoriId { get; set; } = string.Empty;
        public string? KategoriAd { get; set; }
        public long TutarKurus { get; set; }
        /// <summary>
        /// Filled from the kdv_orani column, which is aliased to this name in the query.
        /// </summary>
        public long KdvOraniBp { get; set; }
        public long KdvTutariKurus { get; set; }
        public long MatrahKurus { get; set; }
        /// <summary>
        /// Filled by casting tarih to text in SQL, so its exact format depends on the database.
        /// </summary>
        public string Tarih { get; set; } = string.Empty;
        public string OdemeYontemi { get; set; } = string.Empty;
        public string? CariId { get; set; }
        public string? BelgeNo { get; set; }
        public string? Aciklama { get; set; }
        public long IsActive { get; set; }
        public string? UserId { get; set; }
        public string BranchId { get; set; } = string.Empty;
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// Returns only the payload, without a version tuple, or null when no row matches. The
    /// row_version is still included inside the payload.
    /// </summary>
    public static async Task<object?> ExpenseAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string giderId, CancellationToken ct)
    {
        // Only is_active goes through the dialect. The date uses a plain CAST in the query text,
        // and no deleted_at filter or flag is applied.
        const string sql = """
            SELECT g.id AS "Id", g.kategori_id AS "KategoriId", k.ad AS "KategoriAd",
                   g.tutar_kurus AS "TutarKurus", g.kdv_orani AS "KdvOraniBp", g.kdv_tutari_kurus AS "KdvTutariKurus",
                   g.matrah_kurus AS "MatrahKurus", CAST(g.tarih AS TEXT) AS "Tarih",
                   g.odeme_yontemi AS "OdemeYontemi", g.tedarikci_cari_id AS "CariId", g.belge_no AS "BelgeNo",
                   g.aciklama AS "Aciklama", {0} AS "IsActive",
                   g.user_id AS "UserId", g.branch_id AS "BranchId", g.row_version AS "RowVersion"
              FROM gider g
              LEFT JOIN gider_kategori k ON k.id=g.kategori_id AND k.tenant_id=g.tenant_id
             WHERE g.id=@GiderId AND g.tenant_id=@TenantId
            """;
        var row = await conn.QuerySingleOrDefaultAsync<ExpenseRow>(new CommandDefinition(
            string.Format(sql, dialect.BoolAsInt("g.is_active")),
            new { GiderId = giderId, TenantId = tenantId }, tx, cancellationToken: ct));
        if (row is null) return null;

        return new
        {
            id = row.Id,
            branchId = row.BranchId,
            kategoriId = row.KategoriId,
            kategoriAd = row.KategoriAd,
            tutarKurus = row.TutarKurus,
            kdvOraniBp = row.KdvOraniBp,
            kdvTutariKurus = row.KdvTutariKurus,
            matrahKurus = row.MatrahKurus,
            tarih = row.Tarih,
            cariId = row.CariId,
            odemeYontemi = row.OdemeYontemi,
            belgeNo = row.BelgeNo,
            aciklama = row.Aciklama,
            isActive = row.IsActive != 0,
            userId = row.UserId,
            rowVersion = row.RowVersion,
        };
    }

    // ---------- UNIT CONVERSION ----------

    private sealed class UnitConversionRow
    {
        /// <summary>
        /// IsDeleted is computed in SQL as 0 or 1, so the property never needs a null check.
        /// </summary>
        public string Id { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string FromUnit { get; set; } = "";
        public long FromQty { get; set; }
        public string ToUnit { get; set; } = "";
        public long ToQty { get; set; }
        public long RowVersion { get; set; }
        public long IsDeleted { get; set; }
    }

    /// <summary>
    /// Birim donusumu payload'i.
    /// includeDeleted = true iken soft-silinmis satir da doner (silme mesajini enqueue etmek icin).
    /// </summary>
    public static async Task<(object Payload, long Version)?> UnitConversionAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string conversionId, CancellationToken ct,
        bool includeDeleted = false)
    {
        // CASE turns deleted_at into 0 or 1, so deletion is known without reading the timestamp.
        const string sql = """
            SELECT id AS "Id", product_id AS "ProductId", from_unit AS "FromUnit", from_qty AS "FromQty",
                   to_unit AS "ToUnit", to_qty AS "ToQty", row_version AS "RowVersion",
                   CASE WHEN deleted_at IS NULL THEN 0 ELSE 1 END AS "IsDeleted"
              FROM product_unit_conversions
             WHERE id=@Id AND tenant_id=@TenantId
            """;
        var row = await conn.QuerySingleOrDefaultAsync<UnitConversionRow>(new CommandDefinition(
            sql, new { Id = conversionId, TenantId = tenantId }, tx, cancellationToken: ct));
        // A missing row and, below, a soft-deleted row both return null. Callers cannot tell them
        // apart unless they pass includeDeleted.
        if (row is null) return null;
        // Deleted rows pass through only when includeDeleted is true, so they can be sent as
        // deletion messages with isDeleted true.
        if (row.IsDeleted != 0 && !includeDeleted) return null;

        // Guards the division below. A FromQty of 0 or less is replaced by 1000, so ratio then
        // equals ToQty.
        var factor = row.FromQty > 0 ? row.FromQty : 1000;
        // ratio is ToQty divided by FromQty, scaled by 1000 with integer division. For example,
        // FromQty 1000 and ToQty 2500 give 2500, while FromQty 3 and ToQty 1 give 1000 / 3 = 333,
        // truncated.
        var payload = new
        {
            id = row.Id,
            productId = row.ProductId,
            fromUnit = row.FromUnit,
            fromQty = row.FromQty,
            toUnit = row.ToUnit,
            toQty = row.ToQty,
            ratio = row.ToQty * 1000 / factor,
            isDeleted = row.IsDeleted != 0,
            rowVersion = row.RowVersion,
        };
        // Returns the payload and version for deleted and live rows alike. The isDeleted field is
        // what distinguishes them.
        return (payload, row.RowVersion);
    }
}
