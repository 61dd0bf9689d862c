/*
 * Holds the constants and database access for price campaigns. Queries run through Dapper, are
 * scoped by tenant id, and use the caller's transaction when one is given. Current prices come
 * from a branch price, or the product price when no branch price exists. ComputeCampaignPrice
 * derives a campaign price from a kind and value, and the overlap queries look for other SCHEDULED
 * or ACTIVE campaigns whose time window intersects a given one. The active-campaign reads return
 * only applied, unreverted, conflict-free items, latest start first. Long id lists are split into
 * ReadChunk-sized IN queries, and campaign actions can be recorded through InsertAuditAsync, which
 * needs an open transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Catalog.Campaigns;

public static class PriceCampaignStore
{
    public const string KindPercent = "PERCENT";
    public const string KindAmountOff = "AMOUNT_OFF";
    public const string KindFixedPrice = "FIXED_PRICE";
    /// <summary>
    /// Membership uses ordinal comparison, so only the exact upper-case constants are accepted;
    /// "percent" or "Percent" is not in the set.
    /// </summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>([ KindPercent, KindAmountOff, KindFixedPrice ], StringComparer.Ordinal);

    /// <summary>
    /// The SQL in this class writes 'SCHEDULED' and 'ACTIVE' as literals rather than using these
    /// constants, so a changed constant value would not reach the queries.
    /// </summary>
    public const string StatusDraft = "DRAFT";
    public const string StatusScheduled = "SCHEDULED";
    public const string StatusActive = "ACTIVE";
    public const string StatusEnded = "ENDED";
    public const string StatusCancelled = "CANCELLED";

    public const string TerminalSentinel = "CAMPAIGN";

    public const string DisabledCode = "CAMPAIGN_PRICING_DISABLED";

    /// <summary>Kampanya başına kapsam üst sınırı.</summary>
    internal const int MaxProductsPerCampaign = 2000;

    /// <summary>IN listeleri sorgulanmadan önce bu boyutta parçalanır.</summary>
    internal const int ReadChunk = 400;

    internal const int MaxNameLength = 120;
    internal const long MaxMoneyMinor = 100_000_000_000_000L;

    /// <summary>
    /// Returns true only when the stored flag is exactly 1; a missing settings row (null) or any
    /// other value gives false.
    /// </summary>
    public static async Task<bool> IsEnabledAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
        => (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
               "SELECT campaign_pricing_enabled FROM price_campaign_settings WHERE tenant_id=@TenantId", new { TenantId = tenantId }, tx, cancellationToken: ct)))
               is 1;

    /// <summary>SCHEDULED/ACTIVE kampanyalar ile uygulanmış, geri alınmamış ve çakışmasız kalemi olan kampanyaların sayısı.</summary>
    public static async Task<int> CountBlockingAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
        => (int)await conn.ExecuteScalarAsync<long>(new CommandDefinition(
               """
               SELECT COUNT(*) FROM price_campaigns c
                WHERE c.tenant_id=@TenantId
                  AND (c.status IN ('SCHEDULED','ACTIVE')
                       OR EXISTS (SELECT 1 FROM price_campaign_items i
                                   WHERE i.campaign_id=c.id AND i.applied_at IS NOT NULL
                                     AND i.reverted_at IS NULL AND i.conflict_at IS NULL))
               """,
               new { TenantId = tenantId }, tx, cancellationToken: ct));

    /// <summary>
    /// For PERCENT, value is in basis points (10000 = 100%); for AMOUNT_OFF, it is subtracted in
    /// minor units; for any other kind, value itself is the price.
    /// </summary>
    public static long ComputeCampaignPrice(string kind, long value, long? fixedPrice, long currentPrice)
    {
        // A supplied fixedPrice wins over every kind, so callers can pass a stored price and skip
        // the calculation.
        if (fixedPrice is { } fixedValue) return fixedValue;
        // PERCENT example: currentPrice 1999, value 1500 gives 1999 × 8500 / 10000 = 1699.15,
        // rounded to 1699; an exact half such as 12.5 rounds away from zero to 13. Unknown kind
        // strings fall to the last arm, like FIXED_PRICE.
        return kind switch
        {
            KindPercent   => decimal.ToInt64(decimal.Round((decimal)currentPrice * (10000m - value) / 10000m, 0, MidpointRounding.AwayFromZero)),
            KindAmountOff => currentPrice - value,
            _             => value,
        };
    }

    /// <summary>Güncel fiyata göre indirim oranı (baz puan).</summary>
    public static long DiscountBp(long currentPrice, long campaignPrice)
        => currentPrice > 0 ? decimal.ToInt64(decimal.Round((currentPrice - campaignPrice) * 10000m / currentPrice, 0, MidpointRounding.AwayFromZero)) : 0;

    /// <summary>
    /// The value is in minor units divided by 100 and formatted with Turkish grouping, so 123456
    /// becomes "1.234,56 ₺".
    /// </summary>
    public static string FormatMoney(long minor) => $"{(minor / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} ₺";

    // ---- etkili fiyat okumaları ----

    internal sealed class EffectivePriceRow
    {
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
        /// <summary>
        /// Holds COALESCE(branch sale_price, product sale_price): a non-deleted branch price for
        /// that branch overrides the product price.
        /// </summary>
        public long Price { get; set; }
    }

    /// <summary><c>branch_ids</c> × <c>product_ids</c> için etkili fiyat (şube fiyatı yoksa ürün fiyatı), tenant kapsamlı.</summary>
    internal static async Task<List<EffectivePriceRow>> LoadEffectivePricesAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, IReadOnlyList<string> branchIds, IReadOnlyList<string> productIds, CancellationToken ct)
    {
        // Capacity assumes one row per product/branch pair; Math.Max keeps it at least the product
        // count when no branch ids are given.
        var rows = new List<EffectivePriceRow>(productIds.Count * Math.Max(1, branchIds.Count));
        // Only productIds are chunked; the whole branchIds list is bound again for every chunk, so
        // its size is not limited by ReadChunk. The CROSS JOIN yields a row for each matching
        // product and branch pair.
        foreach (var idChunk in productIds.Chunk(ReadChunk))
            rows.AddRange(await conn.QueryAsync<EffectivePriceRow>(new CommandDefinition(
               """
               SELECT p.id AS "ProductId", p.name AS "ProductName", b.id AS "BranchId", b.name AS "BranchName",
                      COALESCE(bp.sale_price, p.sale_price) AS "Price"
                 FROM products p
                CROSS JOIN branches b
                 LEFT JOIN branch_prices bp
                   ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id AND bp.branch_id=b.id AND bp.deleted_at IS NULL
                WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.id IN @ProductIds
                  AND b.tenant_id=@TenantId AND b.id IN @BranchIds
               """, new { TenantId = tenantId, ProductIds = idChunk, BranchIds = branchIds }, tx, cancellationToken: ct)));
        // There is no ORDER BY, so callers must not rely on row order.
        return rows;
    }

    /// <summary>Tek ürün ve şube için etkili fiyat; ürün yoksa veya silinmişse null.</summary>
    internal static Task<long?> LoadEffectivePriceAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, string productId, CancellationToken ct)
        => conn.ExecuteScalarAsync<long?>(new CommandDefinition(
               """
               SELECT COALESCE(bp.sale_price, p.sale_price)
                 FROM products p
                 LEFT JOIN branch_prices bp
                   ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
                WHERE p.id=@ProductId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL
               """, new { TenantId = tenantId, BranchId = branchId, ProductId = productId }, tx, cancellationToken: ct));

    /// <summary>Ürüne tam o şubede silinmemiş bir şube fiyatı atanmış mı?</summary>
    internal static async Task<bool> HasBranchPriceAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, string productId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<long>(new CommandDefinition(
               """
               SELECT COUNT(*) FROM branch_prices
                WHERE tenant_id=@TenantId AND branch_id=@BranchId AND product_id=@ProductId AND deleted_at IS NULL
               """, new { TenantId = tenantId, BranchId = branchId, ProductId = productId }, tx, cancellationToken: ct)) > 0;

    internal sealed class VariantPriceRow
    {
        public string VariantId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string? Color { get; set; }
        public string? Size { get; set; }
        public long SalePrice { get; set; }
        /// <summary>
        /// Computed from Color and Size on each read; it is not a selected column.
        /// </summary>
        public string Name => VariantLineNaming.FormatVariantName(Color, Size);
    }

    /// <summary>Verilen ürünlerin kendi satış fiyatı olan aktif, silinmemiş varyantları.</summary>
    internal static async Task<List<VariantPriceRow>> LoadOwnPricedVariantsAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, IReadOnlyList<string> productIds, CancellationToken ct)
    {
        // Only active, non-deleted variants with their own sale_price and a non-deleted parent
        // product are returned.
        List<VariantPriceRow> rows = [];
        // ORDER BY sorts rows within each chunk only; the combined list follows input chunk order,
        // so it is fully sorted only when all ids fit in one chunk.
        foreach (var idChunk in productIds.Chunk(ReadChunk))
            rows.AddRange(await conn.QueryAsync<VariantPriceRow>(new CommandDefinition(
               """
               SELECT v.id AS "VariantId", v.product_id AS "ProductId", v.color AS "Color", v.size AS "Size", v.sale_price AS "SalePrice"
                 FROM product_variants v
                 JOIN products p ON p.id=v.product_id AND p.tenant_id=v.tenant_id AND p.deleted_at IS NULL
                WHERE v.tenant_id=@TenantId AND v.product_id IN @ProductIds
                  AND v.deleted_at IS NULL AND v.is_active=1 AND v.sale_price IS NOT NULL
                ORDER BY v.product_id, v.color, v.size, v.id
               """, new { TenantId = tenantId, ProductIds = idChunk }, tx, cancellationToken: ct)));
        return rows;
    }

    /// <summary>
    /// IsActive is read as long because the query casts is_active to BIGINT, giving one CLR type
    /// for both database dialects.
    /// </summary>
    private sealed class VariantStateRow
    {
        public long? SalePrice { get; set; }
        public long IsActive { get; set; }
    }

    /// <summary>
    /// Unlike LoadOwnPricedVariantsAsync, this returns inactive variants too (Exists true, IsActive
    /// false), and SalePrice may be null for a variant without its own price.
    /// </summary>
    internal static async Task<(bool Exists, bool IsActive, long? SalePrice)> LoadVariantPriceAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string productId, string variantId, CancellationToken ct)
    {
        // QuerySingleOrDefault throws if more than one row matches; the filter on the variant id,
        // product and tenant is expected to match at most one.
        var row = await conn.QuerySingleOrDefaultAsync<VariantStateRow?>(new CommandDefinition(
            """
            SELECT v.sale_price AS "SalePrice", CAST(v.is_active AS BIGINT) AS "IsActive"
              FROM product_variants v
              JOIN products p ON p.id=v.product_id AND p.tenant_id=v.tenant_id AND p.deleted_at IS NULL
             WHERE v.id=@VariantId AND v.product_id=@ProductId AND v.tenant_id=@TenantId AND v.deleted_at IS NULL
            """, new { TenantId = tenantId, ProductId = productId, VariantId = variantId }, tx, cancellationToken: ct));
        // A missing, deleted, foreign-tenant or orphaned variant all collapse to (false, false,
        // null).
        return row is null ? (false, false, null) : (true, row.IsActive != 0, row.SalePrice);
    }

    /// <summary>Zaman penceresi kesişen başka bir SCHEDULED/ACTIVE kampanyada yer alan varyant.</summary>
    internal sealed class VariantOverlapRow
    {
        public string VariantId { get; set; } = string.Empty;
        public string CampaignName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Windows overlap only when each starts before the other ends. An existing 10:00–12:00
    /// campaign and a new 12:00–14:00 one do not clash, because ends_at &gt; StartsAt fails at
    /// 12:00 &gt; 12:00.
    /// </summary>
    internal static async Task<List<VariantOverlapRow>> FindVariantOverlapsAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, IReadOnlyList<string> variantIds, DateTimeOffset startsAt, DateTimeOffset endsAt, string? excludeCampaignId, CancellationToken ct)
    {
        // A variant that sits in several clashing campaigns appears once per item, since there is
        // no DISTINCT.
        List<VariantOverlapRow> rows = [];
        // A null excludeCampaignId is bound as an empty string because c.id <> NULL would evaluate
        // to NULL and drop every row.
        foreach (var idChunk in variantIds.Chunk(ReadChunk))
            rows.AddRange(await conn.QueryAsync<VariantOverlapRow>(new CommandDefinition(
               """
               SELECT i.variant_id AS "VariantId", c.name AS "CampaignName"
                 FROM price_campaign_items i
                 JOIN price_campaigns c ON c.id=i.campaign_id
                WHERE c.tenant_id=@TenantId
                  AND c.status IN ('SCHEDULED','ACTIVE')
                  AND c.id <> @ExcludeId
                  AND c.starts_at < @EndsAt AND c.ends_at > @StartsAt
                  AND i.tenant_id=@TenantId AND i.variant_id IN @VariantIds
               """, new { TenantId = tenantId, VariantIds = idChunk, StartsAt = startsAt.ToUniversalTime(), EndsAt = endsAt.ToUniversalTime(), ExcludeId = excludeCampaignId ?? string.Empty }, tx, cancellationToken: ct)));
        return rows;
    }

    internal sealed class OverlapRow
    {
        public string ProductId { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string CampaignId { get; set; } = string.Empty;
        public string CampaignName { get; set; } = string.Empty;
    }

    /// <summary>Verilen ürün/şube kapsamında zaman penceresi kesişen başka SCHEDULED/ACTIVE kampanya kalemleri (hariç tutulan kampanya dışında).</summary>
    internal static async Task<List<OverlapRow>> FindOverlapsAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId,
        IReadOnlyList<string> branchIds, IReadOnlyList<string> productIds, DateTimeOffset startsAt, DateTimeOffset endsAt, string? excludeCampaignId, CancellationToken ct)
    {
        // Only product-level items (variant_id IS NULL) are matched here; variant items are
        // checked by FindVariantOverlapsAsync. The tenant filter applies to the campaign row.
        List<OverlapRow> rows = [];
        // Product ids are chunked; branch ids are bound in full for each chunk. The window test is
        // the same half-open one as in FindVariantOverlapsAsync.
        foreach (var idChunk in productIds.Chunk(ReadChunk))
            rows.AddRange(await conn.QueryAsync<OverlapRow>(new CommandDefinition(
               """
               SELECT i.product_id AS "ProductId", i.branch_id AS "BranchId", c.id AS "CampaignId", c.name AS "CampaignName"
                 FROM price_campaign_items i
                 JOIN price_campaigns c ON c.id=i.campaign_id
                WHERE c.tenant_id=@TenantId
                  AND c.status IN ('SCHEDULED','ACTIVE')
                  AND c.id <> @ExcludeId
                  AND c.starts_at < @EndsAt AND c.ends_at > @StartsAt
                  AND i.product_id IN @ProductIds AND i.branch_id IN @BranchIds AND i.variant_id IS NULL
               """, new { TenantId = tenantId, ProductIds = idChunk, BranchIds = branchIds, StartsAt = startsAt.ToUniversalTime(), EndsAt = endsAt.ToUniversalTime(), ExcludeId = excludeCampaignId ?? string.Empty }, tx, cancellationToken: ct)));
        return rows;
    }

    /// <summary>
    /// Excludes inactive branches, whereas BranchBelongsToTenantAsync accepts passive ones; ordered
    /// by id for a stable result.
    /// </summary>
    internal static async Task<List<string>> LoadActiveBranchIdsAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
        => [.. await conn.QueryAsync<string>(new CommandDefinition(
               "SELECT id FROM branches WHERE tenant_id=@TenantId AND deleted_at IS NULL AND is_active=1 ORDER BY id",
               new { TenantId = tenantId }, tx, cancellationToken: ct))];

    /// <summary>Tenant'a ait, silinmemiş, aktif veya pasif herhangi bir şube.</summary>
    internal static async Task<bool> BranchBelongsToTenantAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<long>(new CommandDefinition(
               "SELECT COUNT(*) FROM branches WHERE id=@BranchId AND tenant_id=@TenantId AND deleted_at IS NULL", new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct)) > 0;

    // ---- aktif kampanya okumaları ----

    /// <summary>Ürünün o şubede uygulanmış, geri alınmamış ve çakışmasız ACTIVE kampanya kalemi; en son başlayan kazanır.</summary>
    public static async Task<ActivePriceCampaignInfo?> GetActiveForProductAsync(IDbConnection conn, string tenantId, string branchId, string productId, CancellationToken ct, IDbTransaction? tx = null, SqlDialect? dialect = null)
    {
        // When no dialect is passed, it is guessed from the connection type by DialectOf.
        dialect ??= DialectOf(conn); // verilmezse bağlantı türünden türetilir.
        // The filter is inserted into the SQL as text, so it must hold only fixed SQL with
        // parameters, never values.
        var rows = await QueryActiveAsync(conn, tx, dialect,
            "i.branch_id=@BranchId AND i.product_id=@ProductId AND i.variant_id IS NULL",
            new { TenantId = tenantId, BranchId = branchId, ProductId = productId }, ct);
        // Rows arrive ordered by starts_at descending, then id, so the first is the
        // latest-starting campaign; ties go to the smaller id.
        return rows.FirstOrDefault()?.ToInfo();
    }

    /// <summary>Birden çok ürün için aktif kampanyalar; ürün başına ilk (en son başlayan) kayıt alınır.</summary>
    public static async Task<IReadOnlyDictionary<string, ActivePriceCampaignInfo>> GetActiveForProductsAsync(IDbConnection conn, string tenantId, string branchId, IReadOnlyCollection<string> productIds, CancellationToken ct, IDbTransaction? tx = null, SqlDialect? dialect = null)
    {
        // Each of the three active reads resolves the dialect the same way before querying.
        dialect ??= DialectOf(conn);
        var result = new Dictionary<string, ActivePriceCampaignInfo>(StringComparer.Ordinal);
        // Returning early avoids sending a query with an empty IN list.
        if (productIds.Count == 0) return result;
        // Distinct makes each product id fall into exactly one chunk, so no product's rows are
        // split across queries.
        foreach (var idChunk in productIds.Distinct(StringComparer.Ordinal).Chunk(ReadChunk))
        {
            var rows = await QueryActiveAsync(conn, tx, dialect,
                "i.branch_id=@BranchId AND i.product_id IN @ProductIds AND i.variant_id IS NULL",
                new { TenantId = tenantId, BranchId = branchId, ProductIds = idChunk }, ct);
            // TryAdd keeps the first row per product, which by the query's ordering is its
            // latest-starting active campaign.
            foreach (var row in rows)
                result.TryAdd(row.ProductId, row.ToInfo());
        }
        return result;
    }

    /// <summary>
    /// There is no branch filter, so a variant item in any branch can match; when several match,
    /// the latest-starting one is returned.
    /// </summary>
    public static async Task<ActivePriceCampaignInfo?> GetActiveForVariantAsync(IDbConnection conn, string tenantId, string variantId, CancellationToken ct, IDbTransaction? tx = null, SqlDialect? dialect = null)
    {
        dialect ??= DialectOf(conn);
        var rows = await QueryActiveAsync(conn, tx, dialect,
            "i.variant_id=@VariantId",
            new { TenantId = tenantId, VariantId = variantId }, ct);
        return rows.FirstOrDefault()?.ToInfo();
    }

    /// <summary>Kampanya zaman damgaları <c>dialect.TimestampAsText</c> ile metin olarak okunur.</summary>
    private static async Task<List<ActiveRow>> QueryActiveAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string itemFilter, object args, CancellationToken ct)
        => [.. await conn.QueryAsync<ActiveRow>(new CommandDefinition(
               $"""
               SELECT c.id AS "CampaignId", c.name AS "Name", i.product_id AS "ProductId", i.branch_id AS "BranchId",
                      {dialect.TimestampAsText("c.starts_at")} AS "StartsAt", {dialect.TimestampAsText("c.ends_at")} AS "EndsAt",
                      i.pre_campaign_price AS "PreCampaignPrice", i.applied_price AS "AppliedPrice"
                 FROM price_campaign_items i
                 JOIN price_campaigns c ON c.id=i.campaign_id
                WHERE i.tenant_id=@TenantId AND {itemFilter}
                  AND c.status='ACTIVE'
                  AND i.applied_at IS NOT NULL AND i.reverted_at IS NULL AND i.conflict_at IS NULL
                ORDER BY c.starts_at DESC, c.id
               """, args, tx, cancellationToken: ct))];

    /// <summary>
    /// The wrapper type or an Npgsql connection type name selects Postgres; any other connection is
    /// treated as SQLite.
    /// </summary>
    private static SqlDialect DialectOf(IDbConnection conn)
        => conn is PostgresListExpansionConnection || conn.GetType().Name.StartsWith("Npgsql", StringComparison.Ordinal)
            ? SqlDialect.Postgres : SqlDialect.Sqlite;

    // ---- audit_logs satırı ----

    /// <summary>Kampanya işlemi için audit_logs satırı yazar; eski/yeni değerler JSON olarak saklanır.</summary>
    internal static Task InsertAuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string action, string entityId,
        object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        // Postgres stores old and new values as jsonb through an explicit cast, while SQLite
        // receives the JSON text as is.
        var isPostgres = dialect == SqlDialect.Postgres;
        // The id is a ULID built from now, and the entity type is always 'PriceCampaign'. A null
        // old or new value is written as SQL NULL rather than the JSON text "null".
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
             INSERT INTO audit_logs
              (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)
             VALUES
              (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'PriceCampaign', @EntityId,
               {(isPostgres ? "CAST(@OldValue AS jsonb)" : "@OldValue")}, {(isPostgres ? "CAST(@NewValue AS jsonb)" : "@NewValue")}, @Now)
             """,
            new
            {
                Id = Ulid.NewUlid(now), TenantId = scope.TenantId, BranchId = scope.BranchId, TerminalId = scope.TerminalId, UserId = scope.UserId,
                Action = action, EntityId = entityId,
                OldValue = oldValue is null ? null : JsonSerializer.Serialize(oldValue), NewValue = newValue is null ? null : JsonSerializer.Serialize(newValue), Now = now,
            }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Blank or unparsable text gives null. Text without an offset is read as UTC, and text with an
    /// offset such as +03:00 is shifted to UTC.
    /// </summary>
    internal static DateTimeOffset? ParseTime(string? raw)
        => string.IsNullOrWhiteSpace(raw) || !DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed) ? null : parsed;

    /// <summary>
    /// StartsAt and EndsAt are strings because QueryActiveAsync selects them through
    /// dialect.TimestampAsText.
    /// </summary>
    private sealed class ActiveRow
    {
        public string CampaignId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string StartsAt { get; set; } = string.Empty;
        public string EndsAt { get; set; } = string.Empty;
        public long? PreCampaignPrice { get; set; }
        public long? AppliedPrice { get; set; }

        /// <summary>
        /// Timestamps that fail to parse become DateTimeOffset.MinValue instead of throwing, so one
        /// bad value does not break the whole read.
        /// </summary>
        public ActivePriceCampaignInfo ToInfo()
            => new(
                CampaignId, Name, ProductId, BranchId, ParseTime(StartsAt) ?? DateTimeOffset.MinValue, ParseTime(EndsAt) ?? DateTimeOffset.MinValue, PreCampaignPrice, AppliedPrice);
    }
}
