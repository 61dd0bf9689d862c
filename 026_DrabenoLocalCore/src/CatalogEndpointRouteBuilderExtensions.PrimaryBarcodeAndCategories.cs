/*
 * Manages product-level primary barcodes and tenant-scoped catalog categories through Dapper SQL.
 * The barcode helpers take the caller's connection and transaction, so their updates commit or
 * roll back together with the caller's other work. Each category endpoint validates its input
 * first, then opens its own connection and transaction, and rolls back on a failure result or any
 * exception. Rows are never physically removed: deleting sets deleted_at, and every UPDATE here
 * increments row_version. Where shown, changed categories and products are followed by outbox
 * events written in the same transaction, so the events exist only if the data change commits.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Services.Catalog;
using Drabeno.LocalCore.V.Catalog.Models;

namespace Drabeno.LocalCore;

/// <summary>
/// Kategori ve ürün master verisinin yönetimi.
/// </summary>
public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Picks the earliest-created live barcode that belongs to the product itself (variant_id null
    /// or empty) and flags it primary. Ties on created_at are broken by the barcode text. It does
    /// not clear is_primary on other rows.
    /// </summary>
    private static async Task PromoteOldestProductBarcodeAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string productId, CancellationToken ct)
    {
        var candidateId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
             SELECT id FROM product_barcodes
              WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
                AND (variant_id IS NULL OR variant_id = '')
              ORDER BY created_at, barcode
              LIMIT 1
            """, new { TenantId = scope.TenantId, ProductId = productId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // With no live product-level barcode left, the product simply ends up with no primary.
        if (candidateId is null) return;
        await conn.ExecuteAsync(new CommandDefinition("""
             UPDATE product_barcodes
                SET is_primary=@IsPrimary, row_version=row_version + 1
              WHERE id=@Id AND tenant_id=@TenantId
            """, new { IsPrimary = true, Id = candidateId, TenantId = scope.TenantId }, tx,
            flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Makes barcode the product's primary, or removes the primary when barcode is null.
    /// activeOwner is an existing row to promote in place; a fresh row is inserted only when it is
    /// null. Every statement uses the caller's transaction.
    /// </summary>
    internal static async Task ApplyPrimaryBarcodeAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, string productId, string? barcode, CatalogBarcodeRow? activeOwner,
        string origin, DateTimeOffset now, CancellationToken ct)
    {
        // Sorting by is_primary DESC selects the flagged primary if there is one, otherwise the
        // oldest product-level row. Example: A (oldest, not primary) and B (primary) yields B; if
        // neither is flagged, A is chosen.
        var primary = await conn.QueryFirstOrDefaultAsync<CatalogBarcodeRow>(new CommandDefinition("""
             SELECT id AS "Id", product_id AS "ProductId", barcode AS "Barcode", variant_id AS "VariantId"
              FROM product_barcodes
             WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
               AND (variant_id IS NULL OR variant_id = '')
             ORDER BY is_primary DESC, created_at
             LIMIT 1
            """, new { TenantId = scope.TenantId, ProductId = productId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        // Null means clear the primary. The current one is soft-deleted and the oldest remaining
        // row is promoted. Example: primary P with older Q and newer R left; P is deleted and Q
        // becomes primary.
        if (barcode is null)
        {
            if (primary is null) return;
            await SoftDeleteBarcodeAsync(conn, tx, scope, primary.Id, now, ct);
            await PromoteOldestProductBarcodeAsync(conn, tx, scope, productId, ct);
            return;
        }

        // Ordinal comparison, so a change of letter case counts as a different barcode and is not
        // skipped.
        if (primary is not null && string.Equals(primary.Barcode, barcode, StringComparison.Ordinal))
            return;

        // The owner row is flagged primary after DemoteProductBarcodesAsync runs for this product.
        // The previous primary is not soft-deleted on this path. Nothing new is inserted.
        if (activeOwner is not null)
        {
            await DemoteProductBarcodesAsync(conn, tx, scope, productId, ct);
            await conn.ExecuteAsync(new CommandDefinition("""
                 UPDATE product_barcodes
                    SET is_primary=@IsPrimary, row_version=row_version + 1
                  WHERE id=@Id AND tenant_id=@TenantId
                """, new { IsPrimary = true, Id = activeOwner.Id, TenantId = scope.TenantId }, tx,
                flags: CommandFlags.Buffered, cancellationToken: ct));
            return;
        }

        // The old primary is soft-deleted before the insert, which also clears its is_primary
        // flag. The new row is inserted with is_primary true, a fixed pack_size of 1000, the given
        // origin, and a ULID generated from now.
        if (primary is not null) await SoftDeleteBarcodeAsync(conn, tx, scope, primary.Id, now, ct);
        await conn.ExecuteAsync(new CommandDefinition("""
             INSERT INTO product_barcodes
             (id, tenant_id, product_id, barcode, is_primary, pack_size, origin, created_at)
            VALUES
             (@Id, @TenantId, @ProductId, @Barcode, @IsPrimary, @PackSize, @Origin, @Now)
            """, new
        {
            Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(now),
            TenantId = scope.TenantId,
            ProductId = productId,
            Barcode = barcode,
            IsPrimary = true,
            PackSize = 1000L,
            Origin = origin,
            Now = now
        }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// The deleted_at IS NULL guard turns a repeated call on the same row into a no-op, so the
    /// first deleted_at and row_version are kept.
    /// </summary>
    private static Task SoftDeleteBarcodeAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string barcodeId, DateTimeOffset now, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
             UPDATE product_barcodes
                SET deleted_at=@Now, is_primary=@IsPrimary, row_version=row_version + 1
              WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
            """, new { Now = now, IsPrimary = false, Id = barcodeId, TenantId = scope.TenantId }, tx,
            flags: CommandFlags.Buffered, cancellationToken: ct));

    /// <summary>
    /// Writes a ProductUpdated outbox event whose id is derived from the payload version, the salt
    /// and the product id. The salt is therefore what separates two emits made at the same version.
    /// If ProductAsync returns null, no event is written.
    /// </summary>
    private static async Task EmitProductUpdatedWithSaltAsync(IDbConnection conn, IDbTransaction tx,
        SqlDialect dialect, AuthenticatedScope scope, string productId, string salt, DateTimeOffset now,
        CancellationToken ct)
    {
        var payload = await MasterDataPayloads.ProductAsync(conn, tx, dialect, scope.TenantId, productId, ct);
        if (payload is null) return;
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            Ulid.Derive($"ProductUpdated:{payload.Value.Version}:{salt}", productId),
            scope.TenantId, scope.BranchId, scope.TerminalId, "Product", productId, "ProductUpdated",
            1, payload.Value.Version, OutboxWriter.Serialize(payload.Value.Payload), now), ct);
    }

    // ---- Kategoriler ---------------------------------------------------------

    static async Task<IResult> GetCategoriesAsync(bool? includeInactive, ClaimsPrincipal user, IDbConnectionFactory factory,
        CancellationToken ct)
    {
        // Lists live categories for the caller's tenant without opening a transaction.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // ProductCount counts only live products whose category_id is this category, not products
        // in child categories. Results are sorted by sort_order and then by name.
        var rows = await conn.QueryListSafeAsync<CatalogCategoryRow>(new CommandDefinition("""
             SELECT c.id AS "Id",
                    c.name AS "Name",
                    c.parent_id AS "ParentId",
                    c.color AS "Color",
                    c.sort_order AS "SortOrder",
                    c.is_active AS "IsActive",
                    (SELECT COUNT(*)
                       FROM products p
                      WHERE p.tenant_id=c.tenant_id
                        AND p.category_id=c.id
                        AND p.deleted_at IS NULL) AS "ProductCount",
                    c.row_version AS "RowVersion"
               FROM categories c
              WHERE c.tenant_id=@TenantId
                AND c.deleted_at IS NULL
                AND (@IncludeInactive OR c.is_active)
              ORDER BY c.sort_order, c.name
            """, new { TenantId = scope.TenantId, IncludeInactive = includeInactive ?? true }, flags: CommandFlags.Buffered,
            cancellationToken: ct));
        // An omitted includeInactive defaults to true, so every live category is returned; only an
        // explicit false filters to active ones.
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// Shares the toggle path with reactivation and differs only in the target flag and the audit
    /// action name.
    /// </summary>
    static Task<IResult> DeactivateCategoryAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct) =>
        SetCategoryActiveAsync(id, false, "category.deactivate", user, factory, dialect, clock, ct);

    static Task<IResult> ReactivateCategoryAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct) =>
        SetCategoryActiveAsync(id, true, "category.reactivate", user, factory, dialect, clock, ct);

    /// <summary>
    /// Sets is_active on a live category, then writes an audit row and a category upsert event in
    /// the same transaction. Setting a value the category already has still matches the row, so
    /// row_version is bumped and the audit and event are written anyway.
    /// </summary>
    static async Task<IResult> SetCategoryActiveAsync(string id, bool isActive, string auditAction, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var categoryId = id?.Trim();
        // The id is trimmed and must pass IsPersistedId before any connection is opened.
        if (!IsPersistedId(categoryId)) return Invalid("Kategori kimliği geçersiz.", "INVALID_CATEGORY_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var changed = await conn.ExecuteAsync(new CommandDefinition("""
                 UPDATE categories
                    SET is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                  WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """, new { IsActive = isActive, Now = now, Id = categoryId, TenantId = scope.TenantId }, tx,
                flags: CommandFlags.Buffered, cancellationToken: ct));
            // Zero rows means the id is unknown, belongs to another tenant, or is already
            // soft-deleted; each case returns 404.
            if (changed == 0) return Rollback(tx, Results.NotFound(new { error = "Kategori bulunamadı.", code = "CATEGORY_NOT_FOUND" }));

            await InsertAuditAsync(conn, tx, dialect, scope, auditAction, "Category", categoryId, null,
                new { id = categoryId, isActive }, now, ct);
            await EmitCategoryUpsertedAsync(conn, tx, dialect, scope, categoryId, now, ct);
            // Commits only after the audit row and the outbox event have been written.
            tx.Commit();
            return Results.Ok(new { id = categoryId, isActive });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Soft-deletes and deactivates a category. Its live products are detached (category_id set to
    /// NULL) and its live direct children are moved to the top level (parent_id set to NULL). It
    /// then emits events for the category, each moved child and each detached product.
    /// </summary>
    static async Task<IResult> DeleteCategoryAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var categoryId = id?.Trim();
        if (!IsPersistedId(categoryId)) return Invalid("Kategori kimliği geçersiz.", "INVALID_CATEGORY_ID");
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var changed = await conn.ExecuteAsync(new CommandDefinition("""
                 UPDATE categories
                    SET deleted_at=@Now, is_active=@IsActive, updated_at=@Now, row_version=row_version + 1
                  WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """, new { Now = now, IsActive = false, Id = categoryId, TenantId = scope.TenantId }, tx,
                flags: CommandFlags.Buffered, cancellationToken: ct));
            if (changed == 0) return Rollback(tx, Results.NotFound(new { error = "Kategori bulunamadı.", code = "CATEGORY_NOT_FOUND" }));
            // Product ids must be read before the detaching UPDATE below; afterwards category_id
            // no longer matches, and these products would get no ProductUpdated event.
            var orphanedProductIds = (await conn.QueryAsync<string>(new CommandDefinition("""
                SELECT id FROM products WHERE category_id=@CategoryId AND tenant_id=@TenantId AND deleted_at IS NULL
                """, new { CategoryId = categoryId, TenantId = scope.TenantId }, tx, flags: CommandFlags.Buffered,
                cancellationToken: ct))).ToList();

            await conn.ExecuteAsync(new CommandDefinition("""
                 UPDATE products
                    SET category_id=NULL, updated_at=@Now, row_version=row_version + 1
                  WHERE category_id=@CategoryId AND tenant_id=@TenantId AND deleted_at IS NULL
                """, new { CategoryId = categoryId, Now = now, TenantId = scope.TenantId }, tx,
                flags: CommandFlags.Buffered, cancellationToken: ct));
            // Only direct children are moved; grandchildren keep their own parents. Ordering by
            // sort_order and id fixes the order of the child events below.
            var movedChildIds = (await conn.QueryAsync<string>(new CommandDefinition("""
                SELECT id FROM categories WHERE parent_id=@CategoryId AND tenant_id=@TenantId AND deleted_at IS NULL ORDER BY sort_order, id
                """, new { CategoryId = categoryId, TenantId = scope.TenantId }, tx, flags: CommandFlags.Buffered,
                cancellationToken: ct))).ToList();
            // When there are no children the UPDATE is skipped, and the audit details below become
            // null.
            if (movedChildIds.Count > 0)
                await conn.ExecuteAsync(new CommandDefinition("""
                     UPDATE categories
                        SET parent_id=NULL, updated_at=@Now, row_version=row_version + 1
                      WHERE parent_id=@CategoryId AND tenant_id=@TenantId AND deleted_at IS NULL
                    """, new { CategoryId = categoryId, Now = now, TenantId = scope.TenantId }, tx,
                    flags: CommandFlags.Buffered, cancellationToken: ct));

            await InsertAuditAsync(conn, tx, dialect, scope, "category.delete", "Category", categoryId, null,
                movedChildIds.Count == 0 ? null : new { movedChildIds }, now, ct);
            await EmitCategoryUpsertedAsync(conn, tx, dialect, scope, categoryId, now, ct);
            // Each moved child gets its own upsert event because its parent_id changed.
            foreach (var childId in movedChildIds) await EmitCategoryUpsertedAsync(conn, tx, dialect, scope, childId, now, ct);
            foreach (var productId in orphanedProductIds) await EmitProductEventAsync(conn, tx, dialect, scope, productId,
                "ProductUpdated", now, ct);
            tx.Commit();
            // The response reports how many child categories were moved to the top level.
            return Results.Ok(new { id = categoryId, movedChildCount = movedChildIds.Count });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Validates a new category, generates its ULID from now, and delegates the insert to
    /// CreateCategoryCoreAsync inside a transaction. A failure result is mapped to an HTTP result
    /// and rolled back.
    /// </summary>
    static async Task<IResult> CreateCategoryAsync(CreateCatalogCategoryRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var name = request.Name?.Trim();
        var parentId = NormalizeOptional(request.ParentId);
        // The name is trimmed first, so whitespace-only input is rejected and the 160-character
        // limit applies to the trimmed text.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 160) return Invalid("Kategori adı zorunludur ve 160 karakteri geçemez.", "INVALID_CATEGORY_NAME");
        if (parentId is not null && !IsPersistedId(parentId)) return Invalid("Üst kategori kimliği geçersiz.", "INVALID_PARENT_CATEGORY");
        var color = NormalizeOptional(request.Color);
        if (color is not null && !IsValidCategoryColor(color)) return Invalid("Renk kodu geçersiz.", "INVALID_CATEGORY_COLOR");
        // The property pattern does not match null, so an omitted SortOrder passes validation;
        // only negative values are rejected.
        if (request.SortOrder is < 0) return Invalid("Sıra numarası negatif olamaz.", "INVALID_CATEGORY_SORT_ORDER");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var categoryId = Ulid.NewUlid(now);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var result = await CreateCategoryCoreAsync(conn, tx, dialect, scope, categoryId,
                name, parentId, color, request.SortOrder, now, ct);
            if (!result.Success) return Rollback(tx, MapCoreFailure(result));
            tx.Commit();
            // The Location path and the body both use the id generated before the transaction
            // opened.
            return Results.Created($"/backoffice/categories/{categoryId}", new { id = categoryId });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Validates and applies a full category update through UpdateCategoryCoreAsync, passing the
    /// client's RowVersion along to that call.
    /// </summary>
    static async Task<IResult> UpdateCategoryAsync(string id, UpdateCatalogCategoryRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var categoryId = id?.Trim();
        if (!IsPersistedId(categoryId)) return Invalid("Kategori kimliği geçersiz.", "INVALID_CATEGORY_ID");
        var name = request.Name?.Trim();
        var parentId = NormalizeOptional(request.ParentId);
        if (string.IsNullOrWhiteSpace(name) || name.Length > 160) return Invalid("Kategori adı zorunludur ve 160 karakteri geçemez.", "INVALID_CATEGORY_NAME");
        if (parentId is not null && !IsPersistedId(parentId)) return Invalid("Üst kategori kimliği geçersiz.", "INVALID_PARENT_CATEGORY");
        var color = NormalizeOptional(request.Color);
        if (color is not null && !IsValidCategoryColor(color)) return Invalid("Renk kodu geçersiz.", "INVALID_CATEGORY_COLOR");
        if (request.SortOrder < 0) return Invalid("Sıra numarası negatif olamaz.", "INVALID_CATEGORY_SORT_ORDER");
        // Row versions below 1 are rejected before opening a connection.
        if (request.RowVersion < 1) return Invalid("Kategori sürümü geçersiz.", "INVALID_ROW_VERSION");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var result = await UpdateCategoryCoreAsync(conn, tx, dialect, scope, categoryId,
                name, parentId, color, request.SortOrder, request.RowVersion, now, ct);
            if (!result.Success) return Rollback(tx, MapCoreFailure(result));
            tx.Commit();
            // The new rowVersion is computed as the request value plus one rather than read back.
            // Example: a request with RowVersion 4 gets 5 in the response.
            return Results.Ok(new { id = categoryId, rowVersion = request.RowVersion + 1 });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Returns 10 more than the largest sort_order among the tenant's live categories, at any
    /// nesting level. Example: a maximum of 30 gives 40, and a tenant with no categories gets 10.
    /// </summary>
    private static async Task<long> GetNextCategorySortOrderAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, CancellationToken ct)
    {
        var maxSort = await conn.ExecuteScalarAsync<long?>(new CommandDefinition("""
             SELECT MAX(sort_order) FROM categories WHERE tenant_id=@TenantId AND deleted_at IS NULL
            """, new { TenantId = scope.TenantId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return (maxSort ?? 0) + 10;
    }

    /// <summary>
    /// Assigns sort orders 10, 20, 30 and so on by position in the list, then emits an upsert event
    /// for each category and one audit row.
    /// </summary>
    static async Task<IResult> ReorderCategoriesAsync(ReorderCatalogCategoriesRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // A null list becomes empty, and each id is trimmed before it is checked.
        var orderedIds = (request.OrderedIds ?? []).Select(static id => id?.Trim()).ToList();
        // Rejects an empty list, any invalid id, and duplicates compared ordinally. Example: ["a",
        // "a"] fails because it has 1 distinct id against a count of 2.
        if (orderedIds.Count == 0 || orderedIds.Any(static id => !IsPersistedId(id)) ||
            orderedIds.Distinct(StringComparer.Ordinal).Count() != orderedIds.Count)
            return Invalid("Geçersiz kategori sırası.", "INVALID_CATEGORY_ORDER");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Dapper expands IN @Ids into one parameter per id. Duplicates were already rejected,
            // so an equal count means every id is a live category of this tenant.
            var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
                 SELECT COUNT(*) FROM categories WHERE tenant_id=@TenantId AND deleted_at IS NULL AND id IN @Ids
                """, new { TenantId = scope.TenantId, Ids = orderedIds }, tx, flags: CommandFlags.Buffered,
                cancellationToken: ct));
            if (count != orderedIds.Count) return Rollback(tx, Results.NotFound(new { error = "Bazı kategoriler bulunamadı.", code = "CATEGORY_NOT_FOUND" }));

            // Categories left out of the list keep their current sort_order. Example: ["b", "a"]
            // sets b to 10 and a to 20.
            for (var index = 0; index < orderedIds.Count; index++)
            {
                await conn.ExecuteAsync(new CommandDefinition("""
                     UPDATE categories
                        SET sort_order=@SortOrder, updated_at=@Now, row_version=row_version + 1
                      WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                    """, new { SortOrder = (index + 1) * 10L, Now = now, Id = orderedIds[index], TenantId = scope.TenantId },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await EmitCategoryUpsertedAsync(conn, tx, dialect, scope, orderedIds[index], now, ct);
            }
            // A single audit row records the whole reorder, with the target id "bulk".
            await InsertAuditAsync(conn, tx, dialect, scope, "category.reorder", "Category", "bulk", null,
                new { orderedIds }, now, ct);
            tx.Commit();
            return Results.NoContent();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Accepts exactly '#' followed by six hex digits in either letter case, for example "#1a2B3c".
    /// Short forms such as "#FFF" fail the length check.
    /// </summary>
    private static bool IsValidCategoryColor(string color)
    {
        if (color.Length != 7 || color[0] != '#') return false;
        for (var i = 1; i < color.Length; i++) if (!Uri.IsHexDigit(color[i])) return false;
        return true;
    }

}
