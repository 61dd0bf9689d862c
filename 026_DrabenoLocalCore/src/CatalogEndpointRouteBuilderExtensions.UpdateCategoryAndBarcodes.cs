/*
 * Handles catalog writes for categories and product barcodes: updating a category, checking
 * category and product input, and the backoffice routes that list, add and remove a product's
 * barcodes. The HTTP handlers open a connection and a transaction, call a core method that takes
 * that connection and transaction, commit on success, and roll back on a failure outcome or an
 * exception. The core methods do their reads, writes, audit row and change event inside the
 * caller's transaction, so these either commit or roll back together. Each query is filtered by
 * the caller's tenant and skips soft-deleted rows.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Patron.Shared;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Services.Catalog;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Applies a category edit under optimistic concurrency: the caller must send the row_version
    /// it last read. It returns a failure outcome instead of throwing, so the caller decides
    /// whether to roll back. On success the new version is rowVersion + 1; for example, an edit
    /// sent with version 4 stores and returns 5.
    /// </summary>
    internal static async Task<CatalogCoreOutcome> UpdateCategoryCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string categoryId, string name, string? parentId, string? color, long sortOrder,
        long rowVersion, DateTimeOffset now, CancellationToken ct)
    {
        // Reads the current row inside the transaction so the version check and the audit's old
        // values come from the same snapshot the update will use.
        var current = await conn.QuerySingleOrDefaultAsync<CatalogCategoryUpdateRow>(
            new CommandDefinition("""
                SELECT id AS "Id", name AS "Name", parent_id AS "ParentId", color AS "Color",
                       sort_order AS "SortOrder", row_version AS "RowVersion"
                  FROM categories
                 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
                """, new { Id = categoryId, scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (current is null)
            return new CatalogCoreOutcome("CATEGORY_NOT_FOUND", "Kategori bulunamadı.");
        // An early stale-version exit that also returns the stored version, so the client can see
        // which version it should reload.
        if (current.RowVersion != rowVersion)
            return new CatalogCoreOutcome("ROW_VERSION_CONFLICT", "Kategori başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.",
                Version: current.RowVersion);

        // Ordinal comparison, so ids that differ only in case count as different parents.
        if (parentId is not null && string.Equals(parentId, categoryId, StringComparison.Ordinal))
            return new CatalogCoreOutcome("INVALID_PARENT_CATEGORY", "Bir kategori kendisinin üst kategorisi olamaz.");

        if (parentId is not null)
        {
            // When the parent is unchanged, the method only checks that the parent still exists
            // and is not deleted. A changed parent goes through ValidateCategoryParentAsync
            // instead, which gets the category's own id as well.
            if (string.Equals(parentId, current.ParentId, StringComparison.Ordinal))
            {
                var parentCount = await conn.ExecuteScalarAsync<long>(
                    new CommandDefinition("""
                        SELECT COUNT(*) FROM categories
                         WHERE id=@ParentId AND tenant_id=@TenantId AND deleted_at IS NULL
                        """, new { ParentId = parentId, scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                if (parentCount == 0)
                    return new CatalogCoreOutcome("PARENT_CATEGORY_NOT_FOUND", "Üst kategori bulunamadı.");
            }
            else
            {
                var parentValidation = await ValidateCategoryParentAsync(conn, tx, scope, categoryId, parentId, ct);
                if (parentValidation is not null)
                    return parentValidation;
            }
        }

        // Name uniqueness is case-insensitive through LOWER and is limited to the tenant's live
        // categories, leaving out this category itself so it can be saved under its own name.
        var duplicateCount = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition("""
                SELECT COUNT(*) FROM categories
                 WHERE tenant_id=@TenantId AND id<>@Id AND LOWER(name)=LOWER(@Name) AND deleted_at IS NULL
                """, new { scope.TenantId, Id = categoryId, Name = name }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (duplicateCount != 0)
            return new CatalogCoreOutcome("CATEGORY_ALREADY_EXISTS", "Bu kategori adı zaten kullanılıyor.");

        // The WHERE clause repeats the row_version check, so a concurrent edit made after the
        // SELECT above matches zero rows rather than being overwritten.
        var changed = await conn.ExecuteAsync(
            new CommandDefinition("""
                UPDATE categories
                   SET name=@Name,
                       name_normalized=@NameNormalized,
                       parent_id=@ParentId,
                       color=@Color,
                       sort_order=@SortOrder,
                       updated_at=@Now,
                       row_version=row_version + 1
                 WHERE id=@Id AND tenant_id=@TenantId AND row_version=@RowVersion AND deleted_at IS NULL
                """, new
                {
                    Id = categoryId,
                    scope.TenantId,
                    Name = name,
                    NameNormalized = NormalizeCategoryName(name),
                    ParentId = parentId,
                    Color = color,
                    SortOrder = sortOrder,
                    Now = now,
                    RowVersion = rowVersion,
                }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Zero rows changed means the version moved or the row was deleted after the first read;
        // unlike the early check, no current version is returned here.
        if (changed != 1)
            return new CatalogCoreOutcome("ROW_VERSION_CONFLICT", "Kategori başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.");

        // The audit records the values read before the update as old and the values sent as new,
        // with the new version number.
        await InsertAuditAsync(conn, tx, dialect, scope, "category.update", "Category", categoryId,
            new { Name = current.Name, ParentId = current.ParentId, Color = current.Color, current.SortOrder, current.RowVersion },
            new { Name = name, ParentId = parentId, Color = color, SortOrder = sortOrder, RowVersion = rowVersion + 1 }, now, ct);
        await EmitCategoryUpsertedAsync(conn, tx, dialect, scope, categoryId, now, ct);
        return CatalogCoreOutcome.Ok(categoryId, rowVersion + 1);
    }

    /// <summary>
    /// Checks request fields without touching the database and returns the first failure as a code
    /// and message, or null when all fields pass. Name is required and at most 160 characters after
    /// trimming, so a padded name still counts only its text; a null parent, color or sort order is
    /// not checked.
    /// </summary>
    internal static (string Code, string Message)? ValidateCategoryFields(string? name, string? parentId, string? color, long? sortOrder)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 160)
            return ("INVALID_CATEGORY_NAME", "Kategori adı zorunludur ve 160 karakteri geçemez.");
        if (parentId is not null && !IsPersistedId(parentId))
            return ("INVALID_PARENT_CATEGORY", "Üst kategori kimliği geçersiz.");
        if (color is not null && !IsValidCategoryColor(color))
            return ("INVALID_CATEGORY_COLOR", "Renk kodu geçersiz.");
        if (sortOrder.HasValue && sortOrder.Value < 0)
            return ("INVALID_CATEGORY_SORT_ORDER", "Sıra numarası negatif olamaz.");

        return null;
    }

    /// <summary>
    /// Adapts ValidateProduct, which yields an HTTP result, to the plain code and message tuple
    /// that command callers use.
    /// </summary>
    internal static (string Code, string Message)? ValidateProductForCommand(CreateCatalogProductRequest request)
    {
        var validation = ValidateProduct(request);
        if (validation is null)
            return null;

        // Reads the "code" and "message" properties of the result's value by reflection; any that
        // are missing or not strings fall back to generic text.
        if (validation is IValueHttpResult { Value: { } value })
        {
            var type = value.GetType();
            var code = type.GetProperty("code")?.GetValue(value) as string;
            var message = type.GetProperty("message")?.GetValue(value) as string;
            return (code ?? "VALIDATION", message ?? "Ürün isteği geçersiz.");
        }

        return ("VALIDATION", "Ürün isteği geçersiz.");
    }

    /// <summary>
    /// Registers the three barcode routes: listing needs the product.view policy, while adding and
    /// removing need product.manage.
    /// </summary>
    public static IEndpointRouteBuilder MapProductBarcodeEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/products/{productId}/barcodes", ListProductBarcodesAsync)
            .RequireAuthorization("product.view");
        app.MapPost("/backoffice/products/{productId}/barcodes", AddProductBarcodeAsync)
            .RequireAuthorization("product.manage");
        app.MapDelete("/backoffice/products/{productId}/barcodes/{barcodeId}", RemoveProductBarcodeAsync)
            .RequireAuthorization("product.manage");
        return app;
    }

    /// <summary>
    /// Read-only listing with no transaction; only product-level barcodes pass
    /// ProductLevelBarcodeFilter. Primary barcodes come first, then the rest from oldest to newest.
    /// </summary>
    private static async Task<IResult> ListProductBarcodesAsync(
        string productId, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // dialect.BoolAsInt gives an integer form of is_primary that maps into IsPrimaryValue; any
        // non-zero value is reported as primary.
        var primaryCol = dialect.BoolAsInt("is_primary");
        var rows = await conn.QueryAsync<ProductBarcodeListRow>(new CommandDefinition(
            $"""
            SELECT id AS "Id", barcode AS "Barcode", {primaryCol} AS "IsPrimaryValue",
                   pack_size AS "PackSize"
              FROM product_barcodes
             WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
               {ProductLevelBarcodeFilter}
             ORDER BY is_primary DESC, created_at
            """, new { scope.TenantId, ProductId = productId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Pack size is stored as units times 1000, so dividing by 1000 gives back the units the
        // caller sent; for example, a stored 12000 is listed as 12.
        return Results.Ok(new
        {
            barcodes = rows.Select(r => new
            {
                id = r.Id,
                barcode = r.Barcode,
                isPrimary = r.IsPrimaryValue != 0,
                packSizeUnits = r.PackSize / 1000,
            }),
        });
    }

    /// <summary>
    /// Runs the add in one transaction. A failure outcome is rolled back and mapped to an HTTP
    /// error by MapCoreFailure, and an exception rolls back and is rethrown.
    /// </summary>
    private static async Task<IResult> AddProductBarcodeAsync(
        string productId, AddProductBarcodeRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var (outcome, added) = await AddProductBarcodeCoreAsync(conn, tx, dialect, scope, productId,
                request.Barcode, request.IsPrimary, request.PackSize, now, ct, request.Origin);
            if (!outcome.Success)
                return Rollback(tx, MapCoreFailure(outcome));
            tx.Commit();
            // On success the core method always returns a non-null added row, which makes the
            // null-forgiving operator hold; the Location header points at the new barcode id.
            return Results.Created($"/backoffice/products/{productId}/barcodes/{added!.Id}",
                new { id = added.Id, barcode = added.Barcode, isPrimary = added.IsPrimary, packSizeUnits = added.PackSizeUnits });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Same transaction pattern as adding: commit only when the core outcome succeeds.
    /// </summary>
    private static async Task<IResult> RemoveProductBarcodeAsync(
        string productId, string barcodeId, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var outcome = await RemoveProductBarcodeCoreAsync(conn, tx, dialect, scope, productId, barcodeId, now, ct);
            if (!outcome.Success)
                return Rollback(tx, MapCoreFailure(outcome));
            tx.Commit();
            return Results.Ok(new { success = true });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Adds a product-level barcode and keeps the primary flag consistent: a product's first
    /// barcode always becomes primary. A later barcode becomes primary only on request, and then
    /// the existing ones are demoted. Input checks run before any query, so bad input never touches
    /// the database.
    /// </summary>
    internal static async Task<(CatalogCoreOutcome Outcome, ProductBarcodeAdded? Added)> AddProductBarcodeCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string productId,
        string? rawBarcode, bool? requestedPrimary, long? requestedPackSizeUnits, DateTimeOffset now, CancellationToken ct,
        string? declaredOrigin = null)
    {
        // An origin that Normalize rejects or that is missing falls back to "TYPED".
        var origin = BarcodeOrigin.Normalize(declaredOrigin) ?? "TYPED";
        var barcode = string.IsNullOrWhiteSpace(rawBarcode) ? null : rawBarcode.Trim();
        if (barcode is null)
            return (new CatalogCoreOutcome("INVALID_BARCODE", "Barkod boş olamaz."), null);
        if (barcode.Length > MaxBarcodeLength)
            return (new CatalogCoreOutcome("INVALID_BARCODE", $"Barkod {MaxBarcodeLength} karakteri geçemez."), null);

        // Pack size defaults to 1 and must be between 1 and 1000 units inclusive, so 0 or 1001 is
        // rejected.
        var packSizeUnits = requestedPackSizeUnits ?? 1L;
        if (packSizeUnits < 1 || packSizeUnits > 1000)
            return (new CatalogCoreOutcome("INVALID_PACK_SIZE", $"Koli adedi 1 ile {1000L} arasında olmalıdır."), null);

        var productCount = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition("SELECT COUNT(*) FROM products WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL",
                new { ProductId = productId, scope.TenantId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (productCount == 0)
            return (new CatalogCoreOutcome("PRODUCT_NOT_FOUND", "Ürün bulunamadı."), null);

        // Duplicates are checked across the whole tenant, not just this product, with an exact
        // match on the trimmed text and no other filter, so barcodes on other products count as
        // clashes too.
        var duplicateCount = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition("SELECT COUNT(*) FROM product_barcodes WHERE tenant_id=@TenantId AND barcode=@Barcode AND deleted_at IS NULL",
                new { scope.TenantId, Barcode = barcode }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (duplicateCount != 0)
            return (new CatalogCoreOutcome("BARCODE_ALREADY_EXISTS", $"{barcode} barkodu zaten kullanılıyor."), null);

        var hasActiveBarcode = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(
                $"""
                SELECT COUNT(*) FROM product_barcodes
                 WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
                   {ProductLevelBarcodeFilter}
                """,
                new { scope.TenantId, ProductId = productId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Counts only product-level barcodes; with none, the new one is forced primary even if the
        // request asked for false.
        var isPrimary = hasActiveBarcode == 0 || (requestedPrimary ?? false);
        // Demotion runs before the insert so that the new row is the only product-level primary
        // once it is written.
        if (isPrimary && hasActiveBarcode != 0)
            await DemoteProductBarcodesAsync(conn, tx, scope, productId, ct);

        // The id is a ULID generated from the request time.
        var barcodeId = Ulid.NewUlid(now);
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO product_barcodes (id, tenant_id, product_id, barcode, is_primary, pack_size, origin, created_at)
                VALUES (@Id, @TenantId, @ProductId, @Barcode, @IsPrimary, @PackSize, @Origin, @Now)
                """,
                new
                {
                    Id = barcodeId.ToString(),
                    scope.TenantId,
                    ProductId = productId,
                    Barcode = barcode,
                    IsPrimary = isPrimary,
                    PackSize = packSizeUnits * 1000L,
                    Origin = origin,
                    Now = now,
                }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        await InsertAuditAsync(conn, tx, dialect, scope, "product.barcode.add", "Product", productId, oldValue: null,
            newValue: new { BarcodeId = barcodeId.ToString(), Barcode = barcode, IsPrimary = isPrimary, PackSizeUnits = packSizeUnits },
            now: now, ct: ct);
        // The salt includes the barcode id and the action, so each add produces a distinct
        // product-updated event even when the product row itself is unchanged.
        await EmitProductUpdatedWithSaltAsync(conn, tx, dialect, scope, productId, "B:" + barcodeId + ":added", now, ct);

        return (CatalogCoreOutcome.Ok(barcodeId.ToString()),
            new ProductBarcodeAdded(barcodeId.ToString(), barcode, isPrimary, packSizeUnits));
    }

    /// <summary>
    /// Soft-deletes one product-level barcode. If that barcode was primary, it hands the primary
    /// flag on to the oldest remaining one, and it always writes an audit entry and an event.
    /// </summary>
    internal static async Task<CatalogCoreOutcome> RemoveProductBarcodeCoreAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string productId, string barcodeId,
        DateTimeOffset now, CancellationToken ct)
    {
        // Returns null when no row matches: the id is unknown, belongs to another product, is
        // already deleted, or has a non-empty variant_id. Otherwise it returns the is_primary flag
        // as an integer.
        var wasPrimary = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT " + dialect.BoolAsInt("is_primary") + """
             FROM product_barcodes
             WHERE id=@Id AND tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
               AND (variant_id IS NULL OR variant_id = '')
            """,
            new { Id = barcodeId, scope.TenantId, ProductId = productId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (wasPrimary is null)
            return new CatalogCoreOutcome("BARCODE_NOT_FOUND", "Barkod bulunamadı.");

        // Promotion runs only after the soft delete and only when the removed barcode was primary.
        await SoftDeleteBarcodeAsync(conn, tx, scope, barcodeId, now, ct);
        if (wasPrimary != 0)
            await PromoteOldestProductBarcodeAsync(conn, tx, scope, productId, ct);

        await InsertAuditAsync(conn, tx, dialect, scope, "product.barcode.remove", "Product", productId,
            oldValue: null, newValue: new { BarcodeId = barcodeId, WasPrimary = wasPrimary != 0 }, now: now, ct: ct);
        await EmitProductUpdatedWithSaltAsync(conn, tx, dialect, scope, productId, "B:" + barcodeId + ":removed", now, ct);

        return CatalogCoreOutcome.Ok(barcodeId);
    }

    /// <summary>
    /// Clears is_primary and bumps row_version on every live product-level barcode of the product,
    /// including the current primary.
    /// </summary>
    private static Task DemoteProductBarcodesAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string productId, CancellationToken ct)
        => conn.ExecuteAsync(
            new CommandDefinition(
                $"""
                UPDATE product_barcodes
                   SET is_primary=@IsPrimary, row_version=row_version + 1
                 WHERE tenant_id=@TenantId AND product_id=@ProductId AND deleted_at IS NULL
                   {ProductLevelBarcodeFilter}
                """,
                new { IsPrimary = false, scope.TenantId, ProductId = productId }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
}
