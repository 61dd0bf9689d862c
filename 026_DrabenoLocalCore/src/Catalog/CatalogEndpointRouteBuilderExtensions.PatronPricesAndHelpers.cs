/*
 * Runs the patron price tools for the catalog endpoints and holds small helpers they share. A
 * single-product change reads the branch's effective price and checks an expected version against
 * branch_prices.row_version. In one transaction it then upserts the branch price, updates the
 * shelf-label status, writes audit and price history, and queues a scale sync, and after commit it
 * re-reads the product. Bulk changes read base prices in blocks and compute new prices with
 * ApplyBulkPriceMethod. They skip products already recorded under the current causation id or
 * whose price would not change, and commit in chunks of BulkPriceChunkSize. Purchase-price sync
 * writes products.purchase_price only when the value differs, then emits a product event and a
 * history row.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Scale.PriceLabel;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Services.Catalog;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Emits a ProductUpdated OR ProductCreated master-data event for the given product, computing the
    /// payload server-side from the product's (and barcode's / price's) live state, and marks the QR menu
    /// for republishing. Returns the emitted event's id, or null if the product doesn't exist.
    /// `eventType` is the native PascalCase facts code ("ProductCreated" / "ProductUpdated").
    /// </summary>
    internal static async Task<long?> EmitProductEventAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string productId, string eventType,
        DateTimeOffset now, CancellationToken ct)
    {
        // The payload and its version come from the product's current state read inside the
        // caller's transaction, so uncommitted changes made earlier in that transaction are
        // included.
        var built = await CloudSync.Outbox.MasterDataPayloads.ProductAsync(conn, tx, dialect, scope.TenantId, productId, ct);
        // A null result means no payload could be built for this id, so nothing is emitted and no
        // menu is marked dirty.
        if (built is not { } b) return null;
        // The event is written through the same connection and transaction, so it commits or rolls
        // back together with the price change that triggered it.
        await CloudSync.Outbox.MasterDataEvents.EmitAsync(conn, tx, dialect,
            scope.TenantId, scope.BranchId, scope.TerminalId,
            "Product", productId, eventType, b.Version, b.Payload, now, ct,
            1);
        // The menu republish flag is set in the same transaction, so a rolled-back change never
        // marks the menu dirty.
        await Restaurant.QrMenuPublishRequests.MarkDirtyAsync(
            conn, tx, scope.TenantId, null, now, ct);
        // The returned value is the payload version, which callers such as
        // UpdatePurchasePricesInTransactionAsync pass on as the event id of the price-history row.
        return b.Version;
    }

    /// <summary>
    /// Writes one audit_logs row in the caller's transaction, stamping tenant, branch, terminal and
    /// user from the scope; old and new values are stored as JSON text or as NULL.
    /// </summary>
    private static Task InsertAuditAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string action, string entityType, string entityId,
        object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        // A null old or new value stays NULL in the row instead of being serialised to the JSON
        // literal null.
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);
        // On Postgres the text parameters are cast to jsonb inside the statement; other dialects
        // bind the JSON text unchanged.
        var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // Only the two cast fragments are interpolated, and both are fixed strings chosen above,
        // so every caller-supplied value still travels as a parameter.
        return conn.ExecuteAsync(new CommandDefinition($"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              {oldParam}, {newParam}, @Now)
            """, new
        {
            Id = Ulid.NewUlid(now),
            scope.TenantId,
            scope.BranchId,
            scope.TerminalId,
            scope.UserId,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            OldValue = oldJson,
            NewValue = newJson,
            Now = now,
        }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so " " and "" are treated as an absent optional
    /// value and other input is stored trimmed.
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Normalize a PLU for cross-format comparison: trim whitespace, then strip leading zeros.
    /// Matches the partial UNIQUE index expression <c>ltrim(trim(COALESCE(scale_plu,'')),'0')</c>,
    /// so two rows can't end up with byte-different but semantically identical formats
    /// (e.g. "123" vs "000123"). An all-zero product PLU normalizes to "".
    /// </summary>
    internal static string NormalizePluForCompare(string plu) => plu.Trim().TrimStart('0');

    /// <summary>
    /// True only for a non-blank, all-digit PLU that normalises to empty: "000" and " 0 " give
    /// true, while "0a0", "0123" and "" give false.
    /// </summary>
    internal static bool IsZeroPlu(string plu) => plu.Trim().Length > 0
        && plu.Trim().All(char.IsDigit)
        && NormalizePluForCompare(plu).Length == 0;

    /// <summary>
    /// Accepts only a 26-character ASCII alphanumeric string, the length of a Ulid text id such as
    /// the ones InsertAuditAsync generates; null and any other length give false.
    /// </summary>
    private static bool IsPersistedId(string? value)
        => value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Produces a 400 with a body carrying both the readable message and a machine code.
    /// </summary>
    private static IResult Invalid(string message, string code)
        => Results.BadRequest(new { error = message, code });

    /// <summary>
    /// Produces a 409 with the same error/code body shape as Invalid.
    /// </summary>
    private static IResult Conflict(string message, string code)
        => Results.Conflict(new { error = message, code });

    /// <summary>
    /// Rolls back first and then hands back the result, so a handler can abort its transaction and
    /// return an HTTP result in one expression.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        // This must run before the result is returned; otherwise the open transaction would only
        // be discarded when the connection is disposed.
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Detects a unique-key violation from the exception message alone, matching either "UNIQUE" or
    /// "duplicate key" in any letter case.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex)
        => ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a failed core outcome code to an HTTP result. A barcode race that found an existing row
    /// returns 200 with that row's id, open VAT documents return 409 with their list, missing
    /// entities return 404, and validation codes return 400. Any code not listed falls through to
    /// 409.
    /// </summary>
    private static IResult MapCoreFailure(CatalogCoreOutcome outcome)
        => outcome.Code switch
        {
            "BARCODE_RACE_EXISTING" => Results.Ok(new { id = outcome.Id! }),
            "BARCODE_RACE_UNRESOLVED" => Results.Problem(
                detail: outcome.Message,
                statusCode: StatusCodes.Status500InternalServerError),
            "PRICE_CHANGE_FORBIDDEN" => Results.Json(new
            {
                error = outcome.Message,
                code = outcome.Code,
            }, statusCode: StatusCodes.Status403Forbidden),
            BulkVatOpenDocumentsCode => Results.Conflict(new
            {
                error = outcome.Message,
                code = outcome.Code,
                documents = outcome.Documents ?? Array.Empty<BulkProductVatDocument>(),
            }),
            "CATEGORY_NOT_FOUND" or "PRODUCT_NOT_FOUND" or "BARCODE_NOT_FOUND"
                or "WAREHOUSE_NOT_FOUND" or "PARENT_CATEGORY_NOT_FOUND"
                => Results.NotFound(new { error = outcome.Message, code = outcome.Code }),
            "INVALID_OPENING_STOCK" or "INVALID_PARENT_CATEGORY" or CategoryDepthExceededCode
                or "SCALE_BARCODE_MISMATCH" or CategoryCycleCode
                or "INVALID_PACK_SIZE" or "INVALID_SCALE_PLU" or "INVALID_BARCODE"
                or "INVALID_SCALE_PREFIX"
                => Invalid(outcome.Message ?? outcome.Code, outcome.Code),
            _ => Conflict(outcome.Message ?? outcome.Code, outcome.Code),
        };

    // ---- Patron: barkod/PLU ile tek ürün hızlı fiyat değiştirme (provisioning'den farklı guard) ----

    /// <summary>Tek ürünün satış fiyatı + bilgisi (Patron anlık fiyat görünümü). Provisioning
    /// guard'ı yok; sadece ürünün varlığı.</summary>
    public static async Task<PatronProductPriceInfo?> PatronGetProductPriceInfoAsync(
        IDbConnectionFactory factory, AuthenticatedScope scope, string productId, CancellationToken ct)
    {
        // The connection is opened without a transaction, so this read sees only committed data;
        // PatronSetSalePriceAsync therefore calls it after committing.
        using var conn = factory.Create();
        conn.Open();
        // Scope the active branch price override to the same branch the patron mutation writes
        // (PatronSetSalePriceAsync upserts on branch_id=@BranchId). Without this predicate a
        // leftover/seeded cross-branch branch_prices row could win the COALESCE / ORDER BY
        // logic below and send the patron UI a price that isn't the one its mutations update.
        return await conn.QuerySingleOrDefaultAsync<PatronProductPriceInfo>(new CommandDefinition("""
            SELECT p.id AS "ProductId", p.name AS "Name", p.unit AS "Unit",
                   COALESCE(bp.sale_price, p.sale_price) AS "SalePriceMinor",
                   p.purchase_price AS "PurchasePriceMinor",
                   COALESCE(bp.row_version, 0) AS "RowVersion",
                   (SELECT pb.barcode FROM product_barcodes pb
                     WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL
                     ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS "PrimaryBarcode",
                   c.name AS "CategoryName"
              FROM products p
              LEFT JOIN branch_prices bp
                ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
              LEFT JOIN categories c ON c.id=p.category_id AND c.tenant_id=p.tenant_id
             WHERE p.id=@ProductId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active
            """, new
        {
            ProductId = productId,
            scope.TenantId,
            scope.BranchId,
        }, cancellationToken: ct));
    }

    /// <summary>Patron hızlı fiyat değiştirme: optimistic lock (expectedVersion vs branch_prices.row_version),
    /// TRANSACTION İÇİNDE branch_prices UPSERT + shelf-label condition status + audit + fiyat geçmişi +
    /// terazi senkron kuyruğu. Ürün bilgisini branch fiyatı yansıyarak geri döner.</summary>
    public static async Task<PatronPriceChangeOutcome> PatronSetSalePriceAsync(
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        AuthenticatedScope scope, string productId,
        long newSalePriceMinor, long expectedVersion, CancellationToken ct)
    {
        // The bounds are checked before any connection is opened: 0 and 100_000_000_000_000 are
        // both accepted, while a negative price or anything larger returns INVALID_SALE_PRICE.
        if (newSalePriceMinor < 0 || newSalePriceMinor > 100_000_000_000_000L)
        {
            return new PatronPriceChangeOutcome(false, "INVALID_SALE_PRICE", null);
        }

        // One timestamp is taken up front, so the price row, shelf-label status, audit, history
        // and scale-sync entries all carry the same time.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Every write below shares this transaction, so a failure anywhere leaves neither the
        // branch price nor its audit, history or sync rows behind.
        using var tx = conn.BeginTransaction();
        try
        {
            // BasePrice is the effective price the branch currently sells at: the branch override
            // if one is live, otherwise the product's central sale price.
            var current = await conn.QuerySingleOrDefaultAsync<CatalogPriceSourceRow>(new CommandDefinition("""
                SELECT p.id AS "ProductId",
                       COALESCE(bp.sale_price, p.sale_price) AS "BasePrice"
                  FROM products p
                  LEFT JOIN branch_prices bp
                    ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
                 WHERE p.id=@ProductId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active
                """, new
            {
                ProductId = productId,
                scope.TenantId,
                scope.BranchId,
            }, transaction: tx, cancellationToken: ct));
            // A product that is missing, deleted, inactive or in another tenant ends the call as
            // PRODUCT_NOT_FOUND before anything is written.
            if (current is null)
            {
                tx.Rollback();
                return new PatronPriceChangeOutcome(false, "PRODUCT_NOT_FOUND", null);
            }

            // With no live override row the query returns nothing, and ExecuteScalarAsync<long>
            // yields 0; this matches the COALESCE(bp.row_version, 0) that
            // PatronGetProductPriceInfoAsync reports, so a client first changing a central-only
            // price sends 0.
            var version = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
                SELECT COALESCE(row_version, 0) FROM branch_prices
                 WHERE product_id=@ProductId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
                """, new { ProductId = productId, scope.TenantId, scope.BranchId }, transaction: tx, cancellationToken: ct));
            // Optimistic lock: if another writer changed the branch row after the client read
            // version 3, the row is now at 4 and this call returns ROW_VERSION_CONFLICT without
            // writing.
            if (version != expectedVersion)
            {
                tx.Rollback();
                return new PatronPriceChangeOutcome(false, "ROW_VERSION_CONFLICT", null);
            }

            // Branch price first, so the shelf-label status below is updated in the same
            // transaction as the price it reflects.
            await UpsertBranchPriceAsync(conn, tx, scope, productId, newSalePriceMinor, now, ct);
            // The previous effective price (override or central) is passed as the old value, so
            // the comparison is against what the branch actually sold at.
            await UpsertShelfLabelStatusOnPriceChangeAsync(
                conn, tx, scope, productId, current.BasePrice, newSalePriceMinor, now, ct);
            // Both audit snapshots record the branch id as scope, matching the branch_prices row
            // that was written.
            await InsertAuditAsync(conn, tx, dialect, scope, "product.price.patron", "Product",
                productId, new
                {
                    SalePriceMinor = current.BasePrice,
                    Scope = scope.BranchId,
                }, new
                {
                    SalePriceMinor = newSalePriceMinor,
                    Scope = scope.BranchId,
                }, now, ct);
            // Fiyat geçmişi: branch scope
            await RecordPriceChangeAsync(conn, tx, dialect, scope,
                productId, "", PriceScopeBranch,
                PatronBulkPriceKindSale,
                current.BasePrice, newSalePriceMinor, null, PriceSourcePatron, now, ct);
            // satış (branch) fiyatı değişti → o şubenin raf etiket terazisine yeniden senkron
            // (purchase değişince değişmez; "purchase not synced"). Aynı tx.
            await ScaleSyncHooks.EnqueueFullSyncForProductsAsync(
                conn, tx, scope.TenantId, scope.BranchId, new[] { productId }, scope.UserId, now, ct);

            // Commit comes before the re-read, because PatronGetProductPriceInfoAsync uses its own
            // connection and would otherwise still see the old price.
            tx.Commit();
            // The returned info can be null if the product disappeared between commit and read;
            // the outcome is still a success.
            var updated = await PatronGetProductPriceInfoAsync(factory, scope, productId, ct);
            return new PatronPriceChangeOutcome(true, CoreOk, updated);
        }
        catch
        {
            // Any exception from the writes rolls back everything and is rethrown to the caller
            // unchanged.
            tx.Rollback();
            throw;
        }
    }

    // ---- Patron: birden fazla seçili ürünün fiyatını tek seferde yüzdeyle/tutarla değiştirme ----

    public static bool IsPatronBulkPriceKind(string priceKind)
        => priceKind is PatronBulkPriceKindSale or PatronBulkPriceKindPurchase;

    /// <summary>
    /// Any kind other than purchase reads the branch's effective sale price; purchase reads only
    /// the central purchase_price, since there is no branch purchase override.
    /// </summary>
    private static string PatronBulkPriceBaseSql(string priceKind)
        => priceKind switch
        {
            not PatronBulkPriceKindPurchase => """
                SELECT p.id AS "ProductId", p.name AS "Name",
                       COALESCE(bp.sale_price, p.sale_price) AS "BasePrice"
                  FROM products p
                  LEFT JOIN branch_prices bp
                    ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
                 WHERE p.tenant_id=@TenantId AND p.id IN @ProductIds AND p.deleted_at IS NULL AND p.is_active
                """,
            _ => """
                SELECT p.id AS "ProductId", p.name AS "Name", p.purchase_price AS "BasePrice"
                  FROM products p
                 WHERE p.tenant_id=@TenantId AND p.id IN @ProductIds AND p.deleted_at IS NULL AND p.is_active
                """,
        };

    /// <summary>
    /// Parametreli IN (...) limitine takılmamak için blok blok okur. Dönen temel fiyat
    /// priceKind="purchase" ise merkez alış fiyatı (şubeye özel alış fiyatı yok); aksi halde
    /// şubedeki etkin satış fiyatı (branch override yoksa merkez).
    /// </summary>
    private static async Task<List<PatronBulkPriceRow>> ReadPatronBulkPriceRowsAsync(
        IDbConnection conn, AuthenticatedScope scope, IReadOnlyList<string> productIds,
        string priceKind, CancellationToken ct)
    {
        // Ids are de-duplicated with ordinal comparison before querying, so a product listed twice
        // yields one row. Ids that match no active product yield no row at all, so the result can
        // be shorter than the input.
        var rows = new List<PatronBulkPriceRow>(productIds.Count);
        // Each block of at most 1000 ids is expanded into the IN list as separate parameters,
        // which keeps a single statement within parameter limits; 2500 ids make three queries of
        // 1000, 1000 and 500.
        foreach (var block in productIds.Distinct(StringComparer.Ordinal).Chunk(1000))
        {
            // Rows are read without a transaction, so bulk apply computes targets from committed
            // prices taken before any of its chunks start writing.
            rows.AddRange(await conn.QueryAsync<PatronBulkPriceRow>(new CommandDefinition(
                PatronBulkPriceBaseSql(priceKind), new
                {
                    scope.TenantId,
                    scope.BranchId,
                    ProductIds = block,
                }, cancellationToken: ct)));
        }
        return rows;
    }

    /// <summary>
    /// The preview reads the same base prices and applies the same formula as
    /// PatronApplyBulkPriceAsync but writes nothing, and it lists products whose price would not
    /// change or would fall outside the allowed range.
    /// </summary>
    public static async Task<IReadOnlyList<PatronBulkPricePreviewLine>> PatronPreviewBulkPriceAsync(
        IDbConnectionFactory factory, AuthenticatedScope scope, IReadOnlyList<string> productIds,
        string method, decimal value, string rounding, CancellationToken ct,
        string priceKind = PatronBulkPriceKindSale)
    {
        using var conn = factory.Create();
        conn.Open();
        var rows = await ReadPatronBulkPriceRowsAsync(conn, scope, productIds, priceKind, ct);
        // Hesaplama AYNI temel üzerinden (priceKind'e göre etkin satış VEYA alış fiyatı).
        var lines = new List<PatronBulkPricePreviewLine>(rows.Count);
        foreach (var row in rows)
        {
            var productName = row.Name;
            var productId = row.ProductId;
            var oldPrice = row.BasePrice;
            // Unknown method names throw here, so an invalid request fails the preview instead of
            // returning lines.
            var newPrice = ApplyBulkPriceMethod(oldPrice, method, value, rounding);
            // The difference is in minor units and the percentage is rounded to two places: 1000
            // going to 1100 gives a difference of 100 and 10.00. A zero old price reports 0% so
            // that it is never divided by zero.
            lines.Add(new PatronBulkPricePreviewLine(
                productId, productName, oldPrice, newPrice,
                newPrice - oldPrice,
                oldPrice == 0 ? 0m : (decimal.Round((decimal)(newPrice - oldPrice) / oldPrice * 100m, 2))));
        }
        return lines;
    }

    /// <summary>
    /// Seçili ürünlerin fiyatını yönteme ve yuvarlamaya göre yeniden hesaplar ve BLOK BLOK uygular —
    /// her blok KENDİ transaction'ı. priceKind="sale" — şube satış fiyatı (branch_prices override);
    /// priceKind="purchase" — merkez alış fiyatı (şubeye özel alış fiyatı yok). Aynı command_id ile
    /// daha önce uygulanmış ürünler ve fiyatı değişmeyecek ürünler atlanır.
    /// </summary>
    public static async Task<int> PatronApplyBulkPriceAsync(
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        AuthenticatedScope scope, IReadOnlyList<string> productIds,
        string method, decimal value, string rounding, CancellationToken ct,
        string priceKind = PatronBulkPriceKindSale)
    {
        // Unlike the preview and the base-price query, apply rejects any kind other than sale or
        // purchase before touching the database.
        if (!IsPatronBulkPriceKind(priceKind))
        {
            throw new InvalidOperationException("Bilinmeyen toplu fiyat türü: " + priceKind);
        }

        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The scope is held for the rest of the method because it is disposed only when the method
        // exits.
        using var tempInMemory = Data.SqliteTempStoreInMemoryScope.Enter(conn);
        // Base prices are read once, up front, so every chunk works from the same snapshot even
        // though earlier chunks have already committed.
        var rows = await ReadPatronBulkPriceRowsAsync(conn, scope, productIds, priceKind, ct);
        // Aynı komut (command_id) ile önceden uygulanmış ürünler tekrar işlenmez.
        var commandId = CloudSync.Outbox.OutboxCausation.CurrentCausationId;
        // Without an ambient causation id nothing is treated as already applied. With one,
        // products whose history already holds that command id for this price kind are skipped, so
        // replaying the same command does not apply the change twice.
        var alreadyApplied = commandId is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : (await conn.QueryAsync<string>(new CommandDefinition("""
                SELECT product_id FROM product_price_history
                 WHERE tenant_id=@TenantId AND command_id=@CommandId AND price_kind=@PriceKind
                """, new { scope.TenantId, CommandId = commandId, PriceKind = priceKind == PatronBulkPriceKindPurchase ? PatronBulkPriceKindPurchase : PatronBulkPriceKindSale },
                cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
        // Geçersiz aralıktaki veya değişmeyen fiyatlı ürünü atla.
        var targets = new List<(string ProductId, long OldPrice, long NewPrice)>(rows.Count);
        // Targets are filtered before any transaction is opened, so skipped products never count
        // toward the partial-failure totals.
        foreach (var row in rows)
        {
            if (alreadyApplied.Contains(row.ProductId)) continue;
            var oldPrice = row.BasePrice;
            var newPrice = ApplyBulkPriceMethod(oldPrice, method, value, rounding);
            // A result outside 0..100_000_000_000_000 or equal to the old price is dropped; a 5%
            // rise on a price of 10 rounds back to 10 and is skipped.
            if (newPrice < 0L || newPrice > 100_000_000_000_000L || newPrice == oldPrice) continue;
            targets.Add((row.ProductId, oldPrice, newPrice));
        }

        var updated = 0;
        // Blok işleme: 1000 ürün tek transaction'a yığılmaz.
        foreach (var chunk in targets.Chunk(BulkPriceChunkSize))
        {
            // Each chunk has its own transaction, so an error rolls back only the current chunk
            // and leaves earlier chunks committed.
            using var tx = conn.BeginTransaction();
            var chunkUpdated = 0;
            try
            {
                foreach (var (productId, oldPrice, newPrice) in chunk)
                {
                    // Purchase changes go through the central core path, while sale changes write
                    // the branch override directly, mirroring PatronSetSalePriceAsync.
                    if (priceKind == PatronBulkPriceKindPurchase)
                    {
                        // Alış fiyatı MERKEZ (şubeye özel alış override'ı yok) — çekirdek yol.
                        var outcome = await ChangeProductPriceCoreAsync(conn, tx, dialect, scope,
                            productId, "", PriceScopeCentral, PatronBulkPriceKindPurchase,
                                newPrice, null, PriceSourcePatron, now, ct);
                        if (!outcome.Success)
                        {
                            // A product that vanished after the initial read is skipped without
                            // counting; any other core failure aborts the whole chunk.
                            if (outcome.Code == "PRODUCT_NOT_FOUND") continue;
                            throw new InvalidOperationException("Alış fiyatı güncellenemedi (" + outcome.Code + "): " + outcome.Message);
                        }
                        await InsertAuditAsync(conn, tx, dialect, scope, "product.price.patron.bulk",
                            "Product", productId, new
                            {
                                SalePriceMinor = oldPrice,
                                PriceKind = priceKind,
                                Scope = PriceScopeCentral,
                            }, new
                            {
                                SalePriceMinor = newPrice,
                                PriceKind = priceKind,
                                Scope = PriceScopeCentral,
                                Method = method,
                                Value = value,
                                Rounding = rounding,
                            }, now, ct);
                        // Counted only after the core change and its audit row are both written in
                        // this chunk's transaction.
                        chunkUpdated++;
                    }
                    else
                    {
                        // Same write order as the single-product path: branch price, then
                        // shelf-label status, audit and history.
                        await UpsertBranchPriceAsync(conn, tx, scope, productId, newPrice, now, ct);
                        await UpsertShelfLabelStatusOnPriceChangeAsync(
                            conn, tx, scope, productId, oldPrice, newPrice, now, ct);
                        await InsertAuditAsync(conn, tx, dialect, scope, "product.price.patron.bulk",
                            "Product", productId, new
                            {
                                SalePriceMinor = oldPrice,
                                Scope = scope.BranchId,
                                PriceKind = priceKind,
                            }, new
                            {
                                SalePriceMinor = newPrice,
                                Scope = scope.BranchId,
                                PriceKind = priceKind,
                                Method = method,
                                Value = value,
                                Rounding = rounding,
                            }, now, ct);
                        // Fiyat geçmişi: branch scope
                        await RecordPriceChangeAsync(conn, tx, dialect, scope,
                            productId, "", PriceScopeBranch, PatronBulkPriceKindSale,
                            oldPrice, newPrice, null, PriceSourcePatron, now, ct,
                            false);
                        // Counts accumulate per chunk and are added to the total only after
                        // commit, so a rolled-back chunk is never reported as updated.
                        chunkUpdated++;
                    }
                }

                // Commit happens once per chunk, after every product in it has been written.
                tx.Commit();
            }
            catch (Exception ex)
            {
                // If the first chunk fails, nothing has been committed and the original exception
                // is rethrown as-is. After that, the partial exception reports committed products
                // and the rest, including the failed chunk: with 250 targets and chunk two failing
                // after 100, it reports 100 and 150.
                tx.Rollback();
                // Önceki bloklar zaten commit edildiyse kısmi uygulamayı bildir.
                if (updated == 0) throw;
                throw new BulkPricePartialException(updated, targets.Count - updated, ex);
            }
            // Added only after the chunk has committed.
            updated += chunkUpdated;
        }
        // Returns the number of products whose new price was committed; skipped and vanished
        // products are not counted.
        return updated;
    }

    /// <summary>
    /// Works in minor units: 1234 with percent_increase 10 gives 1357.4. Rounding then gives
    /// nearest_050 → 1350, nearest_1 → 1400, ends_90 → 1390, ends_99 → 1399 and the default → 1357.
    /// </summary>
    private static long ApplyBulkPriceMethod(long basePrice, string method, decimal value, string rounding)
    {
        // The amount methods add or subtract the value directly in minor units, and set_exact
        // ignores the base price entirely.
        var raw = method switch
        {
            "percent_increase" => basePrice * (1m + value / 100m),
            "percent_decrease" => basePrice * (1m - value / 100m),
            "amount_increase" => basePrice + value,
            "amount_decrease" => basePrice - value,
            "set_exact" => value,
            _ => throw new InvalidOperationException("Bilinmeyen toplu fiyat yöntemi: " + method),
        };
        // nearest_050 and nearest_1 round to multiples of 50 and 100 minor units with halves going
        // away from zero. ends_90 and ends_99 keep the whole-unit floor and set the ending, so
        // 1395 becomes 1390, below the raw value.
        raw = rounding switch
        {
            "nearest_050" => decimal.Round(raw / 50m, 0, MidpointRounding.AwayFromZero) * 50m,
            "nearest_1" => decimal.Round(raw / 100m, 0, MidpointRounding.AwayFromZero) * 100m,
            "ends_90" => Math.Floor(raw / 100m) * 100m + 90m,
            "ends_99" => Math.Floor(raw / 100m) * 100m + 99m,
            _ => decimal.Round(raw, 0, MidpointRounding.AwayFromZero),
        };
        // A negative result, as when amount_decrease exceeds the base, is clamped to 0. A value
        // beyond the long range throws OverflowException from ToInt64.
        return decimal.ToInt64(Math.Max(0m, raw));
    }

    /// <summary>
    /// This overload infers the dialect from the factory type: PostgresConnectionFactory selects
    /// Postgres, and any other factory selects Sqlite.
    /// </summary>
    public static Task UpdatePurchasePricesIfChangedAsync(
        IDbConnectionFactory factory,
        AuthenticatedScope scope,
        TimeProvider clock,
        IReadOnlyList<(string ProductId, long UnitCostMinor)> lines,
        CancellationToken ct)
        => UpdatePurchasePricesIfChangedAsync(
            factory,
            factory is PostgresConnectionFactory ? SqlDialect.Postgres : SqlDialect.Sqlite,
            scope,
            clock,
            lines,
            ct);

    public static async Task UpdatePurchasePricesIfChangedAsync(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthenticatedScope scope,
        TimeProvider clock,
        IReadOnlyList<(string ProductId, long UnitCostMinor)> lines,
        CancellationToken ct)
    {
        // One connection is reused for every line, but each line gets its own transaction below.
        using var conn = factory.Create();
        conn.Open();
        var now = clock.GetUtcNow();

        // Her satır kendi transaction'ında işlenir.
        foreach (var (productId, unitCostMinor) in lines)
        {
            // Committing per line means an exception on the third line leaves the first two
            // updated and stops processing, so the remaining lines are not attempted.
            using var tx = conn.BeginTransaction();
            try
            {
                // A single-element list lets the per-line path reuse the same compare, update,
                // event and history logic that supply flows run inside their own transaction.
                await UpdatePurchasePricesInTransactionAsync(
                    conn,
                    tx,
                    dialect,
                    scope,
                    [(productId, unitCostMinor)],
                    now,
                    ct);
                // Only this line's update, event and history row are committed here.
                tx.Commit();
            }
            catch
            {
                // The failing line is rolled back and the exception propagates, ending the loop.
                tx.Rollback();
                throw;
            }
        }
    }

    /// <summary>Aktif tedarik akışının tx'inde alış fiyatı senkronu (aynı tx'e bindirir, commit yapmaz).
    /// Yalnız değer gerçekten değiştiğinde purchase_price güncellenir; her gerçek değişiklik için ürün
    /// event'i ve fiyat geçmişi satırı yazılır.</summary>
    public static async Task UpdatePurchasePricesInTransactionAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        AuthenticatedScope scope,
        IReadOnlyList<(string ProductId, long UnitCostMinor)> lines,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Runs entirely on the caller's transaction and never commits, so the caller decides
        // whether these price updates persist.
        foreach (var (productId, unitCostMinor) in lines)
        {
            // The old value is read before the update so the history row can show it; it is null
            // when no live product matches.
            var oldPrice = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT purchase_price FROM products WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { ProductId = productId, scope.TenantId }, transaction: tx, cancellationToken: ct));
            // The inequality in the WHERE clause makes an unchanged price a no-op, so row_version
            // and updated_at move only on a real change.
            var changed = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE products
                   SET purchase_price=@UnitCostMinor, updated_at=@Now, row_version=row_version+1
                 WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL
                   AND purchase_price <> @UnitCostMinor
                """, new
            {
                ProductId = productId,
                scope.TenantId,
                UnitCostMinor = unitCostMinor,
                Now = now,
            }, transaction: tx, cancellationToken: ct));
            // A count of 1 means exactly one live product row took the new price; 0 skips the
            // event and the history row.
            if (changed == 1)
            {
                // The event is built after the update, so its payload already carries the new
                // purchase price, and its version becomes the history row's event id.
                var eventId = await EmitProductEventAsync(conn, tx, dialect, scope, productId, "ProductUpdated", now, ct);
                // The history row is marked central scope and purchase kind, matching the
                // products-level column that was changed.
                await RecordPriceChangeAsync(conn, tx, dialect, scope,
                    productId, "", PriceScopeCentral, PatronBulkPriceKindPurchase,
                    oldPrice, unitCostMinor, eventId, PriceSourcePatron, now, ct,
                    false);
            }
        }
    }
}
