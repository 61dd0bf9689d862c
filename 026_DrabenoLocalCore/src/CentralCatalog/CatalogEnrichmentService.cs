/*
 * Pulls product data from the central catalog and applies it to local products matched by barcode.
 * Each matched product is linked to its central id, an empty image, category or package size is
 * filled, and a pending suggestion is recorded where name, VAT or unit differ. RunOnceAsync
 * follows the central change feed page by page from a per-tenant version cursor, then scans
 * products not yet linked. EnrichUnlinkedAsync runs that barcode lookup alone for all unlinked
 * products, and EnrichProductAsync runs it for one product. Every path wraps central rows as
 * CentralCatalogChange values and hands them to ApplyChangesAsync, which uses one transaction per
 * matched product and adds to a shared Counters object that becomes the RunOutcome.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>Merkezi katalogda duzenlenen urunlerin kayit defterine yansitilmasi.</summary>
public sealed class CatalogEnrichmentService
{
    /// <summary>Merkezin izin verdigi azami sayfa boyutu (central-core <c>CentralCatalogService.MaxPageSize</c>).</summary>
    public const int PageSize = 1000;
    /// <summary>
    /// Sync-state key holding the last NextSince value returned by the change feed, stored per
    /// tenant as an invariant-culture integer string; a missing or unparsable value restarts the
    /// feed from 0.
    /// </summary>
    public const string CursorKey = "enrichment_last_version";
    /// <summary>
    /// Sync-state key holding the newest created_at text among the candidates of the last unlinked
    /// scan; the next scan only reads products created at or after it.
    /// </summary>
    public const string UnlinkedWatermarkKey = "enrichment_unlinked_since";

    /// <summary>Bagsiz urun taramasinda merkeze tek istekte gonderilen azami barkod sayisi.</summary>
    public const int UnlinkedBatch = 500;

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly ICentralCatalogClient _client;
    private readonly TimeProvider _clock;
    private readonly ILogger<CatalogEnrichmentService> _logger;
    /// <summary>
    /// Optional; when null, downloaded images are stored only through SharedImageStore and no file
    /// is written to the product image cache directory.
    /// </summary>
    private readonly IAppDataPaths? _paths;
    /// <summary>
    /// Optional; only passed on to CentralCatalogSyncState.ResolveTenantIdAsync.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _configuration;

    /// <summary>
    /// Stores dependencies only; no query or request happens until a run method is called.
    /// </summary>
    public CatalogEnrichmentService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        ICentralCatalogClient client,
        TimeProvider clock,
        ILogger<CatalogEnrichmentService> logger,
        IAppDataPaths? paths = null,
        Microsoft.Extensions.Configuration.IConfiguration? configuration = null)
    {
        _factory = factory;
        _dialect = dialect;
        _client = client;
        _clock = clock;
        _logger = logger;
        _paths = paths;
        _configuration = configuration;
    }

    /// <summary>
    /// Runs one full pass: the change feed first, then the unlinked scan on the same connection.
    /// maxPages caps feed pages per call, so with the default 20 and PageSize 1000 at most 20000
    /// changes are read before HasMore tells the caller to run again.
    /// </summary>
    public async Task<RunOutcome> RunOnceAsync(CancellationToken ct, int maxPages = 20)
    {
        // One connection serves the whole run, including every per-product transaction opened in
        // ApplyChangesAsync.
        using var conn = _factory.Create();
        conn.Open();
        var tenantId = await CentralCatalogSyncState.ResolveTenantIdAsync(conn, _configuration, ct);
        // A missing tenant is not treated as an outage, so Unavailable stays false; a disabled
        // client on the next line is reported as Unavailable.
        if (tenantId is null) return new RunOutcome(0, 0, 0, 0, 0, 0, Unavailable: false, HasMore: false);
        if (!await _client.IsEnabledAsync(tenantId, ct)) return new RunOutcome(0, 0, 0, 0, 0, 0, Unavailable: true, HasMore: false);

        var cursor = await CentralCatalogSyncState.GetAsync(conn, tenantId, CursorKey, ct);
        long since = long.TryParse(cursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

        var totals = new Counters();
        var pages = 0;
        var hasMore = false;
        while (pages < maxPages)
        {
            var page = await _client.FetchChangesAsync(since, PageSize, tenantId, ct);
            // A null page means the central side could not be reached; the run stops here with
            // Unavailable and skips the unlinked scan, while the cursor keeps every page already
            // applied.
            if (page is null)
                return new RunOutcome(pages, totals.Changes, totals.Matched, totals.Linked, totals.Filled, totals.Suggested, Unavailable: true, HasMore: false);

            pages++;
            totals.Changes += page.Items.Count;
            if (page.Items.Count > 0)
                await ApplyChangesAsync(conn, tenantId, page.Items, totals, ct);

            since = page.NextSince;
            // The cursor is saved after each page rather than at the end, so a failure or
            // cancellation on a later page does not replay pages already applied. Example: pages
            // ending at NextSince 4200 and 5100 leave 5100 stored after the second.
            await CentralCatalogSyncState.SetAsync(conn, tenantId, CursorKey, since.ToString(CultureInfo.InvariantCulture), _clock.GetUtcNow(), ct);
            hasMore = page.HasMore;
            if (!hasMore) break;
        }

        if (totals.Changes > 0)
        {
            _logger.LogInformation(
                "Merkezi katalog zenginleştirme: sayfa={Pages} değişiklik={Changes} eşleşen={Matched} bağ={Linked} dolduruldu={Filled} öneri={Suggested} imleç={Cursor}.",
                pages, totals.Changes, totals.Matched, totals.Linked, totals.Filled, totals.Suggested, since);
        }

        // Bagsiz urunler.
        var unlinkedTally = await EnrichUnlinkedCoreAsync(conn, tenantId, ct, ignoreWatermark: false, maxProducts: 5000);

        // Sums both phases. Unavailable can only come from the unlinked scan here because a feed
        // outage already returned above, and HasMore is true if either phase stopped at its limit.
        return new RunOutcome(
            pages + unlinkedTally.Pages,
            totals.Changes + unlinkedTally.Changes,
            totals.Matched + unlinkedTally.Matched,
            totals.Linked + unlinkedTally.Linked,
            totals.Filled + unlinkedTally.Filled,
            totals.Suggested + unlinkedTally.Suggested,
            unlinkedTally.Unavailable,
            hasMore || unlinkedTally.HasMore);
    }

    /// <summary>
    /// Merkezi katalogdan henuz baglanmamis (<c>central_product_id IS NULL</c>) urunleri, barkodlariyla
    /// merkezde arayip eslestirir. Gelen satirlardan yalnizca aday urunlere ait
    /// olanlar islenir.
    ///
    /// <para><paramref name="ignoreWatermark"/>: filigran yok sayilir, tum bagsiz urunler taranir ve
    /// filigran guncellenmez.</para>
    /// </summary>
    public async Task<RunOutcome> EnrichUnlinkedAsync(
        CancellationToken ct,
        bool ignoreWatermark = false,
        int maxProducts = 5000)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Resolves the tenant itself, unlike EnrichProductAsync, which is handed one; without a
        // tenant nothing is scanned and the outcome is not marked Unavailable.
        var tenantId = await CentralCatalogSyncState.ResolveTenantIdAsync(conn, _configuration, ct);
        if (tenantId is null) return new RunOutcome(0, 0, 0, 0, 0, 0, Unavailable: false, HasMore: false);
        return await EnrichUnlinkedCoreAsync(conn, tenantId, ct, ignoreWatermark, maxProducts);
    }

    /// <summary>
    /// Shared by RunOnceAsync and EnrichUnlinkedAsync. It reads candidate barcode rows after the
    /// watermark, looks their barcodes up centrally in batches, and applies the results restricted
    /// to the candidate products. It then advances the watermark unless ignoreWatermark is set.
    /// </summary>
    private async Task<RunOutcome> EnrichUnlinkedCoreAsync(
        IDbConnection conn,
        string tenantId,
        CancellationToken ct,
        bool ignoreWatermark,
        int maxProducts)
    {
        if (!await _client.IsEnabledAsync(tenantId, ct))
            return new RunOutcome(0, 0, 0, 0, 0, 0, Unavailable: true, HasMore: false);

        var watermarkRaw = ignoreWatermark
            ? null
            : await CentralCatalogSyncState.GetAsync(conn, tenantId, UnlinkedWatermarkKey, ct);
        // An unparsable stored value is treated like no watermark, so the scan falls back to all
        // unlinked products; parsing assumes UTC when the text carries no offset.
        DateTimeOffset? watermark = watermarkRaw is not null
            && DateTimeOffset.TryParse(watermarkRaw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedWatermark)
                ? parsedWatermark
                : null;

        // Each row is one product-barcode pair, so maxProducts limits rows rather than distinct
        // products: a product with three barcodes uses three of the limit.
        var candidates = (await conn.QueryAsync<UnlinkedRow>(new CommandDefinition(UnlinkedSql(_dialect), new
        {
            TenantId = tenantId,
            Watermark = watermark,
            Limit = maxProducts,
        }, cancellationToken: ct))).ToList();
        // With no candidates the method returns before any lookup and leaves the watermark
        // untouched.
        if (candidates.Count == 0) return new RunOutcome(0, 0, 0, 0, 0, 0, Unavailable: false, HasMore: false);

        var totals = new Counters();
        // Central rows for a barcode may also match local products that are not candidates, such
        // as ones already linked; this set keeps ApplyChangesAsync to the scanned products.
        var productIds = candidates
            .Select(c => c.ProductId)
            .ToHashSet(StringComparer.Ordinal);
        var pages = 0;
        // Barcodes are de-duplicated and sent 500 per request: 1200 distinct barcodes become three
        // lookups of 500, 500 and 200, each counted as a page.
        foreach (var barcodeBatch in candidates.Select(c => c.Barcode).Distinct(StringComparer.Ordinal).Chunk(UnlinkedBatch))
        {
            ct.ThrowIfCancellationRequested();
            var found = await _client.LookupBatchAsync(barcodeBatch, tenantId, ct);
            // On an outage the method returns before the watermark is written, so the next run
            // scans the same candidates again.
            if (found is null)
                return new RunOutcome(pages, totals.Changes, totals.Matched, totals.Linked, totals.Filled, totals.Suggested, Unavailable: true, HasMore: false);
            pages++;
            totals.Changes += found.Count;
            if (found.Count == 0) continue;

            // Lookup results carry no feed metadata, so each is wrapped as an ACTIVE change with
            // version 0; that 0 is stored as catalog_version on any suggestion it creates.
            var changes = found.Select(p => new CentralCatalogChange(p, null, "ACTIVE", 0, 0)).ToList();
            await ApplyChangesAsync(conn, tenantId, changes, totals, ct, onlyProductIds: productIds);
        }

        if (!ignoreWatermark)
        {
            // Because the SQL filter uses >=, products at exactly this timestamp are read again
            // next time; those still unlinked stay candidates, while linked ones drop out of the
            // query.
            var newWatermark = candidates.Max(c => c.CreatedAt);
            if (newWatermark is not null)
                await CentralCatalogSyncState.SetAsync(conn, tenantId, UnlinkedWatermarkKey, newWatermark, _clock.GetUtcNow(), ct);
        }

        // Logs only when some local product matched, so scans that find nothing stay silent.
        if (totals.Matched > 0)
        {
            _logger.LogInformation(
                "Merkezi katalog bağsız ürün taraması: aday={Candidates} bulunan={Found} bağ={Linked} dolduruldu={Filled} öneri={Suggested}.",
                candidates.Count, totals.Changes, totals.Linked, totals.Filled, totals.Suggested);
        }

        // HasMore is inferred from a full batch: reaching the row limit means more candidates may
        // remain beyond the advanced watermark.
        return new RunOutcome(
            pages,
            totals.Changes,
            totals.Matched,
            totals.Linked,
            totals.Filled,
            totals.Suggested,
            Unavailable: false,
            HasMore: candidates.Count >= maxProducts);
    }

    /// <summary>Filigranin ardindan (<see cref="UnlinkedWatermarkKey"/>) <c>central_product_id</c>'si olmayan,
    /// barkod satiri bulunan aday urunler.</summary>
    private static string UnlinkedSql(SqlDialect dialect) => $@"SELECT p.id AS ProductId, b.barcode AS Barcode, {dialect.TimestampAsText("p.created_at")} AS CreatedAt
  FROM products p
  JOIN product_barcodes b ON b.product_id = p.id AND b.deleted_at IS NULL AND (b.variant_id IS NULL OR b.variant_id = '')
 WHERE p.tenant_id = @TenantId AND p.deleted_at IS NULL AND p.is_active = 1 AND p.central_product_id IS NULL
   AND (@Watermark IS NULL OR p.created_at >= @Watermark)
 ORDER BY p.created_at, p.id
 LIMIT @Limit";

    /// <summary>Bir urunun barkodlarini merkezde arayip tek hedefi zenginlestirir.</summary>
    public async Task<RunOutcome> EnrichProductAsync(string tenantId, string productId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // tenantId comes from the caller and is not resolved here; the client is still checked for
        // that tenant before any query.
        if (!await _client.IsEnabledAsync(tenantId, ct))
            return new RunOutcome(0, 0, 0, 0, 0, 0, Unavailable: true, HasMore: false);

        // Only barcodes of the base product are used because rows tied to a variant are excluded.
        // A product with none returns an empty outcome without calling the central side.
        var barcodes = (await conn.QueryAsync<string>(new CommandDefinition(
            @"SELECT barcode FROM product_barcodes
 WHERE tenant_id = @TenantId AND product_id = @ProductId AND deleted_at IS NULL
   AND (variant_id IS NULL OR variant_id = '')",
            new { TenantId = tenantId, ProductId = productId }, cancellationToken: ct))).ToList();
        if (barcodes.Count == 0) return new RunOutcome(0, 0, 0, 0, 0, 0, Unavailable: false, HasMore: false);

        var found = await _client.LookupBatchAsync(barcodes, tenantId, ct);
        if (found is null) return new RunOutcome(0, 0, 0, 0, 0, 0, Unavailable: true, HasMore: false);
        var changes = found.Select(p => new CentralCatalogChange(p, null, "ACTIVE", 0, 0)).ToList();
        var totals = new Counters();
        // Restricting to this one product id keeps a central row whose barcode also sits on
        // another local product from changing that other product.
        if (changes.Count > 0) await ApplyChangesAsync(conn, tenantId, changes, totals, ct, onlyProductIds: new HashSet<string>([productId], StringComparer.Ordinal));
        // Pages is 1 for the single lookup, and Changes counts central rows returned even when
        // none matched a local barcode.
        return new RunOutcome(1, changes.Count, totals.Matched, totals.Linked, totals.Filled, totals.Suggested, Unavailable: false, HasMore: false);
    }

    /// <summary>Degisiklikleri eslestirip urun basina bir islem icinde uygular. <paramref name="onlyProductIds"/>
    /// verildiginde yalnizca bu urunlere ait satirlar islenir.</summary>
    private async Task ApplyChangesAsync(IDbConnection conn, string tenantId, IReadOnlyList<CentralCatalogChange> changes, Counters totals, CancellationToken ct, ISet<string>? onlyProductIds = null)
    {
        // When the same barcode appears more than once, the change that comes last in list order
        // wins.
        var byBarcode = changes.GroupBy(c => c.Product.Barcode, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

        var matches = new List<LocalMatchRow>();
        // Barcodes go to the database 200 at a time, and Dapper expands each chunk into the IN
        // list of LocalMatchSql.
        foreach (var chunk in byBarcode.Keys.Chunk(200))
            matches.AddRange(await conn.QueryAsync<LocalMatchRow>(new CommandDefinition(LocalMatchSql(_dialect), new
            {
                TenantId = tenantId,
                Barcodes = chunk,
            }, cancellationToken: ct)));

        // Filtering happens after the query, so the onlyProductIds set never enters the SQL.
        if (onlyProductIds is not null)
            matches = matches.Where(m => onlyProductIds.Contains(m.ProductId)).ToList();
        if (matches.Count == 0) return;

        var now = _clock.GetUtcNow();
        // Events are attributed to the tenant's oldest non-deleted branch. With no branch,
        // products are still updated, but EmitProductUpdatedAsync writes no event.
        var eventBranchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM branches WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY created_at LIMIT 1",
            new { TenantId = tenantId }, cancellationToken: ct));
        // One transaction per product: a failure rolls back only that product and rethrows,
        // leaving products processed before it committed.
        foreach (var productGroup in matches.GroupBy(m => m.ProductId, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            // Matched counts local products, not barcodes, so a product matched through two
            // barcodes counts once.
            totals.Matched++;
            var productMutated = false;
            // The primary barcode row drives the change; OrderByDescending is stable, so among
            // non-primary rows the first in query order is chosen. Its barcode is always a key of
            // byBarcode because the matches were queried by those keys.
            var primary = productGroup.OrderByDescending(m => m.IsPrimary).First();
            var change = byBarcode[primary.Barcode];
            var product = change.Product;

            using var tx = conn.BeginTransaction();
            try
            {
                // The central id is written whenever the stored one differs, including a product
                // already linked to another central id.
                if (!string.Equals(primary.CentralProductId, product.CentralProductId, StringComparison.Ordinal))
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE products SET central_product_id = @Central, updated_at = @Now WHERE id = @Id AND tenant_id = @TenantId",
                        new { Central = product.CentralProductId, Now = now, Id = primary.ProductId, TenantId = tenantId }, transaction: tx, cancellationToken: ct));
                    totals.Linked++;
                    productMutated = true;
                }

                // For any status other than ACTIVE, pending suggestions are dropped and no fields
                // are filled, but a link written above is kept and announced.
                if (!string.Equals(change.Status, "ACTIVE", StringComparison.Ordinal))
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "DELETE FROM catalog_suggestions WHERE tenant_id = @TenantId AND product_id = @ProductId AND status = 'PENDING'",
                        new { TenantId = tenantId, ProductId = primary.ProductId }, transaction: tx, cancellationToken: ct));
                    if (productMutated)
                        await EmitProductUpdatedAsync(conn, tx, tenantId, eventBranchId, primary.ProductId, now, ct);
                    tx.Commit();
                    continue;
                }

                // An image is only filled when none is stored locally and a URL is given;
                // TryFillImageAsync can still return false, and then nothing is counted.
                if (string.IsNullOrEmpty(primary.ImagePath) && !string.IsNullOrWhiteSpace(product.ImageUrl)
                    && await TryFillImageAsync(conn, tx, tenantId, primary.ProductId, product.ImageUrl, now, ct))
                {
                    totals.Filled++;
                    productMutated = true;
                }

                // A category is only set when none is stored and a local category with the same
                // normalized name exists; the UPDATE repeats the category_id IS NULL check.
                if (string.IsNullOrEmpty(primary.CategoryId) && !string.IsNullOrWhiteSpace(product.Category)
                    && await FindCategoryIdAsync(conn, tx, tenantId, product.Category, ct) is { } categoryId)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE products SET category_id = @CategoryId, updated_at = @Now WHERE id = @Id AND tenant_id = @TenantId AND category_id IS NULL",
                        new { CategoryId = categoryId, Now = now, Id = primary.ProductId, TenantId = tenantId }, transaction: tx, cancellationToken: ct));
                    totals.Filled++;
                    productMutated = true;
                }

                // pakette katsayı boş ise merkezdeki net miktar → pack_size (1000 = Drabeno varsayılanı)
                foreach (var detail in productGroup.Where(m => m.IsPrimary == 0 && m.PackSize == 1000))
                {
                    // Only non-primary barcodes still at pack_size 1000 are considered. The
                    // central quantity must be above 1 and at most 1000 and is scaled by 1000: 2.5
                    // becomes 2500, while 1 or 1200 leaves the row alone. The UPDATE rechecks
                    // pack_size and bumps the barcode's row_version.
                    if (byBarcode[detail.Barcode].PackageQuantity is { } packageQuantity
                        && packageQuantity > 1m && packageQuantity <= 1000m)
                    {
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE product_barcodes SET pack_size = @PackSize, row_version = row_version + 1 WHERE id = @Id AND tenant_id = @TenantId AND pack_size = 1000",
                            new { PackSize = (long)(packageQuantity * 1000m), Id = detail.BarcodeId, TenantId = tenantId }, transaction: tx, cancellationToken: ct));
                        totals.Filled++;
                        productMutated = true;
                    }
                }

                // Each field is either upserted as a pending suggestion or, when equal, has any
                // pending suggestion removed, and Suggested grows by one per upsert. Names compare
                // after NormalizeForCompare, so Süt 1Kg. and SUT 1 kg count as equal.
                totals.Suggested += await UpsertSuggestionAsync(conn, tx, tenantId, primary, product.CentralProductId, "name", primary.Name, product.Name, change.Version, now, ct,
                    differs: NormalizeForCompare(primary.Name) != NormalizeForCompare(product.Name));

                // VatRate becomes basis points using Math.Round's default to-even rounding: 18
                // becomes 1800, and 8.005 gives 800.5, which rounds to 800.
                var centralVat = (long)Math.Round(product.VatRate * 100m);
                totals.Suggested += await UpsertSuggestionAsync(conn, tx, tenantId, primary, product.CentralProductId, "vat_rate_bp",
                    primary.VatRateBp.ToString(CultureInfo.InvariantCulture), centralVat.ToString(CultureInfo.InvariantCulture), change.Version, now, ct,
                    differs: primary.VatRateBp != centralVat);

                // Weighted products never get a unit suggestion, and a pending unit suggestion for
                // them is deleted. Units compare ordinally, so case differences count.
                totals.Suggested += await UpsertSuggestionAsync(conn, tx, tenantId, primary, product.CentralProductId, "unit", primary.Unit, product.Unit, change.Version, now, ct,
                    differs: primary.IsWeighted == 0 && !string.Equals(primary.Unit, product.Unit, StringComparison.Ordinal));

                // The version bump and event come last so the event payload reflects every change
                // made in this transaction.
                if (productMutated)
                    await EmitProductUpdatedAsync(conn, tx, tenantId, eventBranchId, primary.ProductId, now, ct);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Bumps the product's row_version and updated_at, then writes a ProductUpdated master-data
    /// event with a payload read back inside the same transaction. Without a branch id, or when no
    /// payload is built, no event is written, but the bump still happens.
    /// </summary>
    private async Task EmitProductUpdatedAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string? branchId, string productId, DateTimeOffset now, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE products SET row_version = row_version + 1, updated_at = @Now WHERE id = @Id AND tenant_id = @TenantId",
            new { Now = now, Id = productId, TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        if (branchId is null) return;
        var payload = await MasterDataPayloads.ProductAsync(conn, tx, _dialect, tenantId, productId, ct);
        if (payload is null) return;
        await MasterDataEvents.EmitAsync(conn, tx, _dialect, tenantId, branchId, null,
            "Product", productId, "ProductUpdated", payload.Value.Version, payload.Value.Payload, now, ct);
    }

    /// <summary>
    /// Keeps one suggestion row per tenant, product and field, and returns 1 when it wrote a
    /// pending suggestion, else 0.
    /// </summary>
    private static async Task<int> UpsertSuggestionAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, LocalMatchRow product, string? centralProductId,
        string field, string? currentValue, string suggestedValue, long version, DateTimeOffset now, CancellationToken ct, bool differs)
    {
        if (!differs)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM catalog_suggestions WHERE tenant_id = @TenantId AND product_id = @ProductId AND field = @Field AND status = 'PENDING'",
                new { TenantId = tenantId, ProductId = product.ProductId, Field = field }, transaction: tx, cancellationToken: ct));
            return 0;
        }

        var existing = await conn.QuerySingleOrDefaultAsync<SuggestionStateRow>(new CommandDefinition(
            "SELECT status AS Status, suggested_value AS SuggestedValue FROM catalog_suggestions WHERE tenant_id = @TenantId AND product_id = @ProductId AND field = @Field",
            new { TenantId = tenantId, ProductId = product.ProductId, Field = field }, transaction: tx, cancellationToken: ct));
        // ayni merkez degeri daha once reddedildiyse tekrar onerme
        if (existing is not null && existing.Status != "PENDING" && string.Equals(existing.SuggestedValue, suggestedValue, StringComparison.Ordinal))
            return 0;

        // On conflict the row keeps its id and is reset to PENDING with the decision cleared, so a
        // new central value reopens a field decided earlier. A pending row is simply refreshed. A
        // decided row with the same suggested value has already returned above.
        const string sql = @"INSERT INTO catalog_suggestions
    (id, tenant_id, product_id, central_product_id, field, current_value, suggested_value, catalog_version, status, created_at, updated_at)
VALUES (@Id, @TenantId, @ProductId, @Central, @Field, @Current, @Suggested, @Version, 'PENDING', @Now, @Now)
ON CONFLICT (tenant_id, product_id, field) DO UPDATE SET
    central_product_id = excluded.central_product_id,
    current_value = excluded.current_value,
    suggested_value = excluded.suggested_value,
    catalog_version = excluded.catalog_version,
    status = 'PENDING',
    decided_at = NULL,
    decided_by_user_id = NULL,
    updated_at = excluded.updated_at";
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = Ulid.NewUlid(now).ToString(),
            TenantId = tenantId,
            ProductId = product.ProductId,
            Central = centralProductId,
            Field = field,
            Current = currentValue,
            Suggested = suggestedValue,
            Version = version,
            Now = now,
        }, transaction: tx, cancellationToken: ct));
        return 1;
    }

    /// <summary>Satis kategorileri icinde merkez kategori adiyla birebir eslesen (normalize) kimligi.</summary>
    private static async Task<string?> FindCategoryIdAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string name, CancellationToken ct)
    {
        var wanted = NormalizeForCompare(name);
        // A name that normalizes to nothing, such as one made only of punctuation, finds no
        // category and skips the query.
        if (wanted.Length == 0) return null;
        // All categories are loaded and compared in memory, and ordering by created_at makes the
        // oldest win when two names normalize alike.
        var categories = await conn.QueryAsync<CategoryRow>(new CommandDefinition(
            "SELECT id AS Id, name AS Name FROM categories WHERE tenant_id = @TenantId AND deleted_at IS NULL ORDER BY created_at",
            new { TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        return categories.FirstOrDefault(c => string.Equals(NormalizeForCompare(c.Name), wanted, StringComparison.Ordinal))?.Id;
    }

    /// <summary>Merkez gorselini indirip urune baglar; gorsel alinamazsa ya da urune once baska bir gorsel yazildiysa false.</summary>
    private async Task<bool> TryFillImageAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string productId, string imageUrl, DateTimeOffset now, CancellationToken ct)
    {
        // The download happens before the UPDATE; a null result means no image, and nothing is
        // written.
        var image = await _client.DownloadImageAsync(imageUrl, ct);
        if (image is null) return false;
        // Any content type other than PNG or WebP is stored with a .jpg extension.
        var extension = image.ContentType switch { "image/png" => ".png", "image/webp" => ".webp", _ => ".jpg" };
        var fileName = Ulid.NewUlid(now) + extension;
        // The IS NULL guard means a path written meanwhile, or an empty-string path, is kept; the
        // method then returns false and the downloaded bytes are not saved.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE products SET image_path = @ImagePath, updated_at = @Now WHERE id = @Id AND tenant_id = @TenantId AND image_path IS NULL",
            new { ImagePath = fileName, Now = now, Id = productId, TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        if (affected == 0) return false;
        // Bytes are saved in the same transaction as the path, so a rollback removes both from the
        // database; the cache file written next is outside that transaction.
        await SharedImageStore.SaveAsync(conn, tx, "product", tenantId, fileName, image.ContentType, image.Bytes, now, ct);
        if (_paths is not null) SharedImageStore.TryWriteCache(_paths.ProductImagesDirectory, fileName, image.Bytes);
        return true;
    }

    /// <summary>Turkce harfler ASCII karsiligina katlanir; harf/rakam-disi her sey bosluk, art arda bosluk tek;
    /// harf ile rakam arasina bosluk girer (Kg./KG./kg ayni).</summary>
    internal static string NormalizeForCompare(string? s)
    {
        // Null, empty or whitespace input gives the empty string, which FindCategoryIdAsync treats
        // as no name.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new StringBuilder(s.Length);
        var pendingSpace = false;
        bool? lastDigit = null;
        foreach (var ch in s)
        {
            var folded = ch switch
            {
                'ç' or 'Ç' => 'c', 'ğ' or 'Ğ' => 'g', 'ı' or 'İ' or 'I' or 'î' or 'Î' => 'i',
                'ö' or 'Ö' => 'o', 'ş' or 'Ş' => 's', 'ü' or 'Ü' or 'û' or 'Û' => 'u',
                'â' or 'Â' => 'a', _ => ch,
            };
            // Any other non-ASCII letter, such as é, counts as a separator and becomes a space
            // rather than a letter.
            if (!char.IsAsciiLetterOrDigit(folded)) { pendingSpace = true; continue; }
            var digit = char.IsAsciiDigit(folded);
            // A space goes between tokens and at each letter-digit switch, never at the start, and
            // trailing separators add nothing. Example: 500gr. becomes 500 gr.
            if (sb.Length > 0 && (pendingSpace || digit != lastDigit)) sb.Append(' ');
            pendingSpace = false;
            lastDigit = digit;
            sb.Append(char.ToLowerInvariant(folded));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Joins every non-variant barcode row of an active, undeleted product to that product. The
    /// dialect helpers turn flags into 0/1 and sizes into integers so LocalMatchRow maps the same
    /// way on each database.
    /// </summary>
    private static string LocalMatchSql(SqlDialect dialect) => $@"SELECT b.id AS BarcodeId, b.barcode AS Barcode, {dialect.BoolAsInt("b.is_primary")} AS IsPrimary, {dialect.AsLong("b.pack_size")} AS PackSize,
       p.id AS ProductId, p.name AS Name, p.unit AS Unit, {dialect.AsLong("p.vat_rate_bp")} AS VatRateBp,
       {dialect.BoolAsInt("p.is_weighted")} AS IsWeighted, p.category_id AS CategoryId, p.image_path AS ImagePath,
       p.central_product_id AS CentralProductId
  FROM product_barcodes b
  JOIN products p ON p.id = b.product_id
 WHERE b.tenant_id = @TenantId AND b.deleted_at IS NULL AND (b.variant_id IS NULL OR b.variant_id = '')
   AND p.deleted_at IS NULL AND p.is_active = 1
   AND b.barcode IN @Barcodes";

    /// <summary>
    /// Pages counts feed pages or lookup batches, and Changes counts central rows received. Matched
    /// counts local products touched, Linked counts central id writes, Filled counts image,
    /// category and pack-size fills, and Suggested counts pending suggestions written.
    /// </summary>
    public sealed record RunOutcome(int Pages, int Changes, int Matched, int Linked, int Filled, int Suggested, bool Unavailable, bool HasMore);

    /// <summary>
    /// A mutable tally passed into ApplyChangesAsync, which adds to it across pages and batches.
    /// </summary>
    private sealed class Counters
    {
        public int Changes;
        public int Matched;
        public int Linked;
        public int Filled;
        public int Suggested;
    }

    /// <summary>
    /// CreatedAt is the dialect's text form of created_at and is stored as the watermark as-is.
    /// </summary>
    private sealed class UnlinkedRow { public string ProductId { get; set; } = ""; public string Barcode { get; set; } = ""; public string? CreatedAt { get; set; } }
    private sealed class CategoryRow { public string Id { get; set; } = ""; public string Name { get; set; } = ""; }

    /// <summary>
    /// One matched barcode with its product's current values; IsPrimary and IsWeighted hold 0 or 1
    /// from the SQL.
    /// </summary>
    private sealed class LocalMatchRow
    {
        public string BarcodeId { get; set; } = "";
        public string Barcode { get; set; } = "";
        public long IsPrimary { get; set; }
        public long PackSize { get; set; }
        public string ProductId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "ADET";
        public long VatRateBp { get; set; }
        public long IsWeighted { get; set; }
        public string? CategoryId { get; set; }
        public string? ImagePath { get; set; }
        public string? CentralProductId { get; set; }
    }

    /// <summary>
    /// Only read to spot a decided suggestion that already carries the same suggested value.
    /// </summary>
    private sealed class SuggestionStateRow
    {
        public string Status { get; set; } = "";
        public string SuggestedValue { get; set; } = "";
    }
}
