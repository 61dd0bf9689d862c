/*
 * Runs the catalog's price writes and product reads. A bulk change sets prices by percent, by
 * amount or by an exact per-product price, and a single call sets one branch sale price. Each
 * write runs in one transaction that updates prices, shelf-label status, price history, an outbox
 * event and audit rows, then queues scale sync and signals it only after commit.
 * RecordPriceChangeAsync is the shared step that writes a history row and a ProductPriceChanged
 * envelope and marks the QR menu dirty. Reads return the product list behind a weak ETag, or a
 * single product, and clear purchase prices for callers without cost.view.
 */
using Dapper;
using System.Text.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Scale.PriceLabel;
using System.Data;
using Drabeno.LocalCore.Catalog.ImageMatching;
using Drabeno.LocalCore.Printing;
using static Microsoft.AspNetCore.Http.Results;
using Drabeno.LocalCore.Admin;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// All input is checked before a connection is opened, so a bad request never starts a
    /// transaction. Purchase and second_sale are written centrally through
    /// ChangeProductPriceCoreAsync, while sale is written as a per-branch override in
    /// branch_prices.
    /// </summary>
    private static async Task<IResult> UpdatePricesInBulkAsync(
        BulkCatalogPriceRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, ScaleSyncQueueSignal scaleSignal, CancellationToken ct)
    {
        // A null or empty selection is rejected first, because the later checks read Count and
        // iterate the list.
        if (request.ProductIds is null || request.ProductIds.Count == 0)
            return Invalid("En az bir ürün seçilmelidir.", "INVALID_PRODUCT_SELECTION");

        // The 1000 cap is checked against the raw request count, before trimming or
        // de-duplication.
        if (request.ProductIds.Count > 1000)
            return Invalid(BulkPriceTooManyMessage(request.ProductIds.Count, 1000), "BULK_PRICE_TOO_MANY_PRODUCTS");

        // The method is matched after trimming and lower-casing, so " Percent " is accepted; a
        // null Method stays null and fails the pattern check.
        var method = request.Method?.Trim().ToLowerInvariant();
        if (method is not ("percent" or "amount"))
            return Invalid("Fiyat yöntemi 'percent' veya 'amount' olmalıdır.", "INVALID_PRICE_METHOD");
        // Amount changes are in minor units and must be whole, so 150 passes and 150.5 is
        // rejected; percent values may be fractional.
        if (method == "amount" && request.Value != decimal.Truncate(request.Value))
            return Invalid("Tutar değişikliği kuruş cinsinden tam sayı olmalıdır.", "INVALID_PRICE_VALUE");
        // && binds tighter than ||, so this reads as (amount and |Value| above the bound) or
        // (percent and |Value| above 10000). Each product's result is range-checked again after
        // rounding.
        if (method == "amount" && Math.Abs(request.Value) > 100000000000000m ||
            method == "percent" && Math.Abs(request.Value) > 10000m)
            return Invalid("Fiyat değişikliği desteklenen aralığın dışında.", "INVALID_PRICE_VALUE");

        // Ids are trimmed, blanks are dropped and duplicates are removed with ordinal comparison;
        // Cast<string> only narrows the nullable type.
        var productIds = request.ProductIds
            .Select(id => id?.Trim())
            .Where(id => !string.IsNullOrEmpty(id))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A dropped blank or a duplicate makes the lengths differ, so ["a","a"] gives 1 against 2
        // and is rejected rather than merged silently.
        if (productIds.Length != request.ProductIds.Count || productIds.Any(id => !IsPersistedId(id)))
            return Invalid("Ürün seçiminde geçersiz veya yinelenen kimlik var.", "INVALID_PRODUCT_SELECTION");

        // Maps each product id to an exact price in minor units; a later override for the same id
        // replaces an earlier one.
        var overrides = new Dictionary<string, long>(StringComparer.Ordinal);
        if (request.Overrides is { Count: > 0 })
        {
            // Overrides may only target ids from the cleaned selection, and lookups use the same
            // ordinal comparison as Distinct above.
            var selected = new HashSet<string>(productIds, StringComparer.Ordinal);
            foreach (var item in request.Overrides)
            {
                var productId = item.ProductId?.Trim();
                if (string.IsNullOrEmpty(productId) || !selected.Contains(productId))
                    return Invalid("Manuel fiyat seçili ürün listesinde olmayan bir ürünü hedefliyor.", "INVALID_PRODUCT_SELECTION");
                if (item.ExactPriceMinor < 0 || item.ExactPriceMinor > 100000000000000L)
                    return Invalid("Manuel fiyat desteklenen aralığın dışında.", "INVALID_PRICE_VALUE");
                // An override replaces the computed value for that product, yet Method and Value
                // must still be valid even when every product has an override.
                overrides[productId] = item.ExactPriceMinor;
            }
        }

        // A blank kind falls back to the sale constant; otherwise the kind is trimmed and
        // lower-cased before matching.
        var priceKind = string.IsNullOrWhiteSpace(request.PriceKind)
            ? PatronBulkPriceKindSale
            : request.PriceKind.Trim().ToLowerInvariant();
        if (priceKind is not (PatronBulkPriceKindSale or PatronBulkPriceKindPurchase or "second_sale"))
            return Invalid("Fiyat türü 'sale', 'purchase' veya 'second_sale' olmalıdır.", "INVALID_PRICE_KIND");
        // Purchase and second_sale are product-level columns, so they take the central path; sale
        // is stored as a branch override.
        var centralKind = priceKind is PatronBulkPriceKindPurchase or "second_sale";

        // Alış fiyatı maliyet verisidir — yalnızca cost.view izni olan değiştirebilir
        // (tekil alış fiyatıyla aynı kural; aksi hâlde izinsiz maliyet sızdırırdı).
        if (priceKind == PatronBulkPriceKindPurchase && !Permissions.Has(user, "cost.view"))
            return Json(new { error = $"Alış fiyatını toplu güncellemek için “{PermissionCatalog.LabelOf("cost.view")}” yetkisi gerekir.", code = "PURCHASE_PRICE_FORBIDDEN" },
                statusCode: 403);

        // Tenant, branch and user come from the caller's claims, and the single `now` is reused so
        // every row written by this request shares one timestamp.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The scope is entered before BeginTransaction. Using declarations dispose in reverse
        // order, so it ends after the transaction and before the connection.
        using var tempInMemory = SqliteTempStoreInMemoryScope.Enter(conn);
        using var tx = conn.BeginTransaction();
        try
        {
            // The column name is spliced from two fixed literals, not from input. The sale query
            // takes the caller's branch override when a live one exists, else the product's own
            // sale_price.
            var priceSourceSql = centralKind
                ? "SELECT p.id AS \"ProductId\",\r\n       " + (priceKind == PatronBulkPriceKindPurchase ? "p.purchase_price" : "p.second_sale_price") + " AS \"BasePrice\"\r\n  FROM products p\r\n WHERE p.tenant_id=@TenantId\r\n   AND p.id IN @ProductIds\r\n   AND p.deleted_at IS NULL"
                : @"SELECT p.id AS ""ProductId"",
       COALESCE(bp.sale_price, p.sale_price) AS ""BasePrice""
  FROM products p
  LEFT JOIN branch_prices bp
    ON bp.product_id=p.id
   AND bp.tenant_id=p.tenant_id
   AND bp.branch_id=@BranchId
   AND bp.deleted_at IS NULL
 WHERE p.tenant_id=@TenantId
   AND p.id IN @ProductIds
   AND p.deleted_at IS NULL";
            // Dapper expands the ProductIds array into the IN list, and the query runs inside the
            // transaction.
            var sources = await conn.QueryListSafeAsync<CatalogBulkPriceSourceRow>(new CommandDefinition(
                priceSourceSql,
                new { scope.TenantId, scope.BranchId, ProductIds = productIds }, tx, cancellationToken: ct));
            // Ids are distinct, so a shorter result means some id is missing, deleted or belongs
            // to another tenant, and nothing is applied.
            if (sources.Count != productIds.Length)
                return Rollback(tx, NotFound(new { error = "Seçilen ürünlerden biri bulunamadı.", code = "PRODUCT_NOT_FOUND" }));

            // Only real changes are collected, so an unchanged price causes no write, history,
            // audit or sync.
            var updates = new List<(string ProductId, long OldPrice, long NewPrice)>(sources.Count);
            foreach (var source in sources)
            {
                var hasOverride = overrides.TryGetValue(source.ProductId, out var exactPrice);
                // A product with no base price is skipped only for second_sale without an
                // override. Any other case, including an override onto an undefined price, fails
                // the whole batch with SECOND_PRICE_NOT_DEFINED.
                if (source.BasePrice is not { } oldPrice)
                {
                    if (priceKind == "second_sale" && !hasOverride)
                        continue;
                    return Rollback(tx, Invalid(
                        "Bu ürünün ikinci satış fiyatı tanımlı değil; ürün kartından tanımlanmalıdır.",
                        "SECOND_PRICE_NOT_DEFINED"));
                }
                // With an old price of 1250: percent 10 gives 1375; percent -3.3 gives 1208.75;
                // amount -300 gives 950. An override uses its exact price and ignores the method.
                var raw = hasOverride
                    ? exactPrice
                    : method == "percent"
                        ? oldPrice * (1m + request.Value / 100m)
                        : oldPrice + request.Value;
                // Rounds to whole minor units with halves away from zero, so 1208.75 becomes 1209
                // and -0.5 becomes -1, which the check below rejects.
                var rounded = decimal.Round(raw, 0, MidpointRounding.AwayFromZero);
                // For example, 500 with amount -600 gives -100 and fails the whole batch. The
                // upper bound also keeps ToInt64 in range.
                if (rounded < 0m || rounded > 100000000000000m)
                    return Rollback(tx, Invalid("Fiyat değişikliği negatif veya desteklenen aralığın dışında bir sonuç üretiyor.", "INVALID_PRICE_RESULT"));
                var newPrice = decimal.ToInt64(rounded);
                // A result equal to the old price, such as percent 0.01 on 10, which rounds back
                // to 10, is not recorded.
                if (newPrice != oldPrice)
                    updates.Add((source.ProductId, oldPrice, newPrice));
            }

            if (centralKind)
            {
                foreach (var update in updates)
                {
                    // Each product goes through the shared single-price core with an empty variant
                    // id and no expected version. The first failure returns through Rollback, so
                    // earlier products in the batch are undone too.
                    var result = await ChangeProductPriceCoreAsync(
                        conn, tx, dialect, scope, update.ProductId, variantId: "", priceScope: PriceScopeCentral,
                        priceKind: priceKind, newPrice: update.NewPrice, expectedVersion: null,
                        defaultSource: PriceSourcePos, now: now, ct: ct);
                    // PRODUCT_NOT_FOUND maps to 404 and every other failure code maps to 409; when
                    // no message is given, the fallback text depends on the kind.
                    if (!result.Success)
                        return Rollback(tx, Json(new { error = result.Message ?? (priceKind == PatronBulkPriceKindPurchase ? "Alış fiyatı güncellenemedi." : "İkinci satış fiyatı güncellenemedi."), code = result.Code },
                            statusCode: result.Code == "PRODUCT_NOT_FOUND" ? 404 : 409));
                    // The audit row keeps the old price with the kind and scope, plus the new
                    // price with the method and value, so each product's bulk change can be
                    // traced.
                    if (priceKind == PatronBulkPriceKindPurchase)
                        await InsertAuditAsync(conn, tx, dialect, scope, "product.price.bulk", "Product", update.ProductId,
                            new { OldPrice = update.OldPrice, PriceKind = priceKind, PriceScope = PriceScopeCentral },
                            new { NewPrice = update.NewPrice, PriceKind = priceKind, PriceScope = PriceScopeCentral, Method = method, Value = request.Value }, now, ct);
                    else
                        await InsertAuditAsync(conn, tx, dialect, scope, "product.price.bulk", "Product", update.ProductId,
                            new { OldPrice = update.OldPrice, PriceKind = priceKind, PriceScope = PriceScopeCentral },
                            new { NewPrice = update.NewPrice, PriceKind = priceKind, PriceScope = PriceScopeCentral, Method = method, Value = request.Value }, now, ct);
                }

                // The central path commits and returns here without queuing scale sync, unlike the
                // sale path below.
                tx.Commit();
                return Ok(new { Updated = updates.Count });
            }

            foreach (var update in updates)
            {
                // The branch override is written first, so the row_version lookup in
                // RecordPriceChangeAsync sees the version this upsert just bumped.
                await UpsertBranchPriceAsync(conn, tx, scope, update.ProductId, update.NewPrice, now, ct);
                // Flags that the product needs a new shelf label at this branch, recording both
                // prices.
                await UpsertShelfLabelStatusOnPriceChangeAsync(conn, tx, scope, update.ProductId, update.OldPrice, update.NewPrice, now, ct);
                // History is recorded as a branch-scope sale change with an empty variant id.
                // rowVersion is null, so it is read back from branch_prices.
                await RecordPriceChangeAsync(conn, tx, dialect, scope, update.ProductId, "", PriceScopeBranch,
                    PatronBulkPriceKindSale, update.OldPrice, update.NewPrice, null, PriceSourcePos, now, ct);

                await InsertAuditAsync(conn, tx, dialect, scope, "product.price.bulk", "Product", update.ProductId,
                    new { OldPrice = update.OldPrice, BranchId = scope.BranchId, PriceKind = priceKind },
                    new { NewPrice = update.NewPrice, BranchId = scope.BranchId, PriceKind = priceKind, Method = method, Value = request.Value }, now, ct);
            }

            // Scale sync is queued inside the transaction so it commits with the prices. The
            // returned ids are signaled only after Commit, so the signal never announces
            // uncommitted rows.
            var syncProductIds = await ScaleSyncHooks.EnqueueFullSyncForProductsAsync(conn, tx, scope.TenantId, scope.BranchId,
                [.. updates.Select(u => u.ProductId)], scope.UserId, now, ct);
            tx.Commit();
            await ScaleSyncHooks.SignalAsync(scaleSignal, syncProductIds, ct);
            return Ok(new { Updated = updates.Count });
        }
        catch
        {
            // Any exception rolls back and is rethrown; the validation failures inside the try
            // return through Rollback instead.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Sets one product's branch sale price. The branch row upsert, the audit row and the scale
    /// sync run even when the price is unchanged, while the shelf-label and history helpers skip
    /// equal prices themselves.
    /// </summary>
    private static async Task<IResult> SetBranchPriceAsync(SetBranchPriceRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, ScaleSyncQueueSignal scaleSignal, CancellationToken ct)
    {
        var productId = request.ProductId?.Trim();
        // The trimmed id is validated and then used for every query and write below.
        if (!IsPersistedId(productId))
            return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
        // The same bound as the bulk path; the price is in minor units and may be zero.
        if (request.SalePrice < 0 || request.SalePrice > 100000000000000L)
            return Invalid("Satış fiyatı negatif veya desteklenen aralığın dışında.", "INVALID_SALE_PRICE");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Reads the current effective price with the same COALESCE as the bulk sale query, so
            // the old price is the branch override when one is live.
            var priceSource = await conn.QuerySingleOrDefaultAsync<CatalogPriceSourceRow>(new CommandDefinition(
                """
                SELECT p.id AS "ProductId",
                       COALESCE(bp.sale_price, p.sale_price) AS "BasePrice"
                  FROM products p
                  LEFT JOIN branch_prices bp
                    ON bp.product_id=p.id
                   AND bp.tenant_id=p.tenant_id
                   AND bp.branch_id=@BranchId
                   AND bp.deleted_at IS NULL
                 WHERE p.id=@ProductId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL
                """,
                new { ProductId = productId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            // A missing, deleted or other-tenant product returns 404 before any write.
            if (priceSource is null)
                return Rollback(tx, NotFound(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" }));

            // Upserting before RecordPriceChangeAsync lets its row_version lookup find this
            // write's version.
            await UpsertBranchPriceAsync(conn, tx, scope, productId, request.SalePrice, now, ct);
            await UpsertShelfLabelStatusOnPriceChangeAsync(conn, tx, scope, productId, priceSource.BasePrice, request.SalePrice, now, ct);

            await InsertAuditAsync(conn, tx, dialect, scope, "product.price.branch", "Product", productId,
                new { SalePrice = priceSource.BasePrice, scope.BranchId },
                new { request.SalePrice, scope.BranchId }, now, ct);
            await RecordPriceChangeAsync(conn, tx, dialect, scope, productId, variantId: "", priceScope: PriceScopeBranch,
                priceKind: PatronBulkPriceKindSale, oldPrice: priceSource.BasePrice, newPrice: request.SalePrice,
                rowVersion: null, defaultSource: PriceSourcePos, now: now, ct: ct);
            // The queue is written in the transaction; the signal after Commit only wakes the
            // worker for committed rows.
            var syncProductIds = await ScaleSyncHooks.EnqueueFullSyncForProductsAsync(conn, tx, scope.TenantId, scope.BranchId, [productId], scope.UserId, now, ct);
            tx.Commit();
            await ScaleSyncHooks.SignalAsync(scaleSignal, syncProductIds, ct);
            return Ok(new { ProductId = productId, request.SalePrice });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Ürün için şube fiyatı (branch_prices) upsert eder — kayıt varsa bump, yoksa oluşturur.</summary>
    private static Task UpsertBranchPriceAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string productId, long salePrice, DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO branch_prices
             (id, tenant_id, branch_id, product_id, sale_price, updated_at, row_version, deleted_at)
            VALUES
             (@Id, @TenantId, @BranchId, @ProductId, @SalePrice, @Now, 1, NULL)
            ON CONFLICT (branch_id, product_id)
            DO UPDATE SET sale_price=EXCLUDED.sale_price,
                          updated_at=EXCLUDED.updated_at,
                          row_version=branch_prices.row_version + 1,
                          deleted_at=NULL
            """, new { Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, ProductId = productId, SalePrice = salePrice, Now = now }, tx, cancellationToken: ct));

    /// <summary>
    /// Fiyat değiştiğinde ilgili ürünün raf etiketi gereksinimini aktif eder.
    /// </summary>
    private static Task UpsertShelfLabelStatusOnPriceChangeAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, string productId, long oldPrice, long newPrice, DateTimeOffset now, CancellationToken ct)
    {
        // With equal prices nothing is written, so an existing label status keeps its previous
        // values.
        if (oldPrice == newPrice)
            return Task.CompletedTask;

        // Keyed on tenant, branch and product: a conflict keeps the existing id and created_at and
        // overwrites the rest, setting label_required to true again. Changing 1000→1200 and then
        // 1200→1100 leaves previous 1200 and current 1100.
        return conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO shelf_label_status
             (id, tenant_id, branch_id, product_id, previous_price, current_price, price_changed_at, changed_by, label_required, created_at, updated_at)
            VALUES
             (@Id, @TenantId, @BranchId, @ProductId, @PreviousPrice, @CurrentPrice, @Now, @ChangedBy, @LabelRequired, @Now, @Now)
            ON CONFLICT (tenant_id, branch_id, product_id)
            DO UPDATE SET previous_price=EXCLUDED.previous_price,
                          current_price=EXCLUDED.current_price,
                          price_changed_at=EXCLUDED.price_changed_at,
                          changed_by=EXCLUDED.changed_by,
                          label_required=EXCLUDED.label_required,
                          updated_at=EXCLUDED.updated_at
            """, new
        {
            Id = Ulid.NewUlid(now),
            scope.TenantId,
            scope.BranchId,
            ProductId = productId,
            PreviousPrice = oldPrice,
            CurrentPrice = newPrice,
            ChangedBy = scope.UserId,
            LabelRequired = true,
            Now = now,
        }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Writes a history row and an outbox event for one price change and marks the QR menu for
    /// republishing. It runs in the caller's transaction, so all of these commit or roll back
    /// together with the price write.
    /// </summary>
    internal static async Task RecordPriceChangeAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string productId, string? variantId, string priceScope, string priceKind,
        long? oldPrice, long newPrice, long? rowVersion, string defaultSource, DateTimeOffset now, CancellationToken ct,
        bool branchOverrideRemoved = false)
    {
        // The override-removed flag only counts for branch scope; for any other scope it is forced
        // to false.
        branchOverrideRemoved = branchOverrideRemoved && priceScope == PriceScopeBranch;
        // Equal prices record nothing unless an override was removed. A null old price never
        // equals a value, so a first price is always recorded.
        if (oldPrice == newPrice && !branchOverrideRemoved) return;

        // Central changes store a null branch in history, while the envelope below still carries
        // the caller's branch and terminal.
        var branchId = priceScope == PriceScopeBranch ? scope.BranchId : null;
        // The row_version is only read for branch scope when the caller gave none; if no
        // branch_prices row exists it stays null.
        if (rowVersion is null && branchId is not null)
        {
            rowVersion = await conn.ExecuteScalarAsync<long?>(new CommandDefinition("""
                SELECT row_version FROM branch_prices
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND product_id=@ProductId
                """, new { scope.TenantId, BranchId = branchId, ProductId = productId }, tx, cancellationToken: ct));
        }
        // When an ambient causation id is present, the source becomes the backoffice command
        // source and the id is stored; otherwise the caller's default source is used.
        var commandId = OutboxCausation.CurrentCausationId;
        var source = commandId is null ? defaultSource : PriceSourceBackofficeCommand;
        // One ULID serves as both the history row id and the outbox envelope id, linking the two
        // records.
        var historyId = Ulid.NewUlid(now);
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO product_price_history
             (id, tenant_id, branch_id, product_id, variant_id, price_kind, old_price, new_price,
              effective_at, changed_by_user_id, source, command_id, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @ProductId, @VariantId, @PriceKind, @OldPrice, @NewPrice,
              @Now, @UserId, @Source, @CommandId, @Now)
            """, new { Id = historyId, scope.TenantId, BranchId = branchId, ProductId = productId, VariantId = variantId,
                PriceKind = priceKind, OldPrice = oldPrice, NewPrice = newPrice, Now = now, UserId = scope.UserId,
                Source = source, CommandId = commandId }, tx, cancellationToken: ct));
        // The two payloads are the same except for BranchOverrideRemoved, which appears only when
        // it is true.
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            historyId,
            scope.TenantId, scope.BranchId, scope.TerminalId,
            "Product",
            productId,
            "ProductPriceChanged",
            1,
            null,
            branchOverrideRemoved
                ? OutboxWriter.Serialize(new
                {
                    Id = historyId,
                    ProductId = productId,
                    VariantId = variantId,
                    PriceScope = priceScope,
                    BranchId = branchId,
                    PriceKind = priceKind,
                    OldPrice = oldPrice,
                    NewPrice = newPrice,
                    EffectiveAt = now,
                    UserId = scope.UserId,
                    Source = source,
                    CommandId = commandId,
                    RowVersion = rowVersion,
                    BranchOverrideRemoved = true,
                })
                : OutboxWriter.Serialize(new
                {
                    Id = historyId,
                    ProductId = productId,
                    VariantId = variantId,
                    PriceScope = priceScope,
                    BranchId = branchId,
                    PriceKind = priceKind,
                    OldPrice = oldPrice,
                    NewPrice = newPrice,
                    EffectiveAt = now,
                    UserId = scope.UserId,
                    Source = source,
                    CommandId = commandId,
                    RowVersion = rowVersion,
                }),
            now, null, commandId, false), ct);
        // Marks the tenant's QR menu dirty for the branch used in history, which is null for
        // central changes.
        await QrMenuPublishRequests.MarkDirtyAsync(conn, tx, scope.TenantId, branchId, now, ct);
    }

    /// <summary>
    /// Lists products under a conditional GET. The fingerprint is computed before any rows are
    /// loaded, so a 304 skips the catalog query entirely.
    /// </summary>
    private static async Task<IResult> GetProductsAsync(ClaimsPrincipal user, HttpContext http, IDbConnectionFactory factory, SqlDialect dialect,
        ProductImageCatalogIndex catalogIndex, LocalProductImageIndex localImageIndex, ProductImageResolver imageResolver,
        bool? withImages, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var canViewCost = Permissions.Has(user, "cost.view");
        var rawFingerprint = await ComputeCatalogFingerprintAsync(conn, scope, ct);
        // The weak ETag changes with cost visibility: fingerprint abc gives W/"abc" for cost
        // viewers and W/"abc-nocost" otherwise, so a cached copy with purchase prices never
        // validates for a caller without cost.view.
        var etag = $"W/\"{rawFingerprint}{(canViewCost ? string.Empty : "-nocost")}\"";
        // The headers are set before the 304 check, so both responses carry them; no-cache makes
        // clients revalidate on every use.
        http.Response.Headers.CacheControl = "private, no-cache";
        http.Response.Headers.ETag = etag;
        if (IfNoneMatchContains(http.Request, etag))
            return StatusCode(StatusCodes.Status304NotModified);
        // A null id asks for every product in the scope.
        var rows = await QueryCatalogProductRowsAsync(conn, dialect, scope, null, ct);
        // Masking happens before images are resolved and the response is built, so purchase prices
        // never reach the response body.
        if (!canViewCost)
            MaskPurchasePrices(rows);
        // Only an explicit true resolves images; null or false marks every row as unresolved.
        if (withImages == true)
            await ResolveProductImagesAsync(rows, catalogIndex, localImageIndex, imageResolver, ct);
        else
            foreach (var row in rows)
                ApplyUnresolvedImage(row);
        // Critical counts active products with a positive threshold whose stock is at or below it:
        // threshold 5 counts stock 5 but not stock 6, and threshold 0 never counts.
        var summary = new
        {
            Total = rows.Count,
            Active = rows.Count(row => row.IsActive),
            Critical = rows.Count(row => row.IsActive && row.CriticalStock > 0 && row.StockQuantity <= row.CriticalStock),
        };
        return Ok(new { Summary = summary, Items = rows });
    }

    /// <summary>
    /// Reads one product without ETag handling and always resolves its images; rows[0] is returned
    /// after the empty check.
    /// </summary>
    private static async Task<IResult> GetProductAsync(ClaimsPrincipal user, string id, IDbConnectionFactory factory, SqlDialect dialect,
        ProductImageCatalogIndex catalogIndex, LocalProductImageIndex localImageIndex, ProductImageResolver imageResolver, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = await QueryCatalogProductRowsAsync(conn, dialect, scope, id, ct);
        if (rows.Count == 0)
            return NotFound(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" });
        // The same cost.view masking as the list, applied before images are resolved.
        if (!Permissions.Has(user, "cost.view"))
            MaskPurchasePrices(rows);
        await ResolveProductImagesAsync(rows, catalogIndex, localImageIndex, imageResolver, ct);
        return Ok(rows[0]);
    }

    /// <summary>Maliyet verisi içeren rapor/satış dilimleri, <c>cost.view</c> olmayan çağırana yayınlanmaz.</summary>
    private static void MaskPurchasePrices(IEnumerable<CatalogProductRow> rows)
    {
        // Rows are changed in place, so callers mask the same list they later return.
        foreach (var row in rows)
            row.PurchasePrice = null;
    }

}
