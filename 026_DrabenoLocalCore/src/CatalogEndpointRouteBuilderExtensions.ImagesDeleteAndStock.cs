/*
 * Serves the catalog's product image, product delete, scale PLU suggestion, warehouse list and
 * stock movement endpoints, each tenant-scoped through the claims-derived AuthenticatedScope. The
 * write handlers share one order: validate input, open a connection and transaction, re-read the
 * product row, then update it, write audit and shared image store rows, and commit. Local disk
 * files and scale signals are touched only after the commit, so a failed transaction never changes
 * disk state. Any exception rolls the transaction back and is rethrown, while expected failures
 * return error results carrying a Turkish message and an error code.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Catalog.ImageMatching;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.DataManagement;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Scale.PriceLabel;
using Drabeno.LocalCore.Warehouses;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.V.Catalog.Models;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Replaces a product's image and returns the new file name. The old path is read first because
    /// it feeds both the audit "before" value and the removal of the old image from the shared
    /// store and from disk.
    /// </summary>
    private static async Task<IResult> UploadProductImageAsync(
        string id,
        UploadCatalogProductImageRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        // A null id stays null here and is left for IsPersistedId to reject along with malformed
        // ids.
        var productId = id?.Trim();
        if (!IsPersistedId(productId))
        {
            return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
        }

        // Trimming and lower-casing make " .PNG" and ".png" hit the same key. The dictionary value
        // is the content type later handed to the shared store, and GetProductImageAsync looks up
        // the same keys.
        var extension = request.Extension?.Trim().ToLowerInvariant();
        if (extension is null || !AllowedImageExtensions.TryGetValue(extension, out _))
        {
            return Invalid(
                "Desteklenmeyen görsel türü. İzin verilenler: jpg, jpeg, png, webp.",
                "INVALID_IMAGE_EXTENSION");
        }

        byte[] bytes;
        try
        {
            // Only FormatException is mapped to INVALID_IMAGE_DATA; the byte count is checked only
            // after decoding succeeds.
            bytes = Convert.FromBase64String(request.Base64);
        }
        catch (FormatException)
        {
            return Invalid("Görsel verisi geçerli bir base64 içeriği değil.", "INVALID_IMAGE_DATA");
        }

        // An empty payload is rejected under the same IMAGE_TOO_LARGE code as an oversized one.
        if (bytes.Length == 0 || bytes.Length > MaxImageSourceBytes)
        {
            return Invalid("Görsel dosyası çok büyük (üst sınır 2 MB).", "IMAGE_TOO_LARGE");
        }

        var scope = AuthenticatedScope.From(user);
        // One timestamp is reused for the ULID, updated_at, the store row and the audit entry, so
        // they all agree.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The lookup runs inside the transaction and excludes soft-deleted rows, so a deleted
            // product gives 404 rather than a new image.
            var current = await conn.QuerySingleOrDefaultAsync<CatalogProductImageLookupRow>(new CommandDefinition(
                """
                SELECT id AS "Id", image_path AS "ImagePath" FROM products
                 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { Id = productId, scope.TenantId },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);
            if (current is null)
            {
                return Rollback(tx, Results.NotFound(new { error = "Ürün bulunamadı.", errorCode = "PRODUCT_NOT_FOUND" }));
            }

            // Each upload gets a fresh time-based ULID name, so the new image never overwrites the
            // old one, which is removed separately below. GetProductImageAsync only serves names
            // whose stem has this 26-character shape.
            var fileName = Ulid.NewUlid(now) + extension;

            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE products
                   SET image_path=@ImagePath, updated_at=@Now
                 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { ImagePath = fileName, Now = now, Id = productId, scope.TenantId },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // Görsel, yazmanın kendi işleminde paylaşılan mağazaya alınır.
            await SharedImageStore.SaveAsync(
                    conn, tx, "product", scope.TenantId,
                    fileName, AllowedImageExtensions[extension], bytes, now, ct)
                .ConfigureAwait(false);

            await InsertAuditAsync(conn, tx, dialect, scope, "product.upload_image", "Product", productId,
                    new { current.ImagePath },
                    new { ImagePath = fileName }, now, ct)
                .ConfigureAwait(false);

            // The old image is removed from the shared store in the same transaction, so a failure
            // before commit leaves it in place.
            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                await SharedImageStore.DeleteAsync(
                        conn, tx, "product", scope.TenantId, current.ImagePath, ct)
                    .ConfigureAwait(false);
            }

            // Commit comes before any file work, so disk writes follow only persisted state.
            tx.Commit();

            // The local copy for the new name is written only after commit, and the old local file
            // is removed after that. A product that had no image skips both removals.
            SharedImageStore.TryWriteCache(appDataPaths.ProductImagesDirectory, fileName, bytes);
            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                DeleteProductImageFileIfExists(appDataPaths, current.ImagePath);
            }

            return Results.Ok(new { ImagePath = fileName });
        }
        catch
        {
            // A bare catch covers cancellation too, and the rethrow keeps the original exception
            // for the caller.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Removes a product's image and returns 204. It follows the upload sequence, but sets
    /// image_path to NULL and writes no new file. An empty old path skips both the store removal
    /// and the disk removal.
    /// </summary>
    private static async Task<IResult> ClearProductImageAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        var productId = id?.Trim();
        if (!IsPersistedId(productId))
        {
            return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await conn.QuerySingleOrDefaultAsync<CatalogProductImageLookupRow>(new CommandDefinition(
                """
                SELECT id AS "Id", image_path AS "ImagePath" FROM products
                 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { Id = productId, scope.TenantId },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);
            if (current is null)
            {
                return Rollback(tx, Results.NotFound(new { error = "Ürün bulunamadı.", errorCode = "PRODUCT_NOT_FOUND" }));
            }

            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE products
                   SET image_path=NULL, updated_at=@Now
                 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { Now = now, Id = productId, scope.TenantId },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            await InsertAuditAsync(conn, tx, dialect, scope, "product.clear_image", "Product", productId,
                    new { current.ImagePath },
                    new { ImagePath = (string?)null }, now, ct)
                .ConfigureAwait(false);

            // The store removal stays inside the transaction so it rolls back with the row update
            // if a later step fails.
            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                await SharedImageStore.DeleteAsync(
                        conn, tx, "product", scope.TenantId, current.ImagePath, ct)
                    .ConfigureAwait(false);
            }

            tx.Commit();

            // Disk cleanup runs after commit and cannot fail the request, because
            // DeleteProductImageFileIfExists absorbs IOException.
            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                DeleteProductImageFileIfExists(appDataPaths, current.ImagePath);
            }

            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft-deletes a product and cleans up what depends on it. Misc and online placeholder
    /// products return 409 before anything is written. Inside one transaction it marks the row
    /// deleted, emits a deactivation event, cascades over foreign keys, drops stock snapshots,
    /// audits, removes the stored image and queues full scale syncs. Signals and disk cleanup
    /// happen after commit.
    /// </summary>
    private static async Task<IResult> DeleteProductAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        ScaleSyncQueueSignal scaleSignal,
        CancellationToken ct)
    {
        var productId = id?.Trim();
        if (!IsPersistedId(productId))
        {
            return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // This lookup also reads the two system-product flags that block deletion.
            var current = await conn.QuerySingleOrDefaultAsync<CatalogProductImageLookupRow>(new CommandDefinition(
                """
                SELECT id AS "Id", image_path AS "ImagePath", is_misc_product AS "IsMiscProduct",
                       is_online_placeholder AS "IsOnlinePlaceholder" FROM products
                 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """,
                new { Id = productId, scope.TenantId },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);
            if (current is null)
            {
                return Rollback(tx, Results.NotFound(new { error = "Ürün bulunamadı.", errorCode = "PRODUCT_NOT_FOUND" }));
            }

            if (current.IsMiscProduct)
            {
                return Rollback(tx, Results.Conflict(new { error = "Muhtelif ürün silinemez.", errorCode = "MISC_PRODUCT_UNDELETABLE" }));
            }

            // Eşlenmemiş Online ürünü salt okunur sistem ürünüdür; silinemez.
            if (current.IsOnlinePlaceholder)
            {
                return Rollback(tx, Results.Conflict(new
                {
                    error = "Online ürün (eşlenmemiş) sistem ürünüdür; değiştirilemez ve silinemez.",
                    errorCode = "ONLINE_PLACEHOLDER_READONLY"
                }));
            }

            // The row stays in the table: is_active=0 and deleted_at hide it from every lookup
            // filtered on deleted_at IS NULL. row_version is bumped so holders of the old version
            // see a change. The deleted_at filter is not repeated here because the row was just
            // confirmed live in this transaction.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE products SET is_active=0, deleted_at=@Now, updated_at=@Now, row_version=row_version + 1
                 WHERE id=@Id AND tenant_id=@TenantId
                """,
                new { Id = productId, scope.TenantId, Now = now },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            // The ProductDeactivated event is written on the same connection and transaction, so
            // it commits or rolls back with the delete.
            await EmitProductEventAsync(conn, tx, dialect, scope, productId, "ProductDeactivated", now, ct).ConfigureAwait(false);

            // Silinen ürünü taşıyan her otomatik senkron terazi tam senkronizasyona alınır.
            var affectedScaleIds = await ScaleSyncHooks
                .AutoSyncScaleIdsForProductsAsync(conn, tx, scope.TenantId, [productId], ct)
                .ConfigureAwait(false);

            // Foreign key edges are loaded on every call through the dialect. The cascade filter
            // is raw SQL with quoted column names, so it uses the same Id and TenantId parameter
            // names as the anonymous object.
            var edges = await ForeignKeyCascade.LoadEdgesAsync(conn, tx, dialect, ct).ConfigureAwait(false);
            await ForeignKeyCascade.CascadeDeleteAsync(
                    conn, tx, edges, "products",
                    "\"id\"=@Id AND \"tenant_id\"=@TenantId",
                    new { Id = productId, scope.TenantId },
                    ProductDeleteNullOutTables,
                    ct)
                .ConfigureAwait(false);

            // Stock snapshots for the product are removed explicitly, which also drops it from the
            // warehouse product counts and stock values.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM stock_snapshots WHERE tenant_id=@TenantId AND product_id=@Id",
                new { Id = productId, scope.TenantId },
                transaction: tx,
                cancellationToken: ct)).ConfigureAwait(false);

            await InsertAuditAsync(conn, tx, dialect, scope, "product.delete", "Product", productId,
                    null, null, now, ct)
                .ConfigureAwait(false);

            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                await SharedImageStore.DeleteAsync(
                        conn, tx, "product", scope.TenantId, current.ImagePath, ct)
                    .ConfigureAwait(false);
            }

            // The full-sync requests are queued inside the transaction. The returned ids are the
            // ones signalled after commit.
            var fullSyncScaleIds = await ScaleSyncHooks
                .EnqueueFullSyncForScalesAsync(conn, tx, scope.TenantId, scope.BranchId, affectedScaleIds, scope.UserId, now, ct)
                .ConfigureAwait(false);

            tx.Commit();

            // Signalling only after commit means a woken sync worker never acts on queue rows that
            // could still roll back.
            await ScaleSyncHooks.SignalAsync(scaleSignal, fullSyncScaleIds, ct).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                DeleteProductImageFileIfExists(appDataPaths, current.ImagePath);
            }

            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Serves a product image by file name for the caller's tenant. If the shared store returns the
    /// content in memory it is sent as raw bytes. Otherwise a local copy is used, as a thumbnail
    /// when one can be made.
    /// </summary>
    private static async Task<IResult> GetProductImageAsync(
        string fileName,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IAppDataPaths appDataPaths,
        CancellationToken ct)
    {
        // A null name becomes empty. Path.GetExtension keeps the leading dot, for example "x.png"
        // gives ".png".
        var name = fileName?.Trim() ?? string.Empty;
        var ext = Path.GetExtension(name).ToLowerInvariant();
        // Yalnızca tam 26 ASCII harf/rakam + izinli uzantı kabul edilir.
        var stem = name.Length > ext.Length ? name[..^ext.Length] : string.Empty;
        // Rejects any name without a stem. For "abc.png" the stem "abc" has 3 characters, so the
        // result is 404, and ".png" leaves an empty stem, also 404. A slash or dot in the stem
        // fails the letter-or-digit check, so only a bare file name reaches Path.Combine.
        if (stem.Length != 26 || !stem.All(char.IsAsciiLetterOrDigit) || !AllowedImageExtensions.TryGetValue(ext, out var contentType))
        {
            return Results.NotFound();
        }

        var scope = AuthenticatedScope.From(user);
        // The lookup is keyed by tenant and file name only, and it may place a copy in
        // ProductImagesDirectory.
        var availability = await SharedImageStore
            .EnsureLocalCopyAsync(factory, "product", scope.TenantId, appDataPaths.ProductImagesDirectory, name, ct)
            .ConfigureAwait(false);
        if (!availability.Found)
        {
            return Results.NotFound();
        }

        // In-memory content is returned as is, with the extension's content type and no thumbnail.
        if (availability.MemoryContent is not null)
        {
            return Results.Bytes(availability.MemoryContent, contentType);
        }

        // Yerel kopya; küçük resim üretilemezse dosyanın kendisi sunulur.
        var filePath = Path.Combine(appDataPaths.ProductImagesDirectory, name);
        // The cache key is prefixed with "PRODUCT:" so it stays apart from other image kinds that
        // share the thumbnail cache directory.
        var thumb = await ImageThumbnailCache
            .TryGetOrCreateAsync(filePath, appDataPaths.ThumbnailCacheDirectory, "PRODUCT:" + name, ct)
            .ConfigureAwait(false);
        return thumb is not null
            ? Results.File(thumb.Value.Item1, thumb.Value.Item2)
            : Results.File(filePath, contentType);
    }

    /// <summary>
    /// Removes a local image file after a commit. Only IOException is absorbed, so a file left on
    /// disk does not fail an update that has already committed.
    /// </summary>
    private static void DeleteProductImageFileIfExists(IAppDataPaths appDataPaths, string fileName)
    {
        try
        {
            var target = Path.Combine(appDataPaths.ProductImagesDirectory, fileName);
            if (File.Exists(target))
            {
                File.Delete(target);
            }
        }
        catch (IOException)
        {
            // Eski görsel diskte asılı kalsa bile güncelleme başarısız olmamalı.
        }
    }

    private static async Task<IResult> GetNextScalePluAsync(
        int? maxDigits,
        string? prefix,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        // Digits default to 5 and are clamped to 1..9: 12 becomes 9, 0 becomes 1, and null becomes
        // 5.
        var digits = Math.Clamp(maxDigits ?? 5, 1, 9);
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // An explicit prefix takes precedence. A blank or missing one falls back to the tenant
        // default, and either one must pass IsValidPrefix.
        var effectivePrefix = NormalizeOptional(prefix)
            ?? await WeightedProductBarcodeSettingsEndpoints.GetDefaultPrefixAsync(conn, null, scope.TenantId, ct).ConfigureAwait(false);
        if (!WeightedProductBarcode.IsValidPrefix(effectivePrefix))
        {
            return Invalid("Terazi öneki tam 2 rakam olmalıdır.", "INVALID_SCALE_PREFIX");
        }

        // These reads pass a null transaction, and the sequence is only peeked. The highest
        // numeric value is seeded into the allocator for the chosen digit count.
        var highestNumeric = await ScalePluSequence.PeekAsync(conn, null, scope.TenantId, ct).ConfigureAwait(false);
        var allocator = await ScalePluAllocator
            .LoadAsync(conn, null, scope.TenantId, digits, ct, highestNumeric)
            .ConfigureAwait(false);
        var plu = allocator.Next();
        if (plu is null)
        {
            return Conflict("Bu terazi prefixi için kullanılabilir PLU numarası kalmadı.", "SCALE_PLU_EXHAUSTED");
        }

        // A barcode preview is built only for 5 digits or fewer. If TryGenerate fails, the PLU is
        // still returned with 200, and the normalized PLU and barcode are null.
        WeightedProductBarcode.Result? barcode = digits <= 5
            && WeightedProductBarcode.TryGenerate(effectivePrefix, plu, out var generated, out _, out _)
            ? generated
            : null;

        return Results.Ok(new
        {
            plu,
            allocatedDigits = digits,
            weightedPrefix = effectivePrefix,
            normalizedPlu = barcode?.NormalizedPlu,
            weightedBarcode = barcode?.Barcode
        });
    }

    /// <summary>
    /// Builds a create outcome that carries only the error result and a false flag.
    /// </summary>
    private static CatalogProductCreateOutcome Failed(IResult result)
    {
        return new CatalogProductCreateOutcome(null, false, result, null, null);
    }

    /// <summary>
    /// Lists the branch's non-deleted warehouses, the default one first and then by name, with
    /// stock figures. ProductCount counts distinct live products with a nonzero snapshot quantity.
    /// StockValue sums quantity times purchase price divided by 1000 over all live snapshots:
    /// quantity 2500 at price 400 adds 1000. It is 0 when there are none. LastCountAt is the latest
    /// COUNT_ADJUST movement as text, or null.
    /// </summary>
    private static async Task<IResult> GetWarehousesAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var items = await SafeListQuery.QueryListSafeAsync<CatalogWarehouseRow>(conn, new CommandDefinition(
            """
            SELECT w.id AS "Id",
                   w.code AS "Code",
                   w.name AS "Name",
                   w.is_default AS "IsDefault",
                   w.warehouse_type AS "WarehouseType",
                   w.is_active AS "IsActive",
                   (SELECT COUNT(DISTINCT ss.product_id)
                      FROM stock_snapshots ss
                      JOIN products p
                        ON p.id=ss.product_id
                       AND p.tenant_id=ss.tenant_id
                       AND p.deleted_at IS NULL
                     WHERE ss.tenant_id=w.tenant_id
                       AND ss.branch_id=w.branch_id
                       AND ss.warehouse_id=w.id
                       AND ss.quantity<>0) AS "ProductCount",
                   COALESCE((SELECT SUM((ss.quantity * p.purchase_price) / 1000)
                               FROM stock_snapshots ss
                               JOIN products p
                                 ON p.id=ss.product_id
                                AND p.tenant_id=ss.tenant_id
                                AND p.deleted_at IS NULL
                              WHERE ss.tenant_id=w.tenant_id
                                AND ss.branch_id=w.branch_id
                                AND ss.warehouse_id=w.id), 0) AS "StockValue",
                   CAST((SELECT MAX(sm.occurred_at)
                      FROM stock_movements sm
                     WHERE sm.tenant_id=w.tenant_id
                       AND sm.branch_id=w.branch_id
                       AND sm.warehouse_id=w.id
                       AND sm.movement_type='COUNT_ADJUST') AS TEXT) AS "LastCountAt",
                   w.row_version AS "RowVersion"
              FROM warehouses w
             WHERE w.tenant_id=@TenantId
               AND w.branch_id=@BranchId
               AND w.deleted_at IS NULL
             ORDER BY w.is_default DESC, w.name
            """,
            new { scope.TenantId, scope.BranchId },
            cancellationToken: ct)).ConfigureAwait(false);
        return Results.Ok(new { items });
    }

    /// <summary>
    /// Lists recent movements for the warehouse taken from the caller's claims, not from a request
    /// parameter.
    /// </summary>
    private static async Task<IResult> GetStockMovementsAsync(
        int? limit,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The limit defaults to 100 and is clamped: 0 becomes 1, and anything above MaxListSize is
        // cut to it.
        var take = Math.Clamp(limit ?? 100, 1, MaxListSize);
        using var conn = factory.Create();
        conn.Open();
        // The product join has no deleted_at filter, so movements of deleted products still
        // appear. PrimaryBarcode takes the primary barcode first, then the oldest one. The users
        // LEFT JOIN keeps movements that have no user, with a null UserName. sm.id breaks ties
        // between movements with the same timestamp.
        var items = await SafeListQuery.QueryListSafeAsync<CatalogStockMovementRow>(conn, new CommandDefinition(
            """
            SELECT sm.id AS "Id",
                   CAST(sm.occurred_at AS TEXT) AS "OccurredAt",
                   p.name AS "ProductName",
                   (SELECT pb.barcode
                      FROM product_barcodes pb
                     WHERE pb.tenant_id=p.tenant_id
                       AND pb.product_id=p.id
                       AND pb.deleted_at IS NULL
                     ORDER BY pb.is_primary DESC, pb.created_at
                     LIMIT 1) AS "PrimaryBarcode",
                   sm.movement_type AS "MovementType",
                   sm.quantity AS "Quantity",
                   sm.unit AS "Unit",
                   w.name AS "WarehouseName",
                   u.full_name AS "UserName",
                   sm.note AS "Note"
              FROM stock_movements sm
              JOIN products p
                ON p.id=sm.product_id
               AND p.tenant_id=sm.tenant_id
              JOIN warehouses w
                ON w.id=sm.warehouse_id
               AND w.tenant_id=sm.tenant_id
               AND w.branch_id=sm.branch_id
              LEFT JOIN users u
                ON u.id=sm.user_id
               AND u.tenant_id=sm.tenant_id
             WHERE sm.tenant_id=@TenantId
               AND sm.branch_id=@BranchId
               AND sm.warehouse_id=@WarehouseId
             ORDER BY sm.occurred_at DESC, sm.id DESC
             LIMIT @Limit
            """,
            new { scope.TenantId, scope.BranchId, scope.WarehouseId, Limit = take },
            cancellationToken: ct)).ConfigureAwait(false);
        return Results.Ok(new { items });
    }

    /// <summary>
    /// Records a stock movement and returns its new quantity. The Idempotency-Key header, which
    /// must be a ULID, becomes the movement id. A repeat with the same key returns 200 with
    /// duplicate=true instead of 201. All validation runs before the scope is resolved and before
    /// any database work.
    /// </summary>
    private static async Task<IResult> CreateStockMovementAsync(
        CreateCatalogStockMovementRequest request,
        ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var productId = request.ProductId?.Trim();
        var warehouseId = request.WarehouseId?.Trim();
        var movementType = request.MovementType?.Trim().ToUpperInvariant();
        var note = NormalizeOptional(request.Note);
        // A missing header gives an empty string, which goes to the same ULID check.
        var movementId = http.Request.Headers["Idempotency-Key"].ToString();
        if (!Ulid.IsValid(movementId))
        {
            return Invalid("Geçerli bir Idempotency-Key başlığı zorunludur.", "INVALID_IDEMPOTENCY_KEY");
        }

        if (!IsPersistedId(productId))
        {
            return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
        }

        if (!IsPersistedId(warehouseId))
        {
            return Invalid("Depo kimliği geçersiz.", "INVALID_WAREHOUSE_ID");
        }

        if (movementType is null || !MovementTypes.Contains(movementType))
        {
            return Invalid("Stok hareket türü geçersiz.", "INVALID_MOVEMENT_TYPE");
        }

        // long.MinValue is rejected before Math.Abs, which would throw OverflowException on it;
        // short-circuit evaluation keeps that order. A magnitude above 100000000000000 is
        // rejected, so 100000000000001 fails while -100000000000000 passes on to the direction
        // check.
        if (request.Quantity == 0 || request.Quantity == long.MinValue
            || Math.Abs(request.Quantity) > 100000000000000L)
        {
            return Invalid("Stok hareket miktarı sıfır olamaz veya desteklenen aralığı aşamaz.", "INVALID_QUANTITY");
        }

        if (!HasValidMovementDirection(movementType, request.Quantity))
        {
            return Invalid("Stok hareketi miktarının yönü hareket türüyle uyuşmuyor.", "INVALID_MOVEMENT_DIRECTION");
        }

        // The note is trimmed or nulled by NormalizeOptional and then compared against
        // MaxListSize, the same constant that caps list sizes.
        if (note?.Length > MaxListSize)
        {
            return Invalid("Stok hareketi notu 500 karakteri geçemez.", "INVALID_NOTE");
        }

        var scope = AuthenticatedScope.From(user);
        // A reason code is normalized only for WASTE and LOSS. For any other type it is dropped,
        // even if one was supplied.
        var reasonCode = movementType is "WASTE" or "LOSS"
            ? StockWasteReasons.Normalize(request.ReasonCode)
            : null;
        var result = await ExecuteStockMovementCoreAsync(scope, warehouseId, movementId, productId, movementType, request.Quantity, note, factory, dialect, clock, ct, reasonCode).ConfigureAwait(false);
        if (!result.Success)
        {
            // Not-found codes map to 404 and the two quantity-rule codes to 409. Anything else
            // maps to 400, with a generic message and the STOCK_MOVEMENT_FAILED code filled in
            // when they are missing.
            return result.ErrorCode switch
            {
                "PRODUCT_NOT_FOUND" or "WAREHOUSE_NOT_FOUND" => Results.NotFound(new { error = result.ErrorMessage, errorCode = result.ErrorCode }),
                "PURCHASE_RETURN_EXCEEDS_PURCHASED_QUANTITY" or "NEGATIVE_STOCK_NOT_ALLOWED" => Conflict(result.ErrorMessage!, result.ErrorCode),
                _ => Invalid(result.ErrorMessage ?? "Stok hareketi başarısız.", result.ErrorCode ?? "STOCK_MOVEMENT_FAILED")
            };
        }

        // A duplicate reports the current quantity but leaves out the negative stock warning.
        if (result.Duplicate)
        {
            return Results.Ok(new
            {
                id = movementId,
                newQuantity = result.NewQuantity,
                duplicate = true
            });
        }

        // The Location header is built from the client-supplied idempotency key, which is the
        // movement id.
        return Results.Created($"/backoffice/stock-movements/{movementId}", new
        {
            id = movementId,
            newQuantity = result.NewQuantity,
            duplicate = false,
            negativeStockWarning = result.NegativeStockWarning
        });
    }

}
