/*
 * Back-office HTTP endpoints that read and replace the printer profiles used as preparation info
 * points, for categories and for products, within the caller's tenant and branch. Each handler
 * takes tenant and branch from the authenticated user and opens its own connection. Each write
 * handler validates the input, opens a transaction, checks that every requested printer is
 * assignable, then replaces only the current branch's rows. Assignments tied to other branches'
 * printers are left in place. A product's mode decides whether it follows its category (inherit),
 * uses its own list (custom) or has none.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Printing;

/// <summary>Hazırlama bilgi noktaları — grup/ürün atamalarının back-office CRUD uçları.
/// Ürün tarafında <c>inherit | custom | none</c> moduyla "explicit none" anlam çakışması ayrılmıştır.</summary>
public static class PreparationInfoPointEndpointExtensions
{
    /// <summary>
    /// Upper bound on distinct, non-blank printer ids per category or product, counted after
    /// Normalize, so duplicates and blanks never count toward it.
    /// </summary>
    private const int MaxPointsPerTarget = 10;

    /// <summary>
    /// Read routes require the product.view policy and write routes require product.manage.
    /// </summary>
    public static IEndpointRouteBuilder MapPreparationInfoPointEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/preparation-info", ListAsync).RequireAuthorization("product.view");
        app.MapGet("/backoffice/products/{id}/preparation-info", GetProductAsync).RequireAuthorization("product.view");
        app.MapPut("/backoffice/products/{id}/preparation-info", SetProductAsync).RequireAuthorization("product.manage");
        app.MapPost("/backoffice/products/preparation-info/bulk", BulkProductsAsync).RequireAuthorization("product.manage");
        app.MapPut("/backoffice/categories/{id}/preparation-info", SetCategoryAsync).RequireAuthorization("product.manage");
        return app;
    }

    // --- GET /backoffice/preparation-info — şube özeti (grup atamaları + ürün modları tek görünümde) ---

    private static async Task<IResult> ListAsync(
        HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        // Tenant and branch come only from the authenticated principal, so the request cannot
        // choose the scope it reads.
        var scope = AuthenticatedScope.From(http.User);
        using var conn = factory.Create();
        conn.Open();

        // Rows come ordered by category and then printer name, and GroupBy keeps that order, so
        // each category's id list is sorted by printer name.
        var categoryRows = await conn.QueryListSafeAsync<OwnerPrinterRow>(new CommandDefinition(
            "SELECT cp.category_id AS OwnerId, cp.printer_profile_id AS PrinterId\r\n  FROM category_preparation_info_points cp\r\n  JOIN printer_profiles pp ON pp.id=cp.printer_profile_id\r\n WHERE cp.tenant_id=@TenantId AND pp.branch_id=@BranchId AND pp.deleted_at IS NULL\r\n ORDER BY cp.category_id, pp.name",
            new { TenantId = scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));

        // Only products whose mode is not inherit are listed, across the whole tenant; inherit
        // products are implied by the category points.
        var productModes = await conn.QueryListSafeAsync<ProductModeRow>(new CommandDefinition(
            "SELECT id AS Id, preparation_info_mode AS Mode FROM products\r\n WHERE tenant_id=@TenantId AND deleted_at IS NULL AND preparation_info_mode<>'inherit'",
            new { TenantId = scope.TenantId }, cancellationToken: ct));

        var productRows = await conn.QueryListSafeAsync<OwnerPrinterRow>(new CommandDefinition(
            "SELECT ip.product_id AS OwnerId, ip.printer_profile_id AS PrinterId\r\n  FROM product_preparation_info_points ip\r\n  JOIN printer_profiles pp ON pp.id=ip.printer_profile_id\r\n WHERE ip.tenant_id=@TenantId AND pp.branch_id=@BranchId AND pp.deleted_at IS NULL\r\n ORDER BY ip.product_id, pp.name",
            new { TenantId = scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));
        // Builds a product id to printer id lookup, with ordinal keys, so each listed product's
        // own points can be joined in below.
        var productLists = productRows.GroupBy(r => r.OwnerId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(r => r.PrinterId).ToList(), StringComparer.Ordinal);

        var enabled = await PreparationInfoRouting.IsEnabledAsync(conn, null, dialect, scope.BranchId, ct);
        // A listed product with no branch printer rows, such as one in none mode, gets an empty
        // printerProfileIds array rather than null.
        return Results.Ok(new
        {
            enabled,
            categoryPoints = categoryRows.GroupBy(r => r.OwnerId, StringComparer.Ordinal)
                .Select(g => new { categoryId = g.Key, printerProfileIds = g.Select(r => r.PrinterId).ToList() }),
            productModes = productModes.Select(p => new
            {
                productId = p.Id,
                mode = p.Mode,
                printerProfileIds = productLists.TryGetValue(p.Id, out var ids) ? ids : new List<string>()
            })
        });
    }

    // --- GET /backoffice/products/{id}/preparation-info — ürün düzenleme ekranı için tek kayıt ---

    private static async Task<IResult> GetProductAsync(
        string id, HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        using var conn = factory.Create();
        conn.Open();

        var product = await conn.QuerySingleOrDefaultAsync<ProductInfoRow>(new CommandDefinition(
            "SELECT p.preparation_info_mode AS Mode, p.category_id AS CategoryId, c.name AS CategoryName\r\n  FROM products p LEFT JOIN categories c ON c.id=p.category_id\r\n WHERE p.id=@Id AND p.tenant_id=@TenantId AND p.deleted_at IS NULL",
            new { Id = id, TenantId = scope.TenantId }, cancellationToken: ct));
        // Missing, soft-deleted or other-tenant products all give 404.
        if (product is null) return Results.NotFound();

        // Own points are limited to live printers of the caller's branch, so assignments to other
        // branches' printers stay hidden.
        var own = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT ip.printer_profile_id FROM product_preparation_info_points ip\r\n  JOIN printer_profiles pp ON pp.id=ip.printer_profile_id\r\n WHERE ip.product_id=@Id AND pp.branch_id=@BranchId AND pp.deleted_at IS NULL ORDER BY pp.name",
            new { Id = id, BranchId = scope.BranchId }, cancellationToken: ct))).AsList();
        // A product without a category skips the query and reports an empty inherited list.
        var fromCategory = product.CategoryId is null ? new List<string>() :
            (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT cp.printer_profile_id FROM category_preparation_info_points cp\r\n  JOIN printer_profiles pp ON pp.id=cp.printer_profile_id\r\n WHERE cp.category_id=@CategoryId AND pp.branch_id=@BranchId AND pp.deleted_at IS NULL ORDER BY pp.name",
                new { product.CategoryId, BranchId = scope.BranchId }, cancellationToken: ct))).AsList();

        var enabled = await PreparationInfoRouting.IsEnabledAsync(conn, null, dialect, scope.BranchId, ct);
        // Both lists are returned whatever the mode, so the editing screen can show the inherited
        // points next to the product's own ones.
        return Results.Ok(new
        {
            enabled,
            mode = product.Mode,
            ownPrinterProfileIds = own,
            categoryName = product.CategoryName,
            categoryPrinterProfileIds = fromCategory
        });
    }

    // --- PUT /backoffice/products/{id}/preparation-info — ürün modu + noktaları (tek ürün) ---

    private static async Task<IResult> SetProductAsync(
        string id, SetProductPreparationInfoRequest request,
        HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        // Mode and list size are checked before any connection is opened.
        var invalid = Validate(request.Mode, request.PrinterProfileIds);
        if (invalid is not null) return invalid;

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        var printerIds = Normalize(request.PrinterProfileIds);
        // Leaving here returns before Commit, so the using-scoped transaction is disposed and
        // nothing is committed.
        if (!await AreAssignableAsync(conn, tx, scope, printerIds, ct)) return InvalidPrinter();

        var affected = await ApplyProductsAsync(conn, tx, scope, new[] { id }, request.Mode, printerIds, ct);
        tx.Commit();
        // Zero affected means the id did not resolve to a live product of this tenant, which is
        // reported as 404.
        return affected == 0 ? Results.NotFound() : Results.Ok(new { updated = affected });
    }

    // --- POST /backoffice/products/preparation-info/bulk — toplu atama ---

    private static async Task<IResult> BulkProductsAsync(
        BulkProductPreparationInfoRequest request,
        HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        var invalid = Validate(request.Mode, request.PrinterProfileIds);
        if (invalid is not null) return invalid;
        // The selection must hold between 1 and 5000 ids; a null list is rejected here too.
        if (request.Ids is null || request.Ids.Count > 5000 || request.Ids.Count == 0)
            return Results.BadRequest(new { error = "Geçersiz ürün seçimi." });

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        var printerIds = Normalize(request.PrinterProfileIds);
        if (!await AreAssignableAsync(conn, tx, scope, printerIds, ct)) return InvalidPrinter();

        var affected = await ApplyProductsAsync(conn, tx, scope, request.Ids, request.Mode, printerIds, ct);
        tx.Commit();
        // No 404 here: the count is the number of distinct live products matched, so ids [a, a,
        // deleted] give updated = 1.
        return Results.Ok(new { updated = affected });
    }

    // --- PUT /backoffice/categories/{id}/preparation-info — grup atamaları ---

    private static async Task<IResult> SetCategoryAsync(
        string id, SetCategoryPreparationInfoRequest request,
        HttpContext http, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        var printerIds = Normalize(request.PrinterProfileIds);
        // Categories have no mode, so only the size limit from Validate is applied here.
        if (printerIds.Count > MaxPointsPerTarget) return TooMany();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        if (!await AreAssignableAsync(conn, tx, scope, printerIds, ct)) return InvalidPrinter();

        var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM categories WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = id, TenantId = scope.TenantId }, tx, cancellationToken: ct));
        // The printer check runs before this existence check, so a bad printer on an unknown
        // category gives 400, not 404.
        if (exists == 0) return Results.NotFound();

        // Only rows whose printer belongs to the current branch are removed, so other branches'
        // points for the same category remain.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM category_preparation_info_points\r\n WHERE category_id=@Id AND printer_profile_id IN (SELECT id FROM printer_profiles WHERE branch_id=@BranchId)",
            new { Id = id, BranchId = scope.BranchId }, tx, cancellationToken: ct));

        var now = DateTimeOffset.UtcNow;
        // Dapper runs this insert once per list element, so an empty list inserts nothing and the
        // category ends up with no points in this branch.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO category_preparation_info_points (tenant_id, category_id, printer_profile_id, created_at)\r\nVALUES (@TenantId, @CategoryId, @PrinterId, @Now)",
            printerIds.Select(p => new { TenantId = scope.TenantId, CategoryId = id, PrinterId = p, Now = now }).ToList(),
            tx, cancellationToken: ct));

        // Counts the tenant's live products in this category that inherit, as feedback on how many
        // products the change reaches.
        var affectedProducts = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM products WHERE category_id=@Id AND tenant_id=@TenantId AND preparation_info_mode='inherit' AND deleted_at IS NULL",
            new { Id = id, TenantId = scope.TenantId }, tx, cancellationToken: ct));

        tx.Commit();
        return Results.Ok(new { updated = 1, affectedProductsCount = affectedProducts });
    }

    // --- Ortak yardımcılar ---

    private static async Task<int> ApplyProductsAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, AuthenticatedScope scope,
        IReadOnlyList<string> ids, string mode, IReadOnlyList<string> printerIds, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Resolves the requested ids to live products of the tenant, after an ordinal
        // de-duplication. The later statements touch only these ids, and their count is the
        // result.
        var targets = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM products WHERE id IN @Ids AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Ids = ids.Distinct(StringComparer.Ordinal).ToList(), TenantId = scope.TenantId }, tx, cancellationToken: ct))).AsList();
        if (targets.Count == 0) return 0;

        // Each matched product gets the new mode, a fresh updated_at and a row_version incremented
        // by one.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE products SET preparation_info_mode=@Mode, updated_at=@Now, row_version=row_version+1\r\n WHERE id IN @Ids AND tenant_id=@TenantId",
            new { Ids = targets, TenantId = scope.TenantId, Mode = mode, Now = now }, tx, cancellationToken: ct));
        // Moda bakılmaksızın ürüne kayıtlı noktalar silinir; mod "custom" ise yenileri eklenir
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM product_preparation_info_points\r\n WHERE product_id IN @Ids AND printer_profile_id IN (SELECT id FROM printer_profiles WHERE branch_id=@BranchId)",
            new { Ids = targets, BranchId = scope.BranchId }, tx, cancellationToken: ct));
        // Inherit and none modes leave no own points, and so does custom with an empty list.
        // Custom inserts one row for each product and printer pair: two products and three
        // printers give six rows.
        if (mode == "custom" && printerIds.Count > 0)
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO product_preparation_info_points (tenant_id, product_id, printer_profile_id, created_at)\r\nVALUES (@TenantId, @ProductId, @PrinterId, @Now)",
                targets.SelectMany(t => printerIds.Select(p => new { TenantId = scope.TenantId, ProductId = t, PrinterId = p, Now = now })).ToList(),
                tx, cancellationToken: ct));
        return targets.Count;
    }

    /// <summary>
    /// Returns null when the input is acceptable, otherwise the 400 result to send back. Mode
    /// matching is exact and case-sensitive, so "Custom" is rejected.
    /// </summary>
    private static IResult? Validate(string mode, IReadOnlyList<string> printerIds)
    {
        if (mode != "inherit" && mode != "custom" && mode != "none")
            return Results.BadRequest(new { error = "Bilgi noktası ayarı geçersiz.", code = "INVALID_PREPARATION_INFO_MODE" });
        // The limit is checked after Normalize: ["a", "a", " ", "b"] counts as 2.
        if (Normalize(printerIds).Count > MaxPointsPerTarget) return TooMany();
        return null;
    }

    /// <summary>
    /// Accepts null, drops null or whitespace entries and removes ordinal duplicates, keeping
    /// first-occurrence order.
    /// </summary>
    private static List<string> Normalize(IReadOnlyList<string> ids) =>
        (ids ?? Array.Empty<string>()).Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.Ordinal).ToList();

    private static async Task<bool> AreAssignableAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, AuthenticatedScope scope,
        IReadOnlyList<string> printerIds, CancellationToken ct)
    {
        // An empty list needs no check, so clearing points always passes.
        if (printerIds.Count == 0) return true;
        // The shared eligibility condition from PreparationPrintingEndpointExtensions is appended
        // for the pp alias, alongside the tenant, branch, active and not-deleted filters.
        var live = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM printer_profiles pp\r\n WHERE pp.id IN @Ids AND pp.tenant_id=@TenantId AND pp.branch_id=@BranchId AND pp.is_active AND pp.deleted_at IS NULL\r\n   AND " + PreparationPrintingEndpointExtensions.PreparationEligibleSql("pp"),
            new { Ids = printerIds, TenantId = scope.TenantId, BranchId = scope.BranchId }, tx, cancellationToken: ct));
        // The count must match exactly, which holds because the ids are already distinct. For [a,
        // b] with b deleted, 1 ≠ 2, so the list is rejected as a whole.
        return live == printerIds.Count;
    }

    private static IResult InvalidPrinter() => Results.BadRequest(new
    {
        error = "Bilgi noktası yalnızca aktif hazırlama (fiş) yazıcısı olabilir.",
        code = "INVALID_PREPARATION_INFO_PRINTER"
    });

    private static IResult TooMany() => Results.BadRequest(new
    {
        error = $"En fazla {MaxPointsPerTarget} bilgi noktası seçilebilir.",
        code = "TOO_MANY_PREPARATION_INFO_POINTS"
    });

    /// <summary>
    /// Constructor parameter names match the SQL column aliases, which is how Dapper fills these
    /// rows.
    /// </summary>
    private sealed record OwnerPrinterRow(string OwnerId, string PrinterId);
    private sealed record ProductModeRow(string Id, string Mode);
    private sealed record ProductInfoRow(string Mode, string? CategoryId, string? CategoryName);
}
