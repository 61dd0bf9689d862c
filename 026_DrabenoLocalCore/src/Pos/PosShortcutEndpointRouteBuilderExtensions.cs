/*
 * Serves the point-of-sale shortcut grid for one terminal layout: listing tiles (seeding them on
 * first use), adding, soft-deleting, moving, reordering, recolouring, bulk editing, and attaching,
 * clearing and serving tile images. Every write handler follows the same order: validate input,
 * open a connection, resolve the layout scope from the caller, begin a transaction, confirm the
 * target rows exist in that scope, write, add an audit row in the same transaction, then commit.
 * Early failures go through Rollback and return an error result, while exceptions roll back and
 * rethrow. For images, database and shared-store changes happen inside the transaction, and local
 * file changes happen only after commit.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Catalog.ImageMatching;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Pos;

/// <summary>
/// POS ekranında aktif hesabın kendi kısayol alanı üzerinden satış kısayolları.
/// Kullanıcı terminaldeyken kendi dizisini düzenler.
/// </summary>
public static class PosShortcutEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Upper limit on items in one reorder request; the check is on request length, before any
    /// database work.
    /// </summary>
    private const int MaxReorderBatch = 500;
    /// <summary>
    /// Upper limit on items in one bulk update request, enforced the same way as the reorder limit.
    /// </summary>
    private const int MaxBulkBatch = 500;
    /// <summary>
    /// Limit on decoded image bytes, 2 × 1024 × 1024; it is checked after base64 decoding, so the
    /// base64 text itself may be about a third longer.
    /// </summary>
    private const int MaxImageSourceBytes = 2097152;

    /// <summary>
    /// Registers every shortcut route; reads need the "product.view" policy and all changes need
    /// "product.manage", and the builder is returned so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapPosShortcutEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/pos/shortcuts", GetShortcutsAsync)
            .RequireAuthorization("product.view");
        app.MapPost("/pos/shortcuts", CreateShortcutAsync)
            .RequireAuthorization("product.manage");
        app.MapDelete("/pos/shortcuts/{id}", DeleteShortcutAsync)
            .RequireAuthorization("product.manage");
        app.MapPost("/pos/shortcuts/{id}/category", MoveShortcutCategoryAsync)
            .RequireAuthorization("product.manage");
        app.MapPost("/pos/shortcuts/reorder", ReorderShortcutsAsync)
            .RequireAuthorization("product.manage");
        app.MapPut("/pos/shortcuts/{id}/color", SetShortcutColorAsync)
            .RequireAuthorization("product.manage");
        app.MapPost("/pos/shortcuts/{id}/image", UploadShortcutImageAsync)
            .RequireAuthorization("product.manage");
        app.MapDelete("/pos/shortcuts/{id}/image", ClearShortcutImageAsync)
            .RequireAuthorization("product.manage");

        app.MapGet("/pos/shortcuts/images/{fileName}", GetShortcutImageAsync)
            .RequireAuthorization("product.view");

        app.MapPost("/pos/shortcuts/bulk", BulkUpdateShortcutsAsync)
            .RequireAuthorization("product.manage");
        return app;
    }

    /// <summary>
    /// Returns the terminal's active shortcuts joined with product, price, barcode, variant and
    /// stock data, with an image path and sold-out time added to each row. If the layout has no
    /// shortcut rows at all, one tile per active product is seeded first.
    /// </summary>
    private static async Task<IResult> GetShortcutsAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        ProductImageCatalogIndex catalogIndex,
        LocalProductImageIndex localImageIndex,
        ProductImageResolver imageResolver,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var actor = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // All queries below filter on this resolved scope's tenant, branch and terminal, so two
        // terminals keep separate grids.
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        // Counts rows regardless of is_active, so a terminal whose shortcuts were all soft-deleted
        // still counts as having rows and is not seeded again.
        var hasRows = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM pos_shortcuts
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
            """,
            new { scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct)) > 0;
        if (!hasRows)
        {
            try
            {
                // The seed rolls back its own transaction before rethrowing, so a swallowed
                // failure leaves no partial set of inserted tiles behind.
                await SeedInitialShortcutsAsync(conn, scope, clock.GetUtcNow(), ct);
            }
            catch
            {
                // Kopya kısayol / rekabet / benzersiz kısıtı: mevcut kısayolla devam et (500 önlenir)
            }
        }

        // Only active shortcuts whose product is active and not deleted are returned; a
        // deactivated product's tile drops out of the list without being deleted. The sale price
        // comes from the branch price row when present, otherwise from the product. The barcode is
        // the primary one, or the oldest one, or null. Stock is the sum for the scope's warehouse,
        // or 0. Rows come grouped by category, with uncategorised tiles last, and in sort_order
        // within each group.
        var rows = await conn.QueryListSafeAsync<PosShortcutRow>(new CommandDefinition(
            """
            SELECT s.id AS "ShortcutId",
                   s.sort_order AS "SortOrder",
                   s.category_id AS "CategoryId",
                   s.color AS "Color",
                   s.image_path AS "ImagePath",
                   p.image_path AS "ProductImagePath",
                   p.id AS "Id",
                   (SELECT pb.barcode FROM product_barcodes pb
                      WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL
                      ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS "PrimaryBarcode",
                   p.name AS "Name",
                   p.unit AS "Unit",
                   p.is_weighted AS "IsWeighted",
                   -- Aktif varyantı var mı: kısayol karesine dokununca renk/beden seçici açılsın
                   -- (varyantsız satır sunucuda VARIANT_REQUIRED ile reddedilir).
                   CASE WHEN EXISTS (SELECT 1 FROM product_variants hv
                                     WHERE hv.tenant_id=p.tenant_id AND hv.product_id=p.id
                                       AND hv.deleted_at IS NULL AND hv.is_active=1) THEN 1 ELSE 0 END AS "HasVariants",
                   p.scale_plu AS "ScalePlu",
                   p.tax_mode AS "TaxMode",
                   p.purchase_price AS "PurchasePrice",
                   COALESCE(bp.sale_price, p.sale_price) AS "SalePrice",
                   p.second_sale_price AS "SecondSalePrice",
                   p.vat_rate_bp AS "VatRateBp",
                   COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss
                              WHERE ss.product_id=p.id AND ss.tenant_id=p.tenant_id
                                AND ss.branch_id=@BranchId AND ss.warehouse_id=@WarehouseId), 0) AS "StockQuantity"
              FROM pos_shortcuts s
              JOIN products p
                ON p.id=s.product_id
               AND p.tenant_id=s.tenant_id
               AND p.deleted_at IS NULL
               AND p.is_active
              LEFT JOIN branch_prices bp
                ON bp.product_id=p.id
               AND bp.tenant_id=p.tenant_id
               AND bp.branch_id=@BranchId
               AND bp.deleted_at IS NULL
             WHERE s.tenant_id=@TenantId
               AND s.branch_id=@BranchId
               AND s.terminal_id=@TerminalId
               AND s.is_active
             ORDER BY s.category_id IS NULL, s.category_id, s.sort_order
            """,
            new { scope.TenantId, scope.BranchId, scope.TerminalId, scope.WarehouseId }, cancellationToken: ct));
        // Both image indexes are awaited before the per-row loop; the resolver call below receives
        // only the two stored paths and the product name.
        await catalogIndex.EnsureLoadedAsync(ct);
        await localImageIndex.EnsureLoadedAsync(ct);
        // Product ids are de-duplicated, because the same product may have tiles in several
        // categories; the result is looked up per row by product id.
        var soldOut = await Drabeno.LocalCore.Catalog.ProductAvailability.SoldOutAsync(
            conn, null, dialect, scope.TenantId,
            rows.Select(r => r.Id).Distinct(StringComparer.Ordinal).ToList(),
            clock.GetUtcNow(), ct);
        // Fills the response-only fields on each row; a product with no sold-out entry gets null.
        foreach (var r in rows)
        {
            var r2 = imageResolver.ResolveShortcutImage(r.ImagePath, r.ProductImagePath, r.Name);
            r.ResolvedImagePath = r2.Path;
            r.ImageSource = r2.Source;
            r.SoldOutUntil = soldOut.TryGetValue(r.Id, out var se) ? se : null;
        }
        // Response shape is { Items: [...] } even when the list is empty.
        return Results.Ok(new { Items = rows });
    }

    /// <summary>
    /// İlk geçiş tohumu: tenant ürünlerini kategoriye göre sayfalara böler.
    /// Her kısayol o ürünün KENDİ kategorisindedir — aradığın ürün hangi sekmede duruyorsa orada çıkar.
    /// Hata olursa transaction geri alınır ve istisna çağırana iletilir.
    /// </summary>
    private static async Task SeedInitialShortcutsAsync(
        IDbConnection conn, AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        // Products are read in name order, which becomes the initial tile order within each
        // category.
        var products = (await conn.QueryAsync<PosShortcutProductLookupRow>(new CommandDefinition(
            """
            SELECT id AS "Id", category_id AS "CategoryId" FROM products
             WHERE tenant_id=@TenantId AND is_active AND deleted_at IS NULL
             ORDER BY name
            """,
            new { scope.TenantId }, cancellationToken: ct))).AsList();
        // A tenant with no active products gets no tiles, and nothing is written.
        if (products.Count == 0) return;

        // One transaction for all inserts, so either every product gets a tile or none does.
        using var tx = conn.BeginTransaction();
        try
        {
            // Sort values run across all products, not per category: with products A, B and C
            // ordered by name, they get 10, 20 and 30. If A and C share a category, that tab shows
            // 10 and 30, so the gaps leave room for later inserts.
            var sortOrder = 10L;
            foreach (var product in products)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO pos_shortcuts
                     (id, tenant_id, branch_id, terminal_id, product_id, category_id, sort_order, is_active, created_at, updated_at)
                    VALUES
                     (@Id, @TenantId, @BranchId, @TerminalId, @ProductId, @CategoryId, @SortOrder, @IsActive, @Now, @Now)
                    """,
                    new
                    {
                        Id = Ulid.NewUlid(now),
                        scope.TenantId,
                        scope.BranchId,
                        scope.TerminalId,
                        ProductId = product.Id,
                        CategoryId = product.CategoryId,
                        SortOrder = sortOrder,
                        IsActive = true,
                        Now = now
                    }, tx, cancellationToken: ct));
                sortOrder += 10;
            }
            // Committing here makes the whole seeded set visible at once to the listing query that
            // follows.
            tx.Commit();
        }
        catch
        {
            // Rolls back and rethrows; the listing handler catches the exception and continues
            // with whatever rows exist.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Adds one tile for a product in a category, or with no category, placing it after the current
    /// last tile of that category. Returns 201 with the new id, 404 for an unknown product or
    /// category, 400 for an inactive category, and 409 if that product already has an active tile
    /// there.
    /// </summary>
    private static async Task<IResult> CreateShortcutAsync(
        CreatePosShortcutRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var productId = request.ProductId?.Trim();
        // IsPersistedId requires exactly 26 ASCII letters or digits, the length of the ULID
        // strings this code generates; a missing or blank id is rejected before the database is
        // opened.
        if (!IsPersistedId(productId))
        {
            return Invalid("Ürün kimliği geçersiz.", "INVALID_PRODUCT_ID");
        }

        // A blank or whitespace category becomes null, meaning an uncategorised tile, and null
        // skips both the format check and the database check.
        var categoryId = NormalizeOptional(request.CategoryId);
        if (categoryId is not null && !IsPersistedId(categoryId))
        {
            return Invalid("Kategori kimliği geçersiz.", "INVALID_CATEGORY_ID");
        }

        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        try
        {
            // The product must belong to the caller's tenant and be active and not deleted; a
            // product from another tenant looks the same as a missing one.
            var product = await conn.QuerySingleOrDefaultAsync<PosShortcutProductLookupRow>(new CommandDefinition(
                """
                SELECT id AS "Id", category_id AS "CategoryId"
                  FROM products
                 WHERE id=@ProductId AND tenant_id=@TenantId AND is_active AND deleted_at IS NULL
                """,
                new { ProductId = productId, scope.TenantId }, tx, cancellationToken: ct));
            if (product is null)
            {
                return Rollback(tx, Results.NotFound(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" }));
            }

            // Ürünün kendi kategorisindeki kısayolu kullanıcı istediği için serbest
            // (doğal dizi korunuyor). Yalnız aynı kategori içinde ürün tekrarı engellenir.
            var categoryInvalid = await ValidateCategoryAsync(conn, tx, scope, categoryId, ct);
            if (categoryInvalid is not null)
            {
                return Rollback(tx, categoryInvalid);
            }
            // The OR branch makes null match null, because category_id=@CategoryId is never true
            // when both sides are NULL. A product may still have tiles in other categories.
            var alreadyExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM pos_shortcuts
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
                   AND product_id=@ProductId AND is_active
                   AND ((category_id=@CategoryId) OR (category_id IS NULL AND @CategoryId IS NULL))
                """,
                new
                {
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    ProductId = productId,
                    CategoryId = categoryId
                }, tx, cancellationToken: ct));
            if (alreadyExists > 0)
            {
                return Rollback(
                    tx,
                    Conflict("Bu ürün bu kategoride zaten kısayol olarak bulunuyor.", "SHORTCUT_ALREADY_EXISTS"));
            }

            // Read inside the same transaction, so the new tile goes after the current maximum for
            // that category, for example 10 when the category is empty.
            var sortOrder = await GetNextSortOrderAsync(conn, tx, scope, categoryId, ct);
            var shortcutId = Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO pos_shortcuts
                 (id, tenant_id, branch_id, terminal_id, product_id, category_id, sort_order, is_active, created_at, updated_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @ProductId, @CategoryId, @SortOrder, @IsActive, @Now, @Now)
                """,
                new
                {
                    Id = shortcutId,
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    ProductId = productId,
                    CategoryId = categoryId,
                    SortOrder = sortOrder,
                    IsActive = true,
                    Now = now
                }, tx, cancellationToken: ct));

            // The audit row is written in the same transaction, so a failed audit insert also
            // removes the new tile.
            await InsertAuditAsync(conn, tx, dialect, actor, "pos.shortcut.create",
                "PosShortcut", shortcutId, null, new { Id = shortcutId, ProductId = productId, CategoryId = categoryId }, now, ct);

            tx.Commit();
            // The Location path points at the shortcut collection route with the new id.
            return Results.Created($"/pos/shortcuts/{shortcutId}", new { Id = shortcutId });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft-deletes one active tile in the caller's layout and returns 204, or 404 when no active
    /// tile matches.
    /// </summary>
    private static async Task<IResult> DeleteShortcutAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var shortcutId = id?.Trim();
        if (!IsPersistedId(shortcutId))
        {
            return Invalid("Kısayol kimliği geçersiz.", "INVALID_SHORTCUT_ID");
        }

        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        try
        {
            // Soft-delete; aynı zamanda kısmi benzersiz indeksi serbest bırakır.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE pos_shortcuts
                   SET is_active=@IsActive, updated_at=@Now
                 WHERE id=@Id
                   AND tenant_id=@TenantId
                   AND branch_id=@BranchId
                   AND terminal_id=@TerminalId
                   AND is_active
                """,
                new
                {
                    IsActive = false,
                    Now = now,
                    Id = shortcutId,
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId
                }, tx, cancellationToken: ct));
            // Zero rows covers an unknown id, a tile in another layout, or a tile already deleted,
            // so deleting twice returns 404 the second time.
            if (updated == 0)
            {
                return Rollback(tx, Results.NotFound(new { error = "Kısayol bulunamadı.", code = "SHORTCUT_NOT_FOUND" }));
            }

            // Only the id is audited, since the row itself stays in the table.
            await InsertAuditAsync(conn, tx, dialect, actor, "pos.shortcut.remove",
                "PosShortcut", shortcutId, null, new { Id = shortcutId }, now, ct);

            tx.Commit();
            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Moves a tile to another category, or to none, and always appends it to the end of the target
    /// category's order. The duplicate check runs only when the category actually changes.
    /// </summary>
    private static async Task<IResult> MoveShortcutCategoryAsync(
        string id,
        MovePosShortcutCategoryRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var shortcutId = id?.Trim();
        if (!IsPersistedId(shortcutId))
        {
            return Invalid("Kısayol kimliği geçersiz.", "INVALID_SHORTCUT_ID");
        }

        var categoryId = NormalizeOptional(request.CategoryId);
        if (categoryId is not null && !IsPersistedId(categoryId))
        {
            return Invalid("Kategori kimliği geçersiz.", "INVALID_CATEGORY_ID");
        }

        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        try
        {
            // The current category is read first, both to decide whether a duplicate check is
            // needed and to record the old value in the audit row.
            var current = await conn.QuerySingleOrDefaultAsync<PosShortcutLookupRow>(new CommandDefinition(
                """
                SELECT id AS "Id", product_id AS "ProductId", category_id AS "CategoryId"
                  FROM pos_shortcuts
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
                   AND is_active
                """,
                new
                {
                    Id = shortcutId,
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId
                }, tx, cancellationToken: ct));
            if (current is null)
            {
                return Rollback(tx, Results.NotFound(new { error = "Kısayol bulunamadı.", code = "SHORTCUT_NOT_FOUND" }));
            }

            // Runs before the duplicate check, so an unknown or hidden target category is reported
            // ahead of any conflict.
            var categoryInvalid = await ValidateCategoryAsync(conn, tx, scope, categoryId, ct);
            if (categoryInvalid is not null)
            {
                return Rollback(tx, categoryInvalid);
            }
            // Ürünün kendi kategorisindeki kısayolu kullanıcı istediği için serbest
            // (doğal dizi korunuyor). Yalnız aynı kategori içinde ürün tekrarı engellenir.
            if (!string.Equals(current.CategoryId, categoryId, StringComparison.Ordinal))
            {
                // Excludes the tile being moved, then checks whether the same product already has
                // another active tile in the target category; null matching works as in the create
                // path.
                var alreadyExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    """
                    SELECT COUNT(*) FROM pos_shortcuts
                     WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
                       AND product_id=@ProductId AND is_active AND id<>@ShortcutId
                       AND ((category_id=@CategoryId) OR (category_id IS NULL AND @CategoryId IS NULL))
                    """,
                    new
                    {
                        scope.TenantId,
                        scope.BranchId,
                        scope.TerminalId,
                        current.ProductId,
                        ShortcutId = shortcutId,
                        CategoryId = categoryId
                    }, tx, cancellationToken: ct));
                if (alreadyExists > 0)
                {
                    return Rollback(
                        tx,
                        Conflict("Bu ürün bu kategoride zaten kısayol olarak bulunuyor.", "SHORTCUT_ALREADY_EXISTS"));
                }
            }

            // Computed after the duplicate check and even when the category is unchanged: with
            // tiles at 10, 20 and 30, moving the tile at 10 into its own category gives it 40,
            // which puts it last.
            var sortOrder = await GetNextSortOrderAsync(conn, tx, scope, categoryId, ct);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE pos_shortcuts
                   SET category_id=@CategoryId, sort_order=@SortOrder, updated_at=@Now
                 WHERE id=@Id
                   AND tenant_id=@TenantId
                   AND branch_id=@BranchId
                   AND terminal_id=@TerminalId
                   AND is_active
                """,
                new
                {
                    CategoryId = categoryId,
                    SortOrder = sortOrder,
                    Now = now,
                    Id = shortcutId,
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId
                }, tx, cancellationToken: ct));

            // Old and new category ids are both audited, so a move can be traced back.
            await InsertAuditAsync(conn, tx, dialect, actor, "pos.shortcut.move_category",
                "PosShortcut", shortcutId,
                new { CategoryId = current.CategoryId },
                new { CategoryId = categoryId }, now, ct);

            tx.Commit();
            return Results.Ok(new { Id = shortcutId, CategoryId = categoryId });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Writes the client-given sort_order for each listed tile in one transaction. Values are
    /// stored as sent, not renumbered, and tiles not in the list keep their values.
    /// </summary>
    private static async Task<IResult> ReorderShortcutsAsync(
        ReorderPosShortcutsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Null, empty and oversized lists all return the same INVALID_REORDER_BATCH code.
        if (request.Items is null || request.Items.Count == 0 || request.Items.Count > MaxReorderBatch)
        {
            return Invalid($"1 ile {MaxReorderBatch} arasında kısayol sıralanmalıdır.", "INVALID_REORDER_BATCH");
        }

        var ids = request.Items.Select(item => item.Id?.Trim()).ToArray();
        // Ids are trimmed before checking; any malformed id or any repeated id rejects the whole
        // batch.
        if (ids.Any(id => !IsPersistedId(id)) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
        {
            return Invalid("Sıralama listesinde geçersiz veya yinelenen kimlik var.", "INVALID_REORDER_BATCH");
        }

        // Zero is allowed, and negative values are refused.
        if (request.Items.Any(item => item.SortOrder < 0))
        {
            return Invalid("Sıra numarası negatif olamaz.", "INVALID_SORT_ORDER");
        }

        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        try
        {
            // Duplicates were already rejected, so a count equal to the list length means every
            // listed id is an active tile in this layout.
            var foundCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM pos_shortcuts
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
                   AND is_active AND id IN @Ids
                """,
                new { scope.TenantId, scope.BranchId, scope.TerminalId, Ids = ids }, tx, cancellationToken: ct));
            if (foundCount != ids.Length)
            {
                return Rollback(tx, Results.NotFound(new { error = "Sıralanan kısayollardan biri bulunamadı.", code = "SHORTCUT_NOT_FOUND" }));
            }

            // One UPDATE per item; an exception in any of them rolls back every earlier change in
            // the batch.
            foreach (var item in request.Items)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE pos_shortcuts
                       SET sort_order=@SortOrder, updated_at=@Now
                     WHERE id=@Id
                       AND tenant_id=@TenantId
                       AND branch_id=@BranchId
                       AND terminal_id=@TerminalId
                       AND is_active
                    """,
                    new
                    {
                        SortOrder = item.SortOrder,
                        Now = now,
                        Id = item.Id.Trim(),
                        scope.TenantId,
                        scope.BranchId,
                        scope.TerminalId
                    }, tx, cancellationToken: ct));
            }

            // The audit entity id is the terminal id, because the change covers many tiles, and
            // the full requested list is stored as the new value.
            await InsertAuditAsync(conn, tx, dialect, actor, "pos.shortcut.reorder",
                "PosShortcut", scope.TerminalId, null, new { Items = request.Items }, now, ct);

            tx.Commit();
            // Reports the number of items requested, which the count check above has matched to
            // existing rows.
            return Results.Ok(new { Updated = request.Items.Count });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Kısayol zemin renkini ayarlar. Null/boşsa "Otomatik" (kategori rengine döner).</summary>
    private static async Task<IResult> SetShortcutColorAsync(
        string id,
        SetPosShortcutColorRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var shortcutId = id?.Trim();
        if (!IsPersistedId(shortcutId))
        {
            return Invalid("Kısayol kimliği geçersiz.", "INVALID_SHORTCUT_ID");
        }
        var color = NormalizeOptional(request.Color);  // null/boş => otomatik

        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        try
        {
            // The colour text is stored after trimming only; null clears it.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE pos_shortcuts
                   SET color=@Color, updated_at=@Now
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active
                """,
                new { Color = color, Now = now, Id = shortcutId, scope.TenantId, scope.BranchId, scope.TerminalId }, tx,
                cancellationToken: ct));
            // Zero rows means the tile is unknown, belongs to another layout, or is inactive.
            if (updated == 0)
            {
                return Rollback(tx, Results.NotFound(new { error = "Kısayol bulunamadı.", code = "SHORTCUT_NOT_FOUND" }));
            }

            await InsertAuditAsync(conn, tx, dialect, actor, "pos.shortcut.set_color", "PosShortcut", shortcutId,
                null, new { Color = color }, now, ct);

            tx.Commit();
            return Results.Ok(new { Id = shortcutId, Color = color });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Kendi kısayol görselini ekler/değiştirir. Eski dosya yetimli kalmasın diye
    /// (katalog görselleri gibi değil, auto-prune yok) anında silinir.
    /// </summary>
    private static async Task<IResult> UploadShortcutImageAsync(
        string id,
        UploadPosShortcutImageRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Stores a new image for one tile under a freshly generated file name and removes the
        // previous image. Database and shared-store work happen in one transaction, and the local
        // cache write and old-file removal happen only after commit.
        var shortcutId = id?.Trim();
        if (!IsPersistedId(shortcutId))
        {
            return Invalid("Kısayol kimliği geçersiz.", "INVALID_SHORTCUT_ID");
        }

        // The dictionary keys include the leading dot, so the request must send ".png" rather than
        // "png"; the lowercased value is also appended to the stored file name.
        var normalizedExtension = request.Extension?.Trim().ToLowerInvariant();
        if (normalizedExtension is null || !AllowedImageExtensions.TryGetValue(normalizedExtension, out _))
        {
            return Invalid("Desteklenmeyen görsel türü. İzin verilenler: jpg, jpeg, png, webp.", "INVALID_IMAGE_EXTENSION");
        }

        byte[] bytes;
        try
        {
            // Decoding happens before the connection is opened, so malformed data costs no
            // database work.
            bytes = Convert.FromBase64String(request.Base64);
        }
        catch (FormatException)
        {
            return Invalid("Görsel verisi geçerli bir base64 içeriği değil.", "INVALID_IMAGE_DATA");
        }

        // Zero-length data is rejected with the same code as oversized data.
        if (bytes.Length == 0 || bytes.Length > MaxImageSourceBytes)
        {
            return Invalid("Görsel dosyası çok büyük (üst sınır 2 MB).", "IMAGE_TOO_LARGE");
        }

        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await conn.QuerySingleOrDefaultAsync<PosShortcutImageLookupRow>(new CommandDefinition(
                """
                SELECT id AS "Id", image_path AS "ImagePath" FROM pos_shortcuts
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active
                """,
                new { Id = shortcutId, scope.TenantId, scope.BranchId, scope.TerminalId }, tx, cancellationToken: ct));
            if (current is null)
            {
                return Rollback(tx, Results.NotFound(new { error = "Kısayol bulunamadı.", code = "SHORTCUT_NOT_FOUND" }));
            }

            // A new name on every upload, for example a 26-character id followed by ".webp"; this
            // name passes the format check in the image-serving route.
            var fileName = Ulid.NewUlid(now) + normalizedExtension;

            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE pos_shortcuts
                   SET image_path=@ImagePath, updated_at=@Now
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active
                """,
                new { ImagePath = fileName, Now = now, Id = shortcutId, scope.TenantId, scope.BranchId, scope.TerminalId },
                tx, cancellationToken: ct));
            // The content type comes from the extension map, so the stored type always matches the
            // file name's extension.
            await SharedImageStore.SaveAsync(conn, tx, "shortcut", scope.TenantId,
                fileName, AllowedImageExtensions[normalizedExtension], bytes, now, ct);

            await InsertAuditAsync(conn, tx, dialect, actor, "pos.shortcut.upload_image",
                "PosShortcut", shortcutId,
                new { current.ImagePath },
                new { ImagePath = fileName }, now, ct);

            // The old image is removed from the shared store inside the transaction, so a failed
            // commit keeps the old image reachable.
            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                await SharedImageStore.DeleteAsync(conn, tx, "shortcut", scope.TenantId, current.ImagePath, ct);
            }

            // Local files are touched only after this succeeds, so a rollback never leaves the
            // cache out of step with the stored path.
            tx.Commit();

            // Önbellek yalnız tamamlanmış DB işinden sonra.
            SharedImageStore.TryWriteCache(appDataPaths.ShortcutImagesDirectory, fileName, bytes);
            // Removes the old cached copy; an IOException here is ignored by the helper, and the
            // response still succeeds.
            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                DeleteImageFileIfExists(appDataPaths, current.ImagePath);
            }
            return Results.Ok(new { ImagePath = fileName });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Kısayoldaki görseli kaldırır (silinir); ürün kendi görseline veya placeholder'a döner.</summary>
    private static async Task<IResult> ClearShortcutImageAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IAppDataPaths appDataPaths,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Sets the tile's image path to null, deletes the stored image in the same transaction,
        // and removes the local copy after commit. A tile without an image still returns 204.
        var shortcutId = id?.Trim();
        if (!IsPersistedId(shortcutId))
        {
            return Invalid("Kısayol kimliği geçersiz.", "INVALID_SHORTCUT_ID");
        }

        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await conn.QuerySingleOrDefaultAsync<PosShortcutImageLookupRow>(new CommandDefinition(
                """
                SELECT id AS "Id", image_path AS "ImagePath" FROM pos_shortcuts
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active
                """,
                new { Id = shortcutId, scope.TenantId, scope.BranchId, scope.TerminalId }, tx, cancellationToken: ct));
            if (current is null)
            {
                return Rollback(tx, Results.NotFound(new { error = "Kısayol bulunamadı.", code = "SHORTCUT_NOT_FOUND" }));
            }

            // Runs even when there was no image, so the update time and audit row are written in
            // every case.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE pos_shortcuts
                   SET image_path=NULL, updated_at=@Now
                 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active
                """,
                new { Now = now, Id = shortcutId, scope.TenantId, scope.BranchId, scope.TerminalId }, tx, cancellationToken: ct));

            await InsertAuditAsync(conn, tx, dialect, actor, "pos.shortcut.clear_image",
                "PosShortcut", shortcutId,
                new { current.ImagePath },
                new { ImagePath = (string?)null }, now, ct);

            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                await SharedImageStore.DeleteAsync(conn, tx, "shortcut", scope.TenantId, current.ImagePath, ct);
            }

            // As with uploads, local deletion comes after commit so the file is removed only once
            // the cleared path is durable.
            tx.Commit();

            if (!string.IsNullOrEmpty(current.ImagePath))
            {
                DeleteImageFileIfExists(appDataPaths, current.ImagePath);
            }
            return Results.NoContent();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Kısayolun kendi görselini sunar; mümkünse küçük resim önbelleğinden.</summary>
    private static async Task<IResult> GetShortcutImageAsync(
        string fileName,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IAppDataPaths appDataPaths,
        CancellationToken ct)
    {
        // The name is split at its last dot: "X.png" gives extension ".png", and a name made only
        // of an extension, such as ".png", gives an empty base name.
        var name = fileName?.Trim() ?? string.Empty;
        var extension = Path.GetExtension(name).ToLowerInvariant();
        var baseName = name.Length > extension.Length ? name[..^extension.Length] : string.Empty;
        // Only a 26-character alphanumeric base with a known extension passes, so the name later
        // combined into a path holds nothing but letters, digits and that extension; everything
        // else returns 404.
        if (baseName.Length != 26
            || !baseName.All(char.IsAsciiLetterOrDigit)
            || !AllowedImageExtensions.TryGetValue(extension, out var contentType))
        {
            return Results.NotFound();
        }

        // Only the tenant id is taken from the caller; the file name alone picks the image,
        // without looking up the tile row.
        var scope = AuthenticatedScope.From(user);
        // Looks the file up in the tenant's "shortcut" store under the local images directory;
        // when it is not found, the handler returns 404.
        var availability = await SharedImageStore.EnsureLocalCopyAsync(factory, "shortcut",
            scope.TenantId, appDataPaths.ShortcutImagesDirectory, name, ct);
        if (!availability.Found)
        {
            return Results.NotFound();
        }

        // When the content comes back in memory, it is returned as-is with the content type from
        // the extension, skipping the thumbnail step.
        if (availability.MemoryContent is { } memoryBytes)
        {
            return Results.Bytes(memoryBytes, contentType);
        }

        var filePath = Path.Combine(appDataPaths.ShortcutImagesDirectory, name);
        // The cache key is prefixed with "SHORTCUT_MANUAL:" so these entries stay apart from other
        // images with the same file name in the shared thumbnail directory.
        var thumbnail = await ImageThumbnailCache.TryGetOrCreateAsync(
            filePath, appDataPaths.ThumbnailCacheDirectory, "SHORTCUT_MANUAL:" + name, ct, 320);
        // If no thumbnail is produced, the full local file is served with the extension's content
        // type.
        return thumbnail is { } jpeg
            ? Results.File(jpeg.Item1, jpeg.Item2)
            : Results.File(filePath, contentType);
    }

    /// <summary>
    /// Removes a local image copy if present; only IOException is swallowed, and the caller's
    /// result does not depend on this step.
    /// </summary>
    private static void DeleteImageFileIfExists(IAppDataPaths appDataPaths, string fileName)
    {
        try
        {
            // Callers pass the image_path stored on the tile, which this code only ever sets to
            // generated names.
            var path = Path.Combine(appDataPaths.ShortcutImagesDirectory, fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Dosya kilitliyse silme atlanır.
        }
    }

    /// <summary>
    /// Admin toplu güncelleme: seçili kısayollara tek istekte kategori taşıma, renk boyama,
    /// aktif/pasif yapma. Herhangi bir adım başarısız olursa tüm işlem geri alınır.
    /// </summary>
    private static async Task<IResult> BulkUpdateShortcutsAsync(
        BulkUpdatePosShortcutsRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Applies per-tile partial edits in one transaction: a null field keeps the current value.
        // Any invalid item, missing tile or inactive category undoes the whole batch.
        if (request.Items is null || request.Items.Count == 0 || request.Items.Count > MaxBulkBatch)
        {
            return Invalid($"1 ile {MaxBulkBatch} arasında kısayol güncellenmelidir.", "INVALID_BULK_BATCH");
        }

        // Same id rules as reorder: trimmed, 26 alphanumeric characters, no repeats.
        var ids = request.Items.Select(item => item.Id?.Trim()).ToArray();
        if (ids.Any(id => !IsPersistedId(id)) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
        {
            return Invalid("Listede geçersiz veya yinelenen kimlik var.", "INVALID_BULK_BATCH");
        }

        foreach (var item in request.Items)
        {
            // Only the format is checked here; whether the category exists and is active is
            // checked inside the transaction.
            if (item.CategoryId is not null && !IsPersistedId(item.CategoryId))
            {
                return Invalid("Kategori kimliği geçersiz.", "INVALID_CATEGORY_ID");
            }

            // The pattern is false for null, so an omitted sort order passes and later means
            // "keep".
            if (item.SortOrder is < 0)
            {
                return Invalid("Sıra numarası negatif olamaz.", "INVALID_SORT_ORDER");
            }
        }

        var actor = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        using var tx = conn.BeginTransaction();
        try
        {
            // All tiles must be active in this layout at the start, even those the batch will
            // deactivate.
            var foundCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM pos_shortcuts
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
                   AND is_active AND id IN @Ids
                """,
                new { scope.TenantId, scope.BranchId, scope.TerminalId, Ids = ids }, tx, cancellationToken: ct));
            if (foundCount != ids.Length)
            {
                return Rollback(tx, Results.NotFound(new { error = "Güncellenen kısayollardan biri bulunamadı.", code = "SHORTCUT_NOT_FOUND" }));
            }

            foreach (var item in request.Items)
            {
                // Validated per item inside the loop, so one bad category after several good items
                // still rolls back those earlier updates.
                if (item.CategoryId is not null)
                {
                    var categoryInvalid = await ValidateCategoryAsync(conn, tx, scope, item.CategoryId, ct);
                    if (categoryInvalid is not null)
                    {
                        return Rollback(tx, categoryInvalid);
                    }
                }

                // COALESCE keeps the current value when a field is null, so this path cannot clear
                // a category. Colour uses a separate HasColor flag: any non-null Color overwrites,
                // and null leaves it as it is. IsActive false soft-deletes the tile, and true
                // keeps it active.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE pos_shortcuts
                       SET category_id=COALESCE(@CategoryId, category_id),
                           sort_order=COALESCE(@SortOrder, sort_order),
                           color=CASE WHEN @HasColor THEN @Color ELSE color END,
                           is_active=COALESCE(@IsActive, is_active),
                           updated_at=@Now
                     WHERE id=@Id
                       AND tenant_id=@TenantId
                       AND branch_id=@BranchId
                       AND terminal_id=@TerminalId
                    """,
                    new
                    {
                        CategoryId = item.CategoryId,
                        SortOrder = item.SortOrder,
                        HasColor = item.Color is not null,
                        Color = item.Color,
                        IsActive = item.IsActive,
                        Now = now,
                        Id = item.Id!.Trim(),
                        scope.TenantId,
                        scope.BranchId,
                        scope.TerminalId
                    }, tx, cancellationToken: ct));
            }

            // Audited like reorder, with the terminal id and the full list of requested items.
            await InsertAuditAsync(conn, tx, dialect, actor, "pos.shortcut.bulk_update",
                "PosShortcut", scope.TerminalId, null, new { Items = request.Items }, now, ct);

            tx.Commit();
            return Results.Ok(new { Updated = request.Items.Count });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Kategori etiketleri yalnız aktif dizide gösterilir; pasif kategoriye kısayol eklenmez.</summary>
    private static async Task<IResult?> ValidateCategoryAsync(
        IDbConnection conn,
        IDbTransaction tx,
        AuthenticatedScope scope,
        string? categoryId,
        CancellationToken ct)
    {
        // Null means the tile has no category, which is always allowed.
        if (categoryId is null)
        {
            return null;
        }

        // Deleted categories and those of other tenants are not found and give 404
        // CATEGORY_NOT_FOUND.
        var category = await conn.QuerySingleOrDefaultAsync<PosShortcutCategoryLookupRow>(new CommandDefinition(
            """
            SELECT id AS "Id", is_active AS "IsActive"
              FROM categories
             WHERE id=@CategoryId AND tenant_id=@TenantId AND deleted_at IS NULL
            """,
            new { CategoryId = categoryId, scope.TenantId }, tx, cancellationToken: ct));
        // A non-null result is an error response that callers return through Rollback; null means
        // the category can be used.
        if (category is null)
        {
            return Results.NotFound(new { error = "Kategori bulunamadı.", code = "CATEGORY_NOT_FOUND" });
        }

        // An existing but inactive category gives 400, not 404, so clients can tell the two cases
        // apart.
        if (!category.IsActive)
        {
            return Invalid(
                "Satış ekranında gizli kategoriye kısayol eklenemez. Önce kategoriyi Backoffice › Kategoriler'den satış ekranında gösterin.",
                "CATEGORY_INACTIVE");
        }

        return null;
    }

    /// <summary>Aynı işlem içinde bir audit kaydı yazar.</summary>
    internal static Task InsertAuditAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string action, string entityType, string entityId,
        object? oldValue, object? newValue, DateTimeOffset now, CancellationToken ct)
    {
        // Values are serialised to JSON with System.Text.Json; a null value stays null in the row.
        var oldJson = oldValue is null ? null : System.Text.Json.JsonSerializer.Serialize(oldValue);
        var newJson = newValue is null ? null : System.Text.Json.JsonSerializer.Serialize(newValue);
        // Postgres gets the JSON text cast to jsonb; other dialects take the text as is. Only
        // these fixed fragments are interpolated into the SQL, and values still go in as
        // parameters.
        var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        // Uses the same timestamp for the row id and created_at, and the caller's own tenant,
        // branch, terminal and user ids, not the resolved layout scope.
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              {oldParam}, {newParam}, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                Action = action, EntityType = entityType, EntityId = entityId,
                OldValue = oldJson, NewValue = newJson, Now = now
            }, tx, cancellationToken: ct));
    }

    /// <summary>Kategorideki en yüksek sıradan sonra gelsin diye sonraki sort_order değeri.</summary>
    private static async Task<long> GetNextSortOrderAsync(
        IDbConnection conn,
        IDbTransaction tx,
        AuthenticatedScope scope,
        string? categoryId,
        CancellationToken ct)
    {
        // Counts only active tiles in the given category, or only uncategorised ones when it is
        // null, using the same null-matching rule as the duplicate checks.
        var maxSortOrder = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            SELECT MAX(sort_order) FROM pos_shortcuts
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
               AND is_active
               AND ((category_id=@CategoryId) OR (category_id IS NULL AND @CategoryId IS NULL))
            """,
            new { scope.TenantId, scope.BranchId, scope.TerminalId, CategoryId = categoryId }, tx, cancellationToken: ct));
        // An empty category gives 0 + 10 = 10; a maximum of 40 gives 50.
        return (maxSortOrder ?? 0) + 10;
    }

    /// <summary>
    /// For example " abc " becomes "abc", while null, "" and "   " all become null.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// True only for a non-null string of exactly 26 ASCII letters or digits; leading or trailing
    /// spaces fail, which is why callers trim first.
    /// </summary>
    private static bool IsPersistedId(string? value)
        => value is { Length: 26 } && value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// All 400 responses share the { error, code } body that clients switch on.
    /// </summary>
    private static IResult Invalid(string message, string code)
        => Results.BadRequest(new { error = message, code });

    /// <summary>
    /// 409 with the same { error, code } body as the 400 responses.
    /// </summary>
    private static IResult Conflict(string message, string code)
        => Results.Conflict(new { error = message, code });

    /// <summary>
    /// Rolls back and hands the result back, so handlers can return it directly; no exception is
    /// thrown, so the outer catch does not roll back again.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }

    /// <summary>
    /// Keys include the dot and match case-insensitively. The mapped content type is used both when
    /// storing an upload and when serving a file.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp"
    };
}
