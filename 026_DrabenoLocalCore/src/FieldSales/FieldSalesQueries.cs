/*
 * Serves read models for field sales devices: per-branch settings, the customer list and detail,
 * the product catalog and barcode lookup, plus the device registry. Every method opens its own
 * connection, runs parameterized Dapper SQL and maps private row classes onto public records.
 * `_dialect` builds the SQL pieces that differ between databases, such as boolean columns, search
 * folding and timestamp text. Each query filters by the tenant in `AuthenticatedScope`, and
 * branch, warehouse or user also come from the scope unless the caller passes them explicitly.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Device-facing read models for the Field Sales kit: settings, customer list/detail, the
/// product catalog and registered devices. All tenant-isolated from the <see cref="AuthenticatedScope"/>.
/// </summary>
public sealed class FieldSalesQueries
{
    /// <summary>
    /// Each method calls Create and Open on a new connection and disposes it when the method ends,
    /// so no connection or transaction is shared between calls.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies the dialect-specific fragments used below: booleans read as integers,
    /// case/accent-folded search expressions, and conversions between timestamps and text.
    /// </summary>
    private readonly SqlDialect _dialect;

    public FieldSalesQueries(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    /// <summary>
    /// Policy strings are returned as stored, and a missing row or null column falls back to the
    /// values in `DefaultSettings`.
    /// </summary>
    public sealed record FieldSalesSettingsView(
        bool Enabled, string? DefaultWarehouseId, bool AllowOfflineOrders, long OfflineCacheDays,
        bool AllowDiscount, long MaxDiscountPercent, string CustomerVisibility, string CreditLimitPolicy,
        string StockPolicy, string PriceConflictPolicy, bool RequireStoreApproval);

    /// <summary>
    /// `CreditLimit` is read from `credit_limit_kurus`, and `UpdatedAt` is the dialect's text form
    /// of `updated_at`, which callers can send back as `updatedSince`.
    /// </summary>
    public sealed record CustomerListItem(string Id, string Kod, string Unvan, string? Telefon, string? Adres, long? CreditLimit, string UpdatedAt);

    /// <summary>
    /// `Balance`, `AvailableCredit` and `PendingCollectionTotal` are filled only when
    /// `IncludeBalance` is true. Otherwise they stay 0, null and 0, and the flag tells the device
    /// which case it got.
    /// </summary>
    public sealed record CustomerDetail(
        string Id, string Kod, string Unvan, string? VergiNo, string? Telefon, string? Adres,
        long Balance, long? CreditLimit, long? AvailableCredit, long RecentOrderCount, long RecentOrderTotal, string? LastOrderAt, bool IncludeBalance,
        long PendingCollectionTotal = 0, string? PriceListId = null);

    /// <summary>
    /// Shared by the catalog list and the barcode lookup, so a device can handle both results the
    /// same way.
    /// </summary>
    public sealed record CatalogItem(string Id, string Name, string? Unit, string? CategoryId, string? Barcode,
        long SalePrice, long VatRateBp, string TaxMode, long Stock, string UpdatedAt);

    public sealed record DeviceItem(string DeviceId, string? Label, string? Platform, string? AppVersion,
        string FirstSeenAt, string LastSeenAt, bool Revoked);

    /// <summary>
    /// Returned when a branch has no settings row. Feature on, no default warehouse, offline orders
    /// allowed with 7 cache days, discount allowed with a 0 maximum, and store approval required.
    /// </summary>
    private static readonly FieldSalesSettingsView DefaultSettings = new(true, null, true, 7, true, 0,
        "branch-all", "WARN", "WARN", "LOCK_ORDER_PRICE", true);

    /// <summary>
    /// `QuerySingleOrDefaultAsync` expects at most one settings row per tenant and branch; Dapper
    /// throws if more than one matches.
    /// </summary>
    public async Task<FieldSalesSettingsView> GetSettingsAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<SettingsRow>(new CommandDefinition(
            $"SELECT {_dialect.BoolAsInt("enabled")} AS Enabled, default_warehouse_id AS DefaultWarehouseId,\r\n" +
            $"       {_dialect.BoolAsInt("allow_offline_orders")} AS AllowOfflineOrders, offline_cache_days AS OfflineCacheDays,\r\n" +
            $"       {_dialect.BoolAsInt("allow_discount")} AS AllowDiscount, max_discount_percent AS MaxDiscountPercent,\r\n" +
            $"       customer_visibility AS CustomerVisibility, credit_limit_policy AS CreditLimitPolicy,\r\n" +
            $"       stock_policy AS StockPolicy, price_conflict_policy AS PriceConflictPolicy,\r\n" +
            $"       {_dialect.BoolAsInt("require_store_approval")} AS RequireStoreApproval\r\n" +
            $"  FROM field_sales_settings\r\n WHERE tenant_id = @TenantId AND branch_id = @BranchId",
            new { TenantId = scope.TenantId, BranchId = scope.BranchId },
            cancellationToken: ct)).ConfigureAwait(false);
        // Null text columns also fall back to the same strings as `DefaultSettings`. Boolean
        // columns arrive as integers, so any nonzero value counts as true.
        if (row is null) return DefaultSettings;
        return new FieldSalesSettingsView(
            row.Enabled != 0, row.DefaultWarehouseId, row.AllowOfflineOrders != 0, row.OfflineCacheDays,
            row.AllowDiscount != 0, row.MaxDiscountPercent, row.CustomerVisibility ?? "branch-all",
            row.CreditLimitPolicy ?? "WARN", row.StockPolicy ?? "WARN", row.PriceConflictPolicy ?? "LOCK_ORDER_PRICE",
            row.RequireStoreApproval != 0);
    }

    /// <summary>
    /// Builds the WHERE clause from optional filters, then pages the active customers of the
    /// tenant, sorted by `unvan`.
    /// </summary>
    public async Task<IReadOnlyList<CustomerListItem>> ListCustomersAsync(
        AuthenticatedScope scope, string? search, string? updatedSince, bool assignedOnly, int limit, int offset, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var where = new List<string>
        {
            "c.tenant_id = @TenantId",
            "c.is_active = 1",
            "c.tip IN ('musteri','her_ikisi')" // exclude pure suppliers
        };
        if (!string.IsNullOrWhiteSpace(search))
            where.Add($"({_dialect.SearchFold("c.unvan")} LIKE @Like OR {_dialect.SearchFold("c.kod")} LIKE @Like OR c.telefon LIKE @Like)");
        if (!string.IsNullOrWhiteSpace(updatedSince))
            where.Add("c.updated_at > " + _dialect.TimestampFromText("@UpdatedSince"));
        if (assignedOnly)
            where.Add("EXISTS (SELECT 1 FROM field_sales_customer_assignments a WHERE a.tenant_id = c.tenant_id AND a.salesperson_user_id = @UserId AND a.customer_id = c.id)");

        var where_ = string.Join(" AND ", where);
        // These values go straight into the SQL text, so they are clamped first. For example,
        // limit 0 becomes 1, limit 2000 becomes 500, and offset -5 becomes 0.
        limit = Math.Clamp(limit, 1, 500);
        offset = Math.Max(0, offset);
        var rows = await conn.QueryAsync<CustomerRow>(new CommandDefinition(
            $"SELECT c.id AS Id, c.kod AS Kod, c.unvan AS Unvan, c.telefon AS Telefon, c.adres AS Adres,\r\n" +
            $"       c.credit_limit_kurus AS CreditLimit, {_dialect.TimestampAsText("c.updated_at")} AS UpdatedAt\r\n" +
            $"  FROM cari_hesap c\r\n WHERE {where_}\r\n ORDER BY c.unvan\r\n LIMIT {limit} OFFSET {offset}",
            new
            {
                scope.TenantId, scope.UserId,
                Like = string.IsNullOrWhiteSpace(search) ? null : $"%{SqlDialect.FoldSearchTerm(search)}%",
                UpdatedSince = updatedSince
            }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(r => new CustomerListItem(r.Id, r.Kod, r.Unvan, r.Telefon, r.Adres, r.CreditLimit, r.UpdatedAt)).ToList();
    }

    /// <summary>
    /// Returns null when the customer is missing, inactive or belongs to another tenant. Otherwise
    /// it runs up to four more queries on the same open connection.
    /// </summary>
    public async Task<CustomerDetail?> GetCustomerAsync(AuthenticatedScope scope, string customerId, bool includeBalance, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var c = await conn.QuerySingleOrDefaultAsync<CustomerDetailRow>(new CommandDefinition(
            "SELECT id AS Id, kod AS Kod, unvan AS Unvan, vergi_no AS VergiNo, telefon AS Telefon, adres AS Adres,\r\n" +
            "       credit_limit_kurus AS CreditLimit\r\n  FROM cari_hesap\r\n WHERE id = @Id AND tenant_id = @TenantId AND is_active = 1",
            new { Id = customerId, TenantId = scope.TenantId }, cancellationToken: ct)).ConfigureAwait(false);
        if (c is null) return null;

        long balance = 0;
        long? available = null;
        if (includeBalance)
        {
            // Account balance from the ledger; available credit is the limit minus that balance.
            balance = await CariLedger.GetBakiyeKurusAsync(conn, null, customerId, ct).ConfigureAwait(false);
            // For example, a limit of 100000 and a balance of 30000 give 70000 available. A
            // negative balance raises it, and a customer with no limit gets null.
            if (c.CreditLimit is { } lim) available = lim - balance;
        }

        // An aggregate with no GROUP BY returns exactly one row. For a customer with no qualifying
        // orders that row is count 0 and total 0 (via COALESCE), with `LastAt` null. All orders in
        // any status other than cancelled or rejected are counted, with no date window.
        var recent = await conn.QuerySingleOrDefaultAsync<RecentOrdersRow>(new CommandDefinition(
            "SELECT COUNT(*) AS Cnt, COALESCE(SUM(grand_total), 0) AS Total,\r\n" +
            $"       {_dialect.TimestampAsText("MAX(created_at)")} AS LastAt\r\n" +
            "  FROM field_sales_orders\r\n WHERE tenant_id = @TenantId AND customer_id = @Id AND status NOT IN ('CANCELLED','REJECTED')",
            new { TenantId = scope.TenantId, Id = customerId }, cancellationToken: ct)).ConfigureAwait(false);

        // Pending collections are queried only alongside the balance, so without `includeBalance`
        // the total is 0.
        var pending = includeBalance
            ? await FieldSalesCollectionService.PendingTotalAsync(conn, _dialect, scope.TenantId, customerId, ct).ConfigureAwait(false)
            : 0;

        // Assigned customer price list, if it is active.
        var priceListId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT c.price_list_id FROM field_sales_customer_price_lists c\r\n" +
            "  JOIN field_sales_price_lists l ON l.id = c.price_list_id AND l.is_active = 1\r\n" +
            " WHERE c.tenant_id = @TenantId AND c.customer_id = @Id",
            new { TenantId = scope.TenantId, Id = customerId }, cancellationToken: ct)).ConfigureAwait(false);

        return new CustomerDetail(c.Id, c.Kod, c.Unvan, c.VergiNo, c.Telefon, c.Adres, balance, c.CreditLimit,
            available, recent?.Cnt ?? 0, recent?.Total ?? 0, recent?.LastAt, includeBalance, pending, priceListId);
    }

    /// <summary>
    /// Pages the active, non-deleted products of the tenant by name, with branch price, preferred
    /// barcode and warehouse stock.
    /// </summary>
    public async Task<IReadOnlyList<CatalogItem>> ListCatalogAsync(
        AuthenticatedScope scope, string? search, string? updatedSince, int limit, int offset, CancellationToken ct, string? warehouseId = null)
    {
        using var conn = _factory.Create();
        conn.Open();
        var where = new List<string> { "p.tenant_id = @TenantId", "p.deleted_at IS NULL", "p.is_active = 1" };
        if (!string.IsNullOrWhiteSpace(search))
            where.Add(_dialect.SearchFold("p.name") + " LIKE @Like");
        if (!string.IsNullOrWhiteSpace(updatedSince))
            where.Add("p.updated_at > " + _dialect.TimestampFromText("@UpdatedSince"));

        var where_ = string.Join(" AND ", where);
        // The upper cap is 1000 here, twice the customer list's 500. The values are inlined into
        // the SQL for the same reason.
        limit = Math.Clamp(limit, 1, 1000);
        offset = Math.Max(0, offset);
        // The barcode subquery picks a primary barcode first, then the oldest. A branch price,
        // when present and not deleted, replaces `p.sale_price`. Stock sums snapshot quantities
        // for the scope branch and the chosen warehouse, and is 0 when no snapshot exists.
        var rows = await conn.QueryAsync<CatalogRow>(new CommandDefinition(
            $"SELECT p.id AS Id, p.name AS Name, p.unit AS Unit, p.category_id AS CategoryId,\r\n" +
            $"       (SELECT pb.barcode FROM product_barcodes pb WHERE pb.tenant_id = p.tenant_id AND pb.product_id = p.id\r\n" +
            $"         ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS Barcode,\r\n" +
            $"       COALESCE(bp.sale_price, p.sale_price) AS SalePrice, p.vat_rate_bp AS VatRateBp, p.tax_mode AS TaxMode,\r\n" +
            $"       COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss\r\n                  WHERE ss.tenant_id = p.tenant_id AND ss.branch_id = @BranchId\r\n                    AND ss.warehouse_id = @WarehouseId AND ss.product_id = p.id), 0) AS Stock,\r\n" +
            $"       {_dialect.TimestampAsText("p.updated_at")} AS UpdatedAt\r\n" +
            "  FROM products p\r\n" +
            "  LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL\r\n" +
            $" WHERE {where_}\r\n ORDER BY p.name\r\n LIMIT {limit} OFFSET {offset}",
            new
            {
                scope.TenantId, scope.BranchId, WarehouseId = warehouseId ?? scope.WarehouseId,
                Like = string.IsNullOrWhiteSpace(search) ? null : $"%{SqlDialect.FoldSearchTerm(search)}%",
                UpdatedSince = updatedSince
            }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(r => new CatalogItem(r.Id, r.Name, r.Unit, r.CategoryId, r.Barcode, r.SalePrice, r.VatRateBp, r.TaxMode, r.Stock, r.UpdatedAt)).ToList();
    }

    /// <summary>
    /// Resolve a single active, non-deleted product by barcode for the device cart path (same
    /// shape as <see cref="CatalogItem"/>). Returns <c>null</c> when not found; deleted/inactive
    /// products are treated as missing.
    /// </summary>
    public async Task<CatalogItem?> ResolveBarcodeAsync(
        AuthenticatedScope scope, string barcode, CancellationToken ct, string? warehouseId = null)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The query starts from the exact barcode within the tenant, and the inner join drops
        // deleted or inactive products. LIMIT 1 keeps `QuerySingleOrDefaultAsync` from throwing
        // when several rows share the barcode. `Barcode` echoes the scanned code rather than the
        // primary one.
        var row = await conn.QuerySingleOrDefaultAsync<CatalogRow>(new CommandDefinition(
            $"SELECT p.id AS Id, p.name AS Name, p.unit AS Unit, p.category_id AS CategoryId, pb.barcode AS Barcode,\r\n" +
            $"       COALESCE(bp.sale_price, p.sale_price) AS SalePrice, p.vat_rate_bp AS VatRateBp, p.tax_mode AS TaxMode,\r\n" +
            $"       COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss\r\n                  WHERE ss.tenant_id = p.tenant_id AND ss.branch_id = @BranchId\r\n                    AND ss.warehouse_id = @WarehouseId AND ss.product_id = p.id), 0) AS Stock,\r\n" +
            $"       {_dialect.TimestampAsText("p.updated_at")} AS UpdatedAt\r\n" +
            "  FROM product_barcodes pb\r\n" +
            "  JOIN products p ON p.id = pb.product_id AND p.tenant_id = pb.tenant_id AND p.deleted_at IS NULL AND p.is_active = 1\r\n" +
            "  LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL\r\n" +
            " WHERE pb.tenant_id = @TenantId AND pb.barcode = @Barcode\r\n LIMIT 1",
            new { scope.TenantId, scope.BranchId, WarehouseId = warehouseId ?? scope.WarehouseId, Barcode = barcode }, cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : new CatalogItem(row.Id, row.Name, row.Unit, row.CategoryId,
            row.Barcode, row.SalePrice, row.VatRateBp, row.TaxMode, row.Stock, row.UpdatedAt);
    }

    // ── Devices ───────────────────────────────────────────────────────────

    public async Task UpsertDeviceAsync(AuthenticatedScope scope, string deviceId, string? label, string? platform,
        string? appVersion, string? userAgent, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE field_sales_devices SET last_seen_at = @Now, device_label = COALESCE(@Label, device_label),\r\n" +
            "       platform = COALESCE(@Platform, platform), app_version = COALESCE(@AppVersion, app_version),\r\n" +
            "       user_agent = COALESCE(@UserAgent, user_agent)\r\n" +
            " WHERE tenant_id = @TenantId AND user_id = @UserId AND device_id = @DeviceId",
            new { Now = now.ToString("O"), Label = label, Platform = platform, AppVersion = appVersion, UserAgent = userAgent,
                  scope.TenantId, scope.UserId, DeviceId = deviceId }, cancellationToken: ct)).ConfigureAwait(false);
        // Zero rows means this tenant, user and device combination is new. The device gets a ULID
        // built from `now`, with first and last seen both set to `now`.
        if (updated == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO field_sales_devices\r\n    (id, tenant_id, user_id, device_id, device_label, platform, app_version, user_agent, first_seen_at, last_seen_at, revoked_at)\r\nVALUES\r\n    (@Id, @TenantId, @UserId, @DeviceId, @Label, @Platform, @AppVersion, @UserAgent, @Now, @Now, NULL)",
                new { Id = Ulid.NewUlid(now), scope.TenantId, scope.UserId, DeviceId = deviceId, Label = label, Platform = platform,
                      AppVersion = appVersion, UserAgent = userAgent, Now = now.ToString("O") }, cancellationToken: ct)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A null `userId` lists the caller's own devices. The newest activity comes first, and
    /// `Revoked` is true whenever `revoked_at` is set.
    /// </summary>
    public async Task<IReadOnlyList<DeviceItem>> ListDevicesAsync(AuthenticatedScope scope, string? userId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<DeviceRow>(new CommandDefinition(
            $"SELECT device_id AS DeviceId, device_label AS Label, platform AS Platform, app_version AS AppVersion,\r\n" +
            $"       {_dialect.TimestampAsText("first_seen_at")} AS FirstSeenAt, {_dialect.TimestampAsText("last_seen_at")} AS LastSeenAt,\r\n" +
            $"       {_dialect.TimestampAsText("revoked_at")} AS RevokedAt\r\n" +
            "  FROM field_sales_devices\r\n WHERE tenant_id = @TenantId AND user_id = @UserId\r\n ORDER BY last_seen_at DESC",
            new { scope.TenantId, UserId = userId ?? scope.UserId }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(r => new DeviceItem(r.DeviceId, r.Label, r.Platform, r.AppVersion, r.FirstSeenAt, r.LastSeenAt, r.RevokedAt != null)).ToList();
    }

    /// <summary>
    /// Unlike the other device methods, the user comes from the `userId` argument, not the scope.
    /// The `revoked_at IS NULL` guard keeps the first revocation time. A repeat call changes
    /// nothing and returns false, as does an unknown device.
    /// </summary>
    public async Task<bool> RevokeDeviceAsync(AuthenticatedScope scope, string userId, string deviceId, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE field_sales_devices SET revoked_at = @Now WHERE tenant_id = @TenantId AND user_id = @UserId AND device_id = @DeviceId AND revoked_at IS NULL",
            new { Now = now.ToString("O"), scope.TenantId, UserId = userId, DeviceId = deviceId }, cancellationToken: ct)).ConfigureAwait(false);
        return n > 0;
    }

    /// <summary>
    /// Counts revoked rows for the calling user's device. A device that was never registered yields
    /// 0, so it reads as not revoked.
    /// </summary>
    public async Task<bool> IsDeviceRevokedAsync(AuthenticatedScope scope, string deviceId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var n = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM field_sales_devices WHERE tenant_id = @TenantId AND user_id = @UserId AND device_id = @DeviceId AND revoked_at IS NOT NULL",
            new { scope.TenantId, scope.UserId, DeviceId = deviceId }, cancellationToken: ct)).ConfigureAwait(false);
        return n > 0;
    }

    /// <summary>
    /// Boolean settings are read as `long` because the query selects them through `BoolAsInt`.
    /// </summary>
    private sealed class SettingsRow
    {
        public long Enabled { get; set; }
        public string? DefaultWarehouseId { get; set; }
        public long AllowOfflineOrders { get; set; }
        public long OfflineCacheDays { get; set; }
        public long AllowDiscount { get; set; }
        public long MaxDiscountPercent { get; set; }
        public string? CustomerVisibility { get; set; }
        public string? CreditLimitPolicy { get; set; }
        public string? StockPolicy { get; set; }
        public string? PriceConflictPolicy { get; set; }
        public long RequireStoreApproval { get; set; }
    }

    /// <summary>
    /// Maps the `CustomerListItem` query columns one for one.
    /// </summary>
    private sealed class CustomerRow
    {
        public string Id { get; set; } = "";
        public string Kod { get; set; } = "";
        public string Unvan { get; set; } = "";
        public string? Telefon { get; set; }
        public string? Adres { get; set; }
        public long? CreditLimit { get; set; }
        public string UpdatedAt { get; set; } = "";
    }

    /// <summary>
    /// Holds only the customer columns. Balance, orders, collections and price list are added from
    /// separate queries.
    /// </summary>
    private sealed class CustomerDetailRow
    {
        public string Id { get; set; } = "";
        public string Kod { get; set; } = "";
        public string Unvan { get; set; } = "";
        public string? VergiNo { get; set; }
        public string? Telefon { get; set; }
        public string? Adres { get; set; }
        public long? CreditLimit { get; set; }
    }

    /// <summary>
    /// Receives the single aggregate row. `LastAt` is null when the customer has no counted orders.
    /// </summary>
    private sealed class RecentOrdersRow { public long Cnt { get; set; } public long Total { get; set; } public string? LastAt { get; set; } }

    /// <summary>
    /// Used by both catalog queries. `Barcode` is null when the product has no barcode rows.
    /// </summary>
    private sealed class CatalogRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Unit { get; set; }
        public string? CategoryId { get; set; }
        public string? Barcode { get; set; }
        public long SalePrice { get; set; }
        public long VatRateBp { get; set; }
        public string? TaxMode { get; set; }
        public long Stock { get; set; }
        public string UpdatedAt { get; set; } = "";
    }

    /// <summary>
    /// `RevokedAt` is kept only to derive the `Revoked` flag in `ListDevicesAsync`.
    /// </summary>
    private sealed class DeviceRow
    {
        public string DeviceId { get; set; } = "";
        public string? Label { get; set; }
        public string? Platform { get; set; }
        public string? AppVersion { get; set; }
        public string FirstSeenAt { get; set; } = "";
        public string LastSeenAt { get; set; } = "";
        public string? RevokedAt { get; set; }
    }
}
