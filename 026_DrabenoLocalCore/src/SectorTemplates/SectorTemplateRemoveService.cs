/*
 * Removes the data a demo sector template seeded for one tenant and reports what happened. The
 * template kind comes from the catalog manifest, or from starter_pack_applications rows when the
 * manifest lacks the id, and any kind other than "demo" is rejected. Removal runs in one database
 * transaction over the starter_pack_items mappings, in this order: shortcuts, then products, then
 * categories, then the mapping and application rows. Products with sales or stock history are
 * deactivated, and the others are deleted through the foreign-key cascade. Audit rows and catalog
 * events are written inside the same transaction. The scale signal and the deletion of image files
 * on disk happen only after the commit.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.DataManagement;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Scale.PriceLabel;

namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>Sektör şablonu (demo paketi) kaldırma servisi.</summary>
public sealed class SectorTemplateRemoveService
{
    // Ürün silinirken products'a başvuran kolonu NULL'lanan tablolar.
    private static readonly HashSet<string> ProductDeleteNullOutTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "sale_lines",
        "stock_movements",
        "return_lines",
        "branch_restaurant_settings",
    };

    private readonly SectorTemplateCatalog _catalog;
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Picks the SQL that varies by engine: boolean-to-int reads, the jsonb cast in audit inserts,
    /// and the argument passed to the event and cascade helpers.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Supplies the product and shortcut image directories from which files are removed after the
    /// commit.
    /// </summary>
    private readonly IAppDataPaths _appDataPaths;
    /// <summary>
    /// Read once per removal, so every timestamp, audit row and ULID in one call shares the same
    /// instant.
    /// </summary>
    private readonly TimeProvider _clock;

    public SectorTemplateRemoveService(
        SectorTemplateCatalog catalog,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock)
    {
        _catalog = catalog;
        _factory = factory;
        _dialect = dialect;
        _appDataPaths = appDataPaths;
        _clock = clock;
    }

    /// <summary>
    /// Returns an outcome that holds either a response or an error result: NotFound for a blank or
    /// unknown id, BadRequest for a non-demo template. An exception inside the transaction rolls it
    /// back and is rethrown.
    /// </summary>
    public async Task<SectorTemplateRemoveOutcome> RemoveAsync(
        string? templateId,
        AuthenticatedScope scope,
        ScaleSyncQueueSignal scaleSignal,
        CancellationToken ct)
    {
        // A null or all-whitespace id becomes empty and is answered with NotFound before any
        // connection is created.
        var id = templateId?.Trim() ?? string.Empty;
        if (id.Length == 0)
        {
            return new SectorTemplateRemoveOutcome(null,
                TypedResults.NotFound(new { error = "Şablon bulunamadı.", code = "TEMPLATE_NOT_FOUND" }));
        }

        var now = _clock.GetUtcNow();

        using var conn = _factory.Create();
        // The connection is opened here because it serves both the fallback kind lookup and the
        // transaction that follows.
        conn.Open();

        // The manifest may be null. Template ids are matched with ordinal comparison, so the match
        // is case-sensitive.
        var manifest = await _catalog.ReadManifestAsync(ct);
        var fromManifest = manifest?.Templates.FirstOrDefault(t =>
            string.Equals(t.TemplateId, id, StringComparison.Ordinal));

        string resolvedKind;
        if (fromManifest is not null)
        {
            resolvedKind = fromManifest.ResolvedKind;
        }
        else
        {
            // Manifest yoksa ya da id bilinmiyorsa kaynak kanıtı DB'deki uygulama
            // kayıtlarıdır; yoksa şablon yoktur.
            const string kindsSql = @"SELECT DISTINCT pack_kind FROM starter_pack_applications WHERE tenant_id=@TenantId AND pack_key=@PackKey";
            // The application rows are the only evidence left when the manifest cannot resolve the
            // id. This query has no removed_at filter, so packs that were already removed still
            // resolve.
            var kinds = (await conn.QueryAsync<string>(new CommandDefinition(kindsSql,
                new { TenantId = scope.TenantId, PackKey = id }, cancellationToken: ct))).ToList();
            if (kinds.Count == 0)
            {
                return new SectorTemplateRemoveOutcome(null,
                    TypedResults.NotFound(new { error = "Şablon bulunamadı.", code = "TEMPLATE_NOT_FOUND" }));
            }

            // When several kinds are recorded for the key, "demo" wins. For example, kinds
            // ["starter","demo"] resolve to "demo". Otherwise the first value the query returns is
            // used.
            resolvedKind = kinds.Contains("demo", StringComparer.Ordinal) ? "demo" : kinds[0];
        }

        // Yalnız demo paketleri kaldırılabilir.
        if (!string.Equals(resolvedKind, "demo", StringComparison.Ordinal))
        {
            return new SectorTemplateRemoveOutcome(null,
                TypedResults.BadRequest(new { error = "Yalnız demo paketleri kaldırılabilir; başlangıç paketi ürünleri katalogdan tek tek yönetilir.", code = "ONLY_DEMO_REMOVABLE" }));
        }

        // Counters and warnings feed both the final audit row and the response.
        var counters = new RemoveCounters();
        var skipped = new List<string>();
        // File names are only collected here. Files are removed from disk after the commit, so a
        // rolled-back removal leaves every file in place.
        var deletedProductImages = new List<string>();
        var deletedShortcutImages = new List<string>();
        // Stays empty until the commit succeeds. Because of that, the scale signal after the try
        // block sends receipts only for work that was committed.
        IReadOnlyList<string> param = Array.Empty<string>();

        // Every database step below uses this transaction. If any step throws, the whole removal
        // is undone.
        using var tx = conn.BeginTransaction();
        try
        {
            // 1. Şablon eşlemeleri okunur.
            const string mappingsSql = @"
SELECT item_type AS ItemType, item_key AS ItemKey, entity_id AS EntityId
  FROM starter_pack_items
 WHERE tenant_id=@TenantId AND template_id=@TemplateId
 ORDER BY created_at, id";
            // The list is filtered by item type three times. Shortcuts, products and categories
            // are always handled in that order, whatever order the rows come back in.
            var mappings = (await conn.QueryAsync<MappingRow>(new CommandDefinition(mappingsSql,
                new { TenantId = scope.TenantId, TemplateId = id }, transaction: tx, cancellationToken: ct))).ToList();

            // 2. Kısayollar: görsel yolu silmeden önce satırdan alınır.
            foreach (var item in mappings.Where(i => i.ItemType == "SHORTCUT"))
            {
                const string shortcutImageSql = @"SELECT image_path FROM pos_shortcuts WHERE id=@Id AND tenant_id=@TenantId";
                // The image path is read before the delete, because the row that holds it is gone
                // afterwards.
                var imagePath = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(shortcutImageSql,
                    new { Id = item.EntityId, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));

                const string shortcutDeleteSql = @"DELETE FROM pos_shortcuts WHERE id=@Id AND tenant_id=@TenantId";
                var result = await conn.ExecuteAsync(new CommandDefinition(shortcutDeleteSql,
                    new { Id = item.EntityId, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));
                // A zero count means the shortcut is already gone or has no row for this tenant.
                // It is skipped without touching the counter, the audit log or the image.
                if (result == 0)
                {
                    continue;
                }

                counters.ShortcutsDeleted++;
                await InsertAuditAsync(conn, tx, scope, "pos.shortcut.remove", "PosShortcut", item.EntityId,
                    oldValue: null,
                    newValue: new { id = item.EntityId, reason = "sector_template.remove", templateId = id },
                    now, ct);

                if (!string.IsNullOrEmpty(imagePath))
                {
                    const string shortcutImageUsageSql = @"SELECT COUNT(*) FROM pos_shortcuts WHERE image_path=@ImagePath";
                    // The count runs after the delete inside the same transaction, so the removed
                    // row no longer counts. Zero means no shortcut row still points at the path.
                    var shortcutImageUses = await conn.ExecuteScalarAsync<long>(new CommandDefinition(shortcutImageUsageSql,
                        new { ImagePath = imagePath }, transaction: tx, cancellationToken: ct));
                    if (shortcutImageUses == 0)
                    {
                        await SharedImageStore.DeleteAsync(conn, tx, "shortcut", scope.TenantId, imagePath, ct);
                        // The name is queued for disk removal after the commit. SharedImageStore
                        // only handles the database side inside the transaction.
                        deletedShortcutImages.Add(imagePath);
                        counters.ImagesDeleted++;
                    }
                }
            }

            // 3. Ürünler.
            var candidates = new List<ProductRow>();
            foreach (var item in mappings.Where(i => i.ItemType == "PRODUCT"))
            {
                // BoolAsInt lets both flags be read as integers on every dialect, which is why
                // ProductRow stores them as long.
                var productSql = $@"SELECT id AS Id, name AS Name, image_path AS ImagePath,
       {_dialect.BoolAsInt("is_misc_product")} AS IsMisc,
       {_dialect.BoolAsInt("is_online_placeholder")} AS IsPlaceholder
  FROM products
 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL";
                var product = await conn.QuerySingleOrDefaultAsync<ProductRow>(new CommandDefinition(productSql,
                    new { Id = item.EntityId, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));
                // The deleted_at IS NULL filter makes products that were already soft-deleted
                // return null, so they are skipped here.
                if (product is null)
                {
                    continue; // Zaten silinmiş/olmayan demo ürünü.
                }

                // Misc/placeholder sistem ürünleri korunur.
                if (product.IsMisc != 0 || product.IsPlaceholder != 0)
                {
                    skipped.Add($"'{product.Name}' sistem ürünü olduğu için kaldırılmadı.");
                    continue;
                }

                candidates.Add(product);
            }

            // Scale auto-sync hedeflerini silmeden ÖNCE topla: silinmiş ürün için
            // product_scale_assignments join'i boş döner ve teraziyi
            // sessizce kaçırırdı.
            var candidateIds = candidates.Select(p => p.Id).ToList();
            var scaleTargets = await ScaleSyncHooks.AutoSyncScaleIdsForProductsAsync(
                conn, tx, scope.TenantId, candidateIds, ct);

            var deleteCandidates = new List<ProductRow>();
            foreach (var product in candidates)
            {
                // Products with any sale, restaurant check, return or stock movement line are
                // kept, so those lines still point at an existing product.
                if (await HasHistoryAsync(conn, tx, product.Id, ct))
                {
                    // Geçmişi olan ürün silinmez: barkodları serbest bırakılır,
                    // ürün pasife alınır ve PLU'su temizlenir.
                    const string detachBarcodeSql = @"UPDATE product_barcodes
   SET deleted_at=@Now, is_primary=@IsPrimary, row_version=row_version + 1
 WHERE tenant_id=@TenantId AND product_id=@Id AND deleted_at IS NULL";
                    await conn.ExecuteAsync(new CommandDefinition(detachBarcodeSql,
                        new { Now = now, IsPrimary = false, Id = product.Id, TenantId = scope.TenantId },
                        transaction: tx, cancellationToken: ct));
                    const string detachProductSql = @"UPDATE products SET is_active=@IsActive, scale_plu=NULL, updated_at=@Now, row_version=row_version + 1
 WHERE id=@Id AND tenant_id=@TenantId";
                    await conn.ExecuteAsync(new CommandDefinition(detachProductSql,
                        new { IsActive = false, Now = now, Id = product.Id, TenantId = scope.TenantId },
                        transaction: tx, cancellationToken: ct));

                    // Ürünün terazi atamaları da temizlenir.
                    const string deleteScaleAssignmentsSql = @"DELETE FROM product_scale_assignments WHERE tenant_id=@TenantId AND product_id=@Id";
                    // Scale assignments are hard-deleted, unlike the barcodes, which are
                    // soft-deleted.
                    await conn.ExecuteAsync(new CommandDefinition(deleteScaleAssignmentsSql,
                        new { Id = product.Id, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));

                    await InsertAuditAsync(conn, tx, scope, "product.deactivate", "Product", product.Id,
                        oldValue: null,
                        newValue: new { id = product.Id, is_active = false, reason_scale_plu = true, reason_barcode = true, removal_reason = "sector_template.remove", templateId = id },
                        now, ct);
                    // Deactivation and deletion emit the same ProductDeactivated event type.
                    await CatalogEndpointRouteBuilderExtensions.EmitProductEventAsync(
                        conn, tx, _dialect, scope, product.Id, "ProductDeactivated", now, ct);

                    counters.ProductsDeactivated++;
                    skipped.Add($"'{product.Name}' satış/stok geçmişi olduğu için silinmedi; pasife alındı, barkodu ve PLU'su serbest bırakıldı.");
                    // Deactivated products keep deleted_at NULL, so they still count when step 4
                    // checks their category for products.
                    continue;
                }

                // History yoksa silme adayı olarak topla → toplu CascadeDeleteAsync.
                deleteCandidates.Add(product);
            }

            // Geçmişi olmayan ürünler önce soft-delete edilip olay/audit yazılır,
            // ardından FK zinciriyle toplu olarak silinir.
            if (deleteCandidates.Count > 0)
            {
                // The same id list drives the cascade delete, the stock_snapshots delete and the
                // counter.
                var deleteCandidateIds = deleteCandidates.Select(p => p.Id).ToList();

                foreach (var product in deleteCandidates)
                {
                    // The soft delete, event and audit row are written first. The cascade below
                    // then physically removes these rows in the same transaction.
                    const string softDeleteSql = @"UPDATE products SET is_active=@IsActive, deleted_at=@Now, updated_at=@Now, row_version=row_version + 1
 WHERE id=@Id AND tenant_id=@TenantId";
                    await conn.ExecuteAsync(new CommandDefinition(softDeleteSql,
                        new { IsActive = false, Now = now, Id = product.Id, TenantId = scope.TenantId },
                        transaction: tx, cancellationToken: ct));
                    await CatalogEndpointRouteBuilderExtensions.EmitProductEventAsync(
                        conn, tx, _dialect, scope, product.Id, "ProductDeactivated", now, ct);
                    await InsertAuditAsync(conn, tx, scope, "product.delete", "Product", product.Id,
                        oldValue: null,
                        newValue: new { id = product.Id, reason = "sector_template.remove", templateId = id },
                        now, ct);
                }

                var edgeList = await ForeignKeyCascade.LoadEdgesAsync(conn, tx, _dialect, ct);
                // The WHERE fragment is handed to the cascade helper with quoted identifiers.
                // Dapper expands IN @Ids into one parameter per id. Tables in
                // ProductDeleteNullOutTables get their product reference set to NULL rather than
                // having rows deleted.
                await ForeignKeyCascade.CascadeDeleteAsync(
                    conn, tx, edgeList, "products",
                    "\"tenant_id\"=@TenantId AND \"id\" IN @Ids",
                    new { TenantId = scope.TenantId, Ids = deleteCandidateIds },
                    ProductDeleteNullOutTables, ct);

                const string snapshotDeleteSql = @"DELETE FROM stock_snapshots WHERE tenant_id=@TenantId AND product_id IN @Ids";
                // Stock snapshots are removed by product id in a separate statement after the
                // cascade.
                await conn.ExecuteAsync(new CommandDefinition(snapshotDeleteSql,
                    new { TenantId = scope.TenantId, Ids = deleteCandidateIds }, transaction: tx, cancellationToken: ct));

                counters.ProductsDeleted += deleteCandidates.Count;

                foreach (var product in deleteCandidates.Where(p => !string.IsNullOrEmpty(p.ImagePath)))
                {
                    const string productImageSql = @"SELECT COUNT(*) FROM products WHERE image_path=@ImagePath";
                    // This runs after the products were deleted, so only other rows in products
                    // that still hold the path are counted. The query has neither a tenant filter
                    // nor a deleted_at filter.
                    var imageUses = await conn.ExecuteScalarAsync<long>(new CommandDefinition(productImageSql,
                        new { ImagePath = product.ImagePath }, transaction: tx, cancellationToken: ct));

                    if (imageUses > 0)
                    {
                        skipped.Add($"'{product.Name}' görseli başka bir ürün tarafından kullanıldığı için silinmedi.");
                        continue;
                    }

                    // The null-forgiving operator relies on the Where filter above, which only
                    // passes products with a non-empty path.
                    await SharedImageStore.DeleteAsync(conn, tx, "product", scope.TenantId, product.ImagePath!, ct);
                    deletedProductImages.Add(product.ImagePath!);
                    counters.ImagesDeleted++;
                }
            }

            // Etkilenen teraziler için tam senkron kuyruğa alınır.
            var scaleReceipts = await ScaleSyncHooks.EnqueueFullSyncForScalesAsync(
                conn, tx, scope.TenantId, scope.BranchId, scaleTargets, scope.UserId, now, ct);

            // 4. Kategoriler.
            foreach (var item in mappings.Where(i => i.ItemType == "CATEGORY"))
            {
                const string categorySql = @"SELECT name FROM categories WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL";
                var name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(categorySql,
                    new { Id = item.EntityId, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));
                if (name is null)
                {
                    continue; // Zaten silinmiş/olmayan demo kategorisi.
                }

                const string categoryProductCountSql = @"SELECT COUNT(*) FROM products WHERE tenant_id=@TenantId AND category_id=@Id AND deleted_at IS NULL";
                var categoryProductCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(categoryProductCountSql,
                    new { Id = item.EntityId, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));

                const string categoryChildCountSql = @"SELECT COUNT(*) FROM categories WHERE tenant_id=@TenantId AND parent_id=@Id AND deleted_at IS NULL";
                var categoryChildCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(categoryChildCountSql,
                    new { Id = item.EntityId, TenantId = scope.TenantId }, transaction: tx, cancellationToken: ct));

                if (categoryProductCount > 0 || categoryChildCount > 0)
                {
                    // Ürünü veya alt kategorisi olan kategori yetim bırakmamak için korunur.
                    counters.CategoriesKept++;
                    // The product-count message takes precedence. For example, a category with 3
                    // products and children reports the 3 products.
                    skipped.Add(categoryProductCount > 0
                        ? $"'{name}' kategorisi korundu: {categoryProductCount} ürün hâlâ bu kategoride."
                        : $"'{name}' kategorisi korundu: alt kategorileri var.");
                    continue;
                }

                // The deleted_at IS NULL guard leaves categories that are already soft-deleted
                // untouched.
                const string categoryDeleteSql = @"UPDATE categories
   SET deleted_at=@Now, is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL";
                await conn.ExecuteAsync(new CommandDefinition(categoryDeleteSql,
                    new { Now = now, IsActive = false, Id = item.EntityId, TenantId = scope.TenantId },
                    transaction: tx, cancellationToken: ct));

                await InsertAuditAsync(conn, tx, scope, "category.delete", "Category", item.EntityId,
                    oldValue: null,
                    newValue: new { id = item.EntityId, reason = "sector_template.remove", templateId = id },
                    now, ct);
                // A removed category is published through the upsert event, not a separate delete
                // event.
                await CatalogEndpointRouteBuilderExtensions.EmitCategoryUpsertedAsync(
                    conn, tx, _dialect, scope, item.EntityId, now, ct);

                counters.CategoriesDeleted++;
            }

            // 5. Eşlemeler silinir, uygulama kayıtları kaldırıldı olarak işaretlenir.
            const string itemsDeleteSql = @"DELETE FROM starter_pack_items WHERE tenant_id=@TenantId AND template_id=@TemplateId";
            // Every mapping for the template is deleted, including kept categories and deactivated
            // products. A later call therefore finds no mappings and changes nothing in steps 2 to
            // 4.
            await conn.ExecuteAsync(new CommandDefinition(itemsDeleteSql,
                new { TenantId = scope.TenantId, TemplateId = id }, transaction: tx, cancellationToken: ct));

            const string appsUpdateSql = @"UPDATE starter_pack_applications
   SET removed_at=@Now, updated_at=@Now, row_version=row_version + 1
 WHERE tenant_id=@TenantId AND pack_key=@PackKey AND removed_at IS NULL";
            // The removed_at IS NULL guard makes a repeat call update 0 rows. That call still
            // resolves as demo through the fallback query, finds nothing to do and commits without
            // writing this audit row.
            var applicationsUpdated = await conn.ExecuteAsync(new CommandDefinition(appsUpdateSql,
                new { Now = now, TenantId = scope.TenantId, PackKey = id }, transaction: tx, cancellationToken: ct));

            // Kaldırılacak bir şey yoksa audit yazılmaz.
            if (mappings.Count > 0 || applicationsUpdated > 0)
            {
                await InsertAuditAsync(conn, tx, scope, "sector_template.remove", "SectorTemplate", id,
                    oldValue: null,
                    newValue: new
                    {
                        templateId = id,
                        products_deleted = counters.ProductsDeleted,
                        products_deactivated = counters.ProductsDeactivated,
                        shortcuts_deleted = counters.ShortcutsDeleted,
                        categories_deleted = counters.CategoriesDeleted,
                        categories_kept = counters.CategoriesKept,
                        images_deleted = counters.ImagesDeleted,
                        applications_updated = applicationsUpdated
                    },
                    now, ct);
            }

            // The commit comes before param is assigned. An exception from the commit leaves param
            // empty and goes to the catch block.
            tx.Commit();
            param = scaleReceipts;
        }
        catch
        {
            // A failing rollback is ignored so that the original exception, not the rollback
            // error, reaches the caller.
            try { tx.Rollback(); } catch { }
            throw;
        }

        // Terazi sinyali commit'ten sonra gönderilir.
        await ScaleSyncHooks.SignalAsync(scaleSignal, param, ct);

        // A file is removed only after its database record was deleted and committed.
        // TryDeleteFile ignores I/O and permission errors, so leftover files do not fail the
        // request.
        foreach (var file in deletedProductImages)
        {
            TryDeleteFile(_appDataPaths.ProductImagesDirectory, file);
        }
        foreach (var file in deletedShortcutImages)
        {
            TryDeleteFile(_appDataPaths.ShortcutImagesDirectory, file);
        }

        // Warnings list every product, category and image that was kept, together with the reason.
        var response = new SectorTemplateRemoveResponse(
            TemplateId: id,
            ProductsDeleted: counters.ProductsDeleted,
            ProductsDeactivated: counters.ProductsDeactivated,
            ShortcutsDeleted: counters.ShortcutsDeleted,
            CategoriesDeleted: counters.CategoriesDeleted,
            CategoriesKept: counters.CategoriesKept,
            ImagesDeleted: counters.ImagesDeleted,
            Warnings: skipped);

        // Reaching this point means the removal was committed, so the error result is null.
        return new SectorTemplateRemoveOutcome(response, null);
    }

    /// <summary>
    /// Adds four counts keyed by product id alone, with no tenant filter. One matching row in any
    /// of the tables makes the result true.
    /// </summary>
    private static async Task<bool> HasHistoryAsync(IDbConnection conn, IDbTransaction tx, string productId, CancellationToken ct)
    {
        const string sql = @"SELECT (SELECT COUNT(*) FROM sale_lines WHERE product_id=@Id)
     + (SELECT COUNT(*) FROM restaurant_check_lines WHERE product_id=@Id)
     + (SELECT COUNT(*) FROM return_lines WHERE product_id=@Id)
     + (SELECT COUNT(*) FROM stock_movements WHERE product_id=@Id)";
        var count = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(sql, new { Id = productId }, transaction: tx, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// Names that contain a slash, a backslash or ".." are ignored, so only plain file names are
    /// joined to the directory. A file that is missing, locked or denied is left alone without
    /// raising an error.
    /// </summary>
    private static void TryDeleteFile(string directory, string fileName)
    {
        if (fileName.IndexOfAny(['/', '\\']) >= 0 || fileName.Contains("..", StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            var path = Path.Combine(directory, fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Dosya zaten yok veya kilitli: fiziksel temizlik best-effort.
        }
        catch (UnauthorizedAccessException)
        {
            // Aynı gerekçe.
        }
    }

    /// <summary>
    /// Serialises the old and new values to JSON, where null stays a SQL NULL, and inserts one
    /// audit_logs row in the caller's transaction. The row id is a ULID built from the shared
    /// timestamp.
    /// </summary>
    private Task InsertAuditAsync(
        IDbConnection conn,
        IDbTransaction tx,
        AuthenticatedScope scope,
        string action,
        string entityType,
        string entityId,
        object? oldValue,
        object? newValue,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var oldJson = oldValue is null ? null : JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : JsonSerializer.Serialize(newValue);

        // On Postgres the JSON text parameters are cast to jsonb. Other dialects insert the
        // serialized text as it is.
        var jsonCast_ = _dialect == SqlDialect.Postgres
            ? "CAST(@OldValue AS jsonb)"
            : "@OldValue";
        var jsonCastNew = _dialect == SqlDialect.Postgres
            ? "CAST(@NewValue AS jsonb)"
            : "@NewValue";

        var sql = $@"INSERT INTO audit_logs
 (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
  old_value, new_value, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
  {jsonCast_}, {jsonCastNew}, @Now)";
        return conn.ExecuteAsync(new CommandDefinition(sql,
            new
            {
                Id = Ulid.NewUlid(now),
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                TerminalId = scope.TerminalId,
                UserId = scope.UserId,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                OldValue = oldJson,
                NewValue = newJson,
                Now = now
            }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Dapper fills this row through the ItemType, ItemKey and EntityId column aliases in the
    /// mappings query.
    /// </summary>
    private sealed class MappingRow
    {
        public string ItemType { get; set; } = string.Empty;
        public string ItemKey { get; set; } = string.Empty;
        public string EntityId { get; set; } = string.Empty;
    }

    /// <summary>
    /// IsMisc and IsPlaceholder hold the integer form of the boolean columns, and any nonzero value
    /// counts as set.
    /// </summary>
    private sealed class ProductRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? ImagePath { get; set; }
        public long IsMisc { get; set; }
        public long IsPlaceholder { get; set; }
    }

    /// <summary>
    /// Mutable tallies updated as each step runs, then copied into the final audit row and the
    /// response.
    /// </summary>
    private sealed class RemoveCounters
    {
        public int ProductsDeleted { get; set; }
        public int ProductsDeactivated { get; set; }
        public int ShortcutsDeleted { get; set; }
        public int CategoriesDeleted { get; set; }
        public int CategoriesKept { get; set; }
        public int ImagesDeleted { get; set; }
    }
}
