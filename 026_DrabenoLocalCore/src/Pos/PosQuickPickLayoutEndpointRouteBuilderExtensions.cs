/*
 * Serves a point-of-sale terminal's quick-pick grid layout and its category display order over
 * HTTP, with every query limited to the tenant, branch and terminal of the scope resolved from the
 * caller. Layout rows are kept per category, and a null category id selects the layout that has no
 * category. Each save first validates the whole request and checks that the referenced rows exist.
 * It then deletes the stored set and reinserts it inside one transaction, so a failure leaves the
 * previous set in place. When free positioning is enabled, a layout save also rewrites the
 * shortcut sort order to match the grid's reading order.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Pos;

public static class PosQuickPickLayoutEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Upper bound on items in one save, for both the layout and the category order.
    /// </summary>
    private const int MaxItems = 500;
    /// <summary>
    /// Highest PositionY accepted, inclusive, so rows 0 through 100 are valid.
    /// </summary>
    private const long MaxRows = 100;
    /// <summary>
    /// Tallest tile allowed, in grid rows.
    /// </summary>
    private const long MaxHeight = 4;

    /// <summary>
    /// Reads need the product.view policy and writes need product.manage; the builder is returned
    /// so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapPosQuickPickLayoutEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/pos/quick-pick-layout", GetLayoutAsync).RequireAuthorization("product.view");
        app.MapPut("/pos/quick-pick-layout", SaveLayoutAsync).RequireAuthorization("product.manage");
        app.MapDelete("/pos/quick-pick-layout", ResetLayoutAsync).RequireAuthorization("product.manage");
        app.MapGet("/pos/quick-pick-category-order", GetCategoryOrderAsync).RequireAuthorization("product.view");
        app.MapPut("/pos/quick-pick-category-order", SaveCategoryOrderAsync).RequireAuthorization("product.manage");
        return app;
    }

    /// <summary>
    /// An empty or whitespace categoryId is cleaned to null, which returns the layout stored
    /// without a category rather than every category's layout.
    /// </summary>
    private static async Task<IResult> GetLayoutAsync(
        string? categoryId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var actor = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        var rows = await conn.QueryAsync<PosQuickPickLayoutRow>(new CommandDefinition(
            $"""
            SELECT product_id AS "ProductId", position_x AS "PositionX", position_y AS "PositionY",
                   width_units AS "WidthUnits", height_units AS "HeightUnits", sort_order AS "SortOrder",
                   {dialect.TimestampAsText("updated_at")} AS "UpdatedAt"
              FROM pos_quick_pick_layout
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
               AND ((@CategoryId IS NULL AND category_id IS NULL) OR category_id=@CategoryId)
             ORDER BY sort_order, product_id
            """,
            new { scope.TenantId, scope.BranchId, scope.TerminalId, CategoryId = Clean(categoryId) },
            cancellationToken: ct));
        // Rows come back ordered by sort_order, with product_id breaking ties, so clients get a
        // stable order.
        return Results.Ok(new { items = rows });
    }

    private static async Task<IResult> SaveLayoutAsync(
        SavePosQuickPickLayoutRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Request-only checks run before a connection is opened, so a malformed batch costs no
        // database work.
        if (request.Items == null || request.Items.Count > MaxItems)
            return Bad("En fazla 500 kısayol kaydedilebilir.", "INVALID_LAYOUT_BATCH");
        // Product ids are compared ordinally, so "A" and "a" count as different products.
        if (request.Items.GroupBy(x => x.ProductId, StringComparer.Ordinal).FirstOrDefault(x => x.Count() > 1) is not null)
            return Bad("Aynı ürün birden fazla kez gönderilemez.", "DUPLICATE_PRODUCT");

        var actor = AuthenticatedScope.From(user);
        var categoryId = Clean(request.CategoryId);
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        var columns = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT grid_columns FROM pos_terminal_settings WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
            new { actor.TenantId, actor.BranchId, actor.TerminalId }, cancellationToken: ct));
        // A missing or zero setting falls back to 3 columns, and any other value is clamped into
        // 2..6; for example, 8 becomes 6 and 1 becomes 2.
        columns = columns is null or 0 ? 3 : Math.Clamp(columns.Value, 2, 6);
        // The flag is true only when the stored value is exactly 1, so a missing settings row or a
        // null value means free positioning is off.
        var freePositioning = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT quick_pick_free_positioning_enabled FROM pos_terminal_settings WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
            new { actor.TenantId, actor.BranchId, actor.TerminalId }, cancellationToken: ct)) == 1;
        foreach (var item in request.Items)
        {
            if (string.IsNullOrWhiteSpace(item.ProductId) || item.PositionX < 0 || item.PositionY < 0 || item.PositionY > MaxRows)
                return Bad("Grid koordinatları geçersiz.", "INVALID_LAYOUT_POSITION");
            // A tile must fit inside the grid width; with 3 columns, an item at PositionX 2 with
            // width 2 ends at 4 > 3 and is rejected, while width 1 ends at 3 and passes.
            if (item.WidthUnits is < 1 || item.WidthUnits > columns || item.HeightUnits is < 1 || item.HeightUnits > MaxHeight
                || item.PositionX + item.WidthUnits > columns)
                return Bad("Kısayol ölçüsü grid sınırlarının dışında.", "INVALID_LAYOUT_SIZE");
        }

        var productIds = request.Items.Select(x => x.ProductId).ToArray();
        // An empty batch skips the ownership check and still goes on to clear the category's
        // stored layout.
        if (productIds.Length > 0)
        {
            // Collects every non-deleted descendant of the requested category, so a shortcut filed
            // under a subcategory can be laid out in its parent's grid. With a null category,
            // parent_id=NULL matches nothing, so the set is empty.
            const string ScopeCte = """
                WITH RECURSIVE scope_sub(id) AS (
                    SELECT id FROM categories
                     WHERE tenant_id=@TenantId AND parent_id=@CategoryId AND deleted_at IS NULL
                    UNION
                    SELECT c.id FROM categories c JOIN scope_sub ON c.parent_id = scope_sub.id
                     WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL
                )
                """;
            // Counts the distinct requested products that have an active shortcut in this scope
            // and category subtree.
            var ownershipCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                $"""
                {ScopeCte}
                SELECT COUNT(DISTINCT product_id) FROM pos_shortcuts
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active
                   AND product_id IN @ProductIds
                   AND ((@CategoryId IS NULL AND category_id IS NULL) OR category_id=@CategoryId
                        OR category_id IN (SELECT id FROM scope_sub))
                """,
                new { scope.TenantId, scope.BranchId, scope.TerminalId, ProductIds = productIds, CategoryId = categoryId }, cancellationToken: ct));
            // Duplicates were rejected earlier, so the count equals the batch length only when
            // every product was found; a single missing product fails the whole save.
            if (ownershipCount != productIds.Length)
                return Results.NotFound(new { error = "Kısayollardan biri bu terminal veya kategoride bulunamadı.", code = "SHORTCUT_NOT_FOUND" });
        }

        // The delete and the inserts share one transaction, so a failed insert never leaves the
        // category's layout half replaced.
        using var tx = conn.BeginTransaction();
        try
        {
            // Removes only the requested category's rows; layouts for other categories are kept.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM pos_quick_pick_layout WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND ((@CategoryId IS NULL AND category_id IS NULL) OR category_id=@CategoryId)",
                new { scope.TenantId, scope.BranchId, scope.TerminalId, CategoryId = categoryId }, tx, cancellationToken: ct));
            // One timestamp is taken for the batch, so every inserted row shares the same
            // updated_at and each Ulid is generated from it.
            var now = clock.GetUtcNow();
            foreach (var item in request.Items)
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO pos_quick_pick_layout
                     (id, tenant_id, branch_id, terminal_id, category_id, product_id, position_x, position_y, width_units, height_units, sort_order, updated_at)
                    VALUES
                     (@Id, @TenantId, @BranchId, @TerminalId, @CategoryId, @ProductId, @PositionX, @PositionY, @WidthUnits, @HeightUnits, @SortOrder, @Now)
                    """, new
                    {
                        Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId,
                        CategoryId = categoryId, item.ProductId, item.PositionX, item.PositionY,
                        item.WidthUnits, item.HeightUnits, item.SortOrder, Now = now,
                    }, tx, cancellationToken: ct));
            // Runs inside the same transaction, so the shortcut sort order and the layout commit
            // or roll back together.
            if (freePositioning)
                await SyncShortcutSortOrderAsync(conn, tx, scope, categoryId, request.Items, now, ct);
            tx.Commit();
            return Results.Ok(new { saved = request.Items.Count });
        }
        catch
        {
            // Any failure, including cancellation, undoes the delete and any inserts already made,
            // and the exception is rethrown to the caller.
            tx.Rollback();
            throw;
        }
    }

    private static async Task<IResult> ResetLayoutAsync(
        string? categoryId,
        bool? all,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var actor = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        // Only an explicit true clears every category's layout for the terminal; null or false
        // falls through to a per-category delete.
        if (all == true)
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM pos_quick_pick_layout WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
                new { scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));
        else
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM pos_quick_pick_layout WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND ((@CategoryId IS NULL AND category_id IS NULL) OR category_id=@CategoryId)",
                new { scope.TenantId, scope.BranchId, scope.TerminalId, CategoryId = Clean(categoryId) }, cancellationToken: ct));
        // Returns 204 even when no rows matched, so resetting an empty layout is not an error.
        return Results.NoContent();
    }

    private static async Task<IResult> GetCategoryOrderAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var actor = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        var rows = await conn.QueryAsync<PosQuickPickCategoryOrderRow>(new CommandDefinition(
            """
            SELECT category_id AS "CategoryId", sort_order AS "SortOrder" FROM pos_quick_pick_category_order WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId ORDER BY sort_order
            """,
            new { scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// Replaces the terminal's whole category order, not just the categories sent; an empty list
    /// clears it.
    /// </summary>
    private static async Task<IResult> SaveCategoryOrderAsync(
        SavePosQuickPickCategoryOrderRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Duplicate category ids are rejected, which lets the existence count below be compared
        // directly with the list length.
        if (request.Items is null || request.Items.Count > MaxItems
            || request.Items.GroupBy(x => x.CategoryId, StringComparer.Ordinal).Any(x => x.Count() > 1))
            return Bad("Kategori sırası geçersiz.", "INVALID_CATEGORY_ORDER");

        var actor = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var scope = await PosShortcutLayoutScope.ResolveAsync(conn, actor, ct);
        var ids = request.Items.Select(x => x.CategoryId).ToArray();
        if (ids.Length > 0)
        {
            // Only non-deleted, active categories of the tenant count, so a list naming a
            // deactivated category is answered with 404.
            var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM categories WHERE tenant_id=@TenantId AND id IN @Ids AND deleted_at IS NULL AND is_active",
                new { scope.TenantId, Ids = ids }, cancellationToken: ct));
            if (count != ids.Length)
                return Results.NotFound(new { error = "Kategorilerden biri bulunamadı.", code = "CATEGORY_NOT_FOUND" });
        }

        using var tx = conn.BeginTransaction();
        try
        {
            // Deletes by terminal with no category filter, because the category order is one list
            // per terminal.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM pos_quick_pick_category_order WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
                new { scope.TenantId, scope.BranchId, scope.TerminalId }, tx, cancellationToken: ct));
            var now = clock.GetUtcNow();
            foreach (var item in request.Items)
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO pos_quick_pick_category_order (id, tenant_id, branch_id, terminal_id, category_id, sort_order, updated_at) VALUES (@Id, @TenantId, @BranchId, @TerminalId, @CategoryId, @SortOrder, @Now)",
                    new { Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, item.CategoryId, item.SortOrder, Now = now }, tx, cancellationToken: ct));
            tx.Commit();
            return Results.Ok(new { saved = request.Items.Count });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Mapping target for the shortcut query in SyncShortcutSortOrderAsync; only Id, ProductId and
    /// SortOrder are read.
    /// </summary>
    private sealed class ShortcutSortRow
    {
        public string Id { get; set; } = "";
        public string ProductId { get; set; } = "";
        public long SortOrder { get; set; }
    }

    /// <summary>
    /// Reorders the active shortcuts of exactly this category, not its subcategories, into the
    /// grid's reading order: top to bottom, then left to right, then by the client's SortOrder.
    /// </summary>
    private static async Task SyncShortcutSortOrderAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string? categoryId,
        IReadOnlyList<PosQuickPickLayoutItem> items, DateTimeOffset now, CancellationToken ct)
    {
        // The rank is each product's position in reading order; for example, B at (y0,x0), A at
        // (y0,x1) and C at (y1,x0) rank B=0, A=1, C=2.
        var rank = items.OrderBy(x => x.PositionY).ThenBy(x => x.PositionX).ThenBy(x => x.SortOrder)
            .Select((item, index) => (item.ProductId, index)).ToDictionary(x => x.ProductId, x => x.index, StringComparer.Ordinal);
        var shortcuts = await conn.QueryAsync<ShortcutSortRow>(new CommandDefinition(
            "SELECT id AS \"Id\", product_id AS \"ProductId\", sort_order AS \"SortOrder\" FROM pos_shortcuts\r\n WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active\r\n   AND ((@CategoryId IS NULL AND category_id IS NULL) OR category_id=@CategoryId)\r\n ORDER BY sort_order, id",
            new { scope.TenantId, scope.BranchId, scope.TerminalId, CategoryId = categoryId }, tx, cancellationToken: ct));
        // Shortcuts missing from the layout get int.MaxValue; because OrderBy is stable, they keep
        // their database order and land after all ranked ones.
        var ordered = shortcuts.ToList().OrderBy(x => rank.TryGetValue(x.ProductId, out var index) ? index : int.MaxValue).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            // Sort orders are renumbered in steps of 10, so in the example B becomes 10, A 20, C
            // 30, and an unlisted shortcut D becomes 40.
            var expected = (i + 1) * 10L;
            // Rows already holding their target value are not updated, so their updated_at is left
            // unchanged.
            if (ordered[i].SortOrder == expected)
                continue;
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE pos_shortcuts SET sort_order=@SortOrder, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId",
                new { SortOrder = expected, Now = now, ordered[i].Id, scope.TenantId, scope.BranchId, scope.TerminalId }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Trims the value and turns null, empty or whitespace-only input into null, so "  abc "
    /// becomes "abc" and "   " means no category.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Produces a 400 response whose body carries the message and a stable code for clients to
    /// match on.
    /// </summary>
    private static IResult Bad(string message, string code)
        => Results.BadRequest(new { error = message, code });
}
