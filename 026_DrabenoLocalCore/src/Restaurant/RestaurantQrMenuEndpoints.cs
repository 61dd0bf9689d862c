/*
 * Serves the admin HTTP API behind the QR menu screens and the cross-sell suggestion rules, with
 * every route requiring the restaurant.menu.manage policy and every query bound to the tenant and
 * branch taken from the signed-in user's claims. Read handlers run Dapper queries and group the
 * rows in memory, and the live view asks QrMenuResolver which menu each enabled QR config would
 * get right now. Menu writes validate the request first, then run inside one serializable
 * transaction that checks tenant ownership, writes the menu row and rewrites its child rows before
 * committing. Suggestion rules are stored by KioskUpsellService, and any change touching a shared
 * rule also marks a tenant-wide publish request.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Kiosk;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// QR menü admin API'si (restaurant.menu.manage).
/// Tüm okuma/yazma kiracı ve şube kapsamlıdır; yazma uçları QR menü yayın tetiğini çalıştırır.
/// </summary>
public static class RestaurantQrMenuEndpoints
{
    /// <summary>
    /// Dapper maps columns to these records by name, so the snake_case property names must match
    /// the SQL column names or aliases. Integer columns come back as 64-bit values and are cast to
    /// int when projected.
    /// </summary>
    private sealed record CategoryRow(string id, string name, long sort_order);
    /// <summary>
    /// is_default is a numeric flag where any nonzero value means true, matching the `!= 0` tests
    /// below.
    /// </summary>
    private sealed record HallRow(string id, string name, long is_default);
    /// <summary>
    /// branch_price is null when the LEFT JOIN finds no live branch_prices row for the session
    /// branch; product_price is the catalog sale_price.
    /// </summary>
    private sealed record CatalogProductRow(string id, string name, string? category_id, string? unit, string? image_path,
        long product_price, long? branch_price);

    /// <summary>
    /// Shared by the list query and the single-menu query, which select the same columns in the
    /// same order.
    /// </summary>
    private sealed record MenuRow(string id, string name, string? description, long is_default, long is_active,
        string? available_from, string? available_until, string source_mode);
    /// <summary>Menü liste satırı için ürün durumu.</summary>
    private sealed record MenuItemStateRow(string menu_id, string? product_ref, string? deleted_at, long? is_active);
    /// <summary>
    /// Carries the hall name from the join so the list can show names without another lookup.
    /// </summary>
    private sealed record MenuHallRow(string menu_id, string hall_id, string hall_name);

    /// <summary>
    /// product_ref is null when the LEFT JOIN finds no product row, which the editor reports as a
    /// deleted product just like a set deleted_at.
    /// </summary>
    private sealed record MenuItemRow(string product_id, long sort_order, long is_visible, long? price_override,
        string? display_name, string? product_name, string? product_ref, string? deleted_at, long? product_active);

    /// <summary>
    /// A sort_order of -1 marks a category that is only included and has no place in the explicit
    /// order; is_included is a 0/1 flag.
    /// </summary>
    private sealed record MenuCategoryRow(string category_id, long sort_order, string? display_name, long is_included);

    /// <summary>Canlı QR raporu satırı — çözümleye beslenenle aynı sütunlar.</summary>
    private sealed record LiveConfigRow(string id, string label, string token, string? table_id,
        string? menu_id, string? raw_scope, string? hall_id)
    {
        /// <summary>
        /// The effective scope comes from the stored scope together with table_id, and GetLiveAsync
        /// compares it with "VENUE" to choose which resolver inputs to pass.
        /// </summary>
        public string scope => QrScopes.Effective(raw_scope, table_id);
    }

    /// <summary>
    /// Both fields are nullable because the id lookup may find no menu row.
    /// </summary>
    private sealed record LiveMenuInfoRow(string? name, string? source_mode);

    /// <summary>
    /// MenuId is null when resolution picks no menu; one summary is built per distinct resolved
    /// menu and reused.
    /// </summary>
    private sealed record LiveMenuSummary(
        string? MenuId, string? MenuName, string? SourceMode, int ProductCount, int CategoryCount);

    /// <summary>
    /// ASP.NET Core routing prefers literal segments over parameters, so /catalog and /live are not
    /// captured by /{id}. Only the write routes carry QrMenuPublishTriggerFilter; the GET routes
    /// never trigger a publish.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantQrMenuEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/qr-menus", ListMenusAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapGet("/restaurant/qr-menus/catalog", GetCatalogAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapGet("/restaurant/qr-menus/live", GetLiveAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapGet("/restaurant/qr-menus/{id}", GetMenuAsync).RequireAuthorization("restaurant.menu.manage");
        // PUT has no id in the route; the Id inside the body decides between insert and update.
        app.MapPut("/restaurant/qr-menus", UpsertMenuAsync).RequireAuthorization("restaurant.menu.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapDelete("/restaurant/qr-menus/{id}", DeleteMenuAsync).RequireAuthorization("restaurant.menu.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();

        // çapraz satış önerileri.
        app.MapGet("/restaurant/qr-suggestions", ListSuggestionRulesAsync)
            .RequireAuthorization("restaurant.menu.manage");
        // Suggestion writes get the same publish filter, and the handlers additionally mark all
        // branches when a shared rule is involved.
        app.MapPut("/restaurant/qr-suggestions", UpsertSuggestionRuleAsync)
            .RequireAuthorization("restaurant.menu.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapDelete("/restaurant/qr-suggestions/{id}", DeleteSuggestionRuleAsync)
            .RequireAuthorization("restaurant.menu.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();

        return app;
    }

    /// <summary>
    /// The list asks KioskUpsellService for active rules only, while FindSuggestionRuleAsync passes
    /// onlyActive false, so an inactive rule can still be edited or deleted by id.
    /// </summary>
    private static async Task<IResult> ListSuggestionRulesAsync(
        ClaimsPrincipal user, KioskUpsellService rules, IDbConnectionFactory factory, CancellationToken ct)
    {
        // AuthenticatedScope supplies the TenantId and BranchId used to scope every query and
        // write in this class.
        var scope = AuthenticatedScope.From(user);
        // Each handler opens its own connection and disposes it through using when the request
        // ends.
        using var conn = factory.Create();
        conn.Open();
        return Results.Ok(new
        {
            data = await rules.ListAsync(conn, scope.TenantId, scope.BranchId,
                onlyActive: true, ct: ct),
        });
    }

    /// <summary>
    /// The lookup goes through the same listing as the list endpoint, inactive rules included,
    /// scoped to the session tenant and branch. An id outside that listing yields NotFound. A null
    /// BranchId in the result marks a shared rule.
    /// </summary>
    private static async Task<(bool Found, string? BranchId)> FindSuggestionRuleAsync(
        KioskUpsellService rules, IDbConnectionFactory factory,
        AuthenticatedScope scope, string id, CancellationToken ct)
    {
        // This opens a separate connection from the caller's. The match uses string ==, which is
        // ordinal and exact, so callers must pass the id in the same form the service returns it.
        using var conn = factory.Create();
        conn.Open();
        var existing = (await rules.ListAsync(conn, scope.TenantId, scope.BranchId,
                onlyActive: false, ct: ct))
            .FirstOrDefault(r => r.Id == id);
        return existing is null ? (false, null) : (true, existing.BranchId);
    }

    /// <summary>
    /// MarkDirtyAsync is called with null in the transaction and branch positions, so the mark
    /// carries only the tenant id and the current UTC time. Callers use it whenever a rule is, or
    /// just was, shared.
    /// </summary>
    private static async Task MarkAllBranchesAsync(
        IDbConnectionFactory factory, AuthenticatedScope scope, TimeProvider clock,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        await QrMenuPublishRequests.MarkDirtyAsync(
            conn, null, scope.TenantId, null, clock.GetUtcNow(), ct);
    }

    /// <summary>
    /// A blank Id creates a rule, while a non-blank Id must match a rule visible to the session,
    /// otherwise the result is 404. wasShared records the rule's state before the save, so moving a
    /// rule from shared to one branch still republishes all branches. Example: a stored rule with
    /// BranchId null receives BranchId "x". The request is normalized to the session branch,
    /// saved.BranchId is non-null, wasShared is true, so MarkAllBranchesAsync runs.
    /// </summary>
    private static async Task<IResult> UpsertSuggestionRuleAsync(
        KioskUpsellService.RuleUpsertRequest request, ClaimsPrincipal user,
        KioskUpsellService rules, IDbConnectionFactory factory, TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var wasShared = false;
        // The id is trimmed before the lookup, so surrounding spaces do not cause a spurious 404.
        if (!string.IsNullOrWhiteSpace(request.Id))
        {
            var existing = await FindSuggestionRuleAsync(
                rules, factory, scope, request.Id.Trim(), ct);
            if (!existing.Found) return Results.NotFound();
            // A null BranchId in the listing means the existing rule was shared.
            wasShared = existing.BranchId is null;
        }

        // Boş BranchId tüm şubelere yayımlanan paylaşılan kural demektir; dolu değer her zaman
        // oturumun aktif şubesine bağlanır.
        var normalized = request with
        {
            BranchId = string.IsNullOrWhiteSpace(request.BranchId) ? null : scope.BranchId,
        };
        // Only KioskValidationException becomes an error response here; any other exception
        // propagates out of the handler.
        try
        {
            var saved = await rules.UpsertAsync(scope, normalized, ct);
            // If either the old or the new version is shared, every branch's menu can be affected,
            // so a tenant-wide mark is added on top of the filter's trigger.
            if (wasShared || saved.BranchId is null)
                await MarkAllBranchesAsync(factory, scope, clock, ct);
            return Results.Ok(saved);
        }
        catch (KioskValidationException ex)
        {
            // The validation error is returned as JSON with its code and message, using the status
            // code the exception carries.
            return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: ex.StatusCode);
        }
    }

    /// <summary>
    /// The rule is looked up before deleting because its BranchId is unavailable afterwards. The ||
    /// short-circuits, so DeleteAsync is never called for an id outside the session's listing, and
    /// a false return from DeleteAsync also gives 404.
    /// </summary>
    private static async Task<IResult> DeleteSuggestionRuleAsync(
        string id, ClaimsPrincipal user, KioskUpsellService rules,
        IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var existing = await FindSuggestionRuleAsync(rules, factory, scope, id, ct);
        if (!existing.Found || !await rules.DeleteAsync(scope, id, ct)) return Results.NotFound();
        // Only a deleted shared rule needs the tenant-wide mark; a branch rule relies on the
        // route's publish filter.
        if (existing.BranchId is null)
            await MarkAllBranchesAsync(factory, scope, clock, ct);
        return Results.NoContent();
    }

    /// <summary>
    /// Three branch-scoped queries load menus, item states and hall links, and the last two become
    /// lookups keyed by menu id. A lookup returns an empty sequence for a missing key, so a menu
    /// with no items or halls gets zero counts and empty arrays.
    /// </summary>
    private static async Task<IResult> ListMenusAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // The default menu sorts first because is_default DESC puts 1 before 0, and the rest
        // follow by name.
        var menus = (await conn.QueryAsync<MenuRow>(new CommandDefinition(
            """
            SELECT m.id, m.name, m.description, m.is_default, m.is_active, m.available_from, m.available_until, m.source_mode
              FROM restaurant_menus m
             WHERE m.tenant_id=@TenantId AND m.branch_id=@BranchId AND m.deleted_at IS NULL
             ORDER BY m.is_default DESC, m.name
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToList();
        // The dialect renders deleted_at as text, and only its nullness is used. The join on menus
        // with deleted_at IS NULL skips items of soft-deleted menus, and the LEFT JOIN on products
        // keeps items whose product row is gone, leaving product_ref null.
        var itemStates = (await conn.QueryAsync<MenuItemStateRow>(new CommandDefinition(
            $"""
            SELECT i.menu_id, p.id AS product_ref, {dialect.TimestampAsText("p.deleted_at")} AS deleted_at, p.is_active
              FROM restaurant_menu_items i
              JOIN restaurant_menus m ON m.id = i.menu_id AND m.deleted_at IS NULL
              LEFT JOIN products p ON p.id = i.product_id
             WHERE m.tenant_id=@TenantId AND m.branch_id=@BranchId
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToLookup(r => r.menu_id, StringComparer.Ordinal);
        // Hall names are ordered by the hall's own sort_order and then name, and each lookup group
        // keeps that order. Deleted halls drop out through the inner join.
        var halls = (await conn.QueryAsync<MenuHallRow>(new CommandDefinition(
            """
            SELECT mh.menu_id, mh.hall_id, h.name AS hall_name
              FROM restaurant_menu_halls mh
              JOIN restaurant_menus m ON m.id = mh.menu_id AND m.deleted_at IS NULL
              JOIN restaurant_halls h ON h.id = mh.hall_id AND h.deleted_at IS NULL
             WHERE m.tenant_id=@TenantId AND m.branch_id=@BranchId
             ORDER BY h.sort_order, h.name
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToLookup(h => h.menu_id, StringComparer.Ordinal);

        // Katalog kaynaklı (MANUAL dışı) menülerde ürün sayısı canlı çözümle aynı ürün listesinden sayılır.
        var liveCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Catalog-sourced menus are counted from QrMenuResolver's product list, one call per menu,
        // so the count matches what guests would see. Such menus report zero removed products.
        foreach (var row in menus.Where(m => m.source_mode != "MANUAL"))
            liveCounts[row.id] = (await QrMenuResolver.LoadProductsAsync(
                conn, null, scope.TenantId, scope.BranchId, row.id, null, ct)).Count;

        // For a MANUAL menu with items A (active), B (deleted_at set) and C (no product row),
        // productCount is 1 and removedProductCount is 2. An item whose product exists but has
        // is_active 0 is counted in both numbers, because productCount checks only existence and
        // deletion.
        var data = menus.Select(m => new
        {
            id = m.id, name = m.name, description = m.description,
            isDefault = m.is_default != 0, isActive = m.is_active != 0, sourceMode = m.source_mode,
            productCount = liveCounts.TryGetValue(m.id, out var liveCount) ? liveCount : itemStates[m.id]
                .Count(r => r.product_ref is not null && r.deleted_at is null),
            removedProductCount = liveCounts.ContainsKey(m.id) ? 0 : itemStates[m.id]
                .Count(r => r.product_ref is null || r.deleted_at is not null || (r.is_active ?? 0) == 0),
            availableFrom = m.available_from, availableUntil = m.available_until,
            hallIds = halls[m.id].Select(h => h.hall_id).ToArray(),
            hallNames = halls[m.id].Select(h => h.hall_name).ToArray(),
        });
        // The rows are wrapped under data, the same envelope the suggestion list uses.
        return Results.Ok(new { data });
    }

    /// <summary>
    /// Returns the editor payload for one menu. Ownership is checked on the menu row only, and the
    /// child queries then filter by menu id alone.
    /// </summary>
    private static async Task<IResult> GetMenuAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        var menu = await conn.QuerySingleOrDefaultAsync<MenuRow>(new CommandDefinition(
            """
            SELECT m.id, m.name, m.description, m.is_default, m.is_active, m.available_from, m.available_until, m.source_mode
              FROM restaurant_menus m
             WHERE m.id=@Id AND m.tenant_id=@TenantId AND m.branch_id=@BranchId AND m.deleted_at IS NULL
            """, new { Id = id, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // An id belonging to another tenant or branch gives the same 404 as a missing or
        // soft-deleted menu.
        if (menu is null) return Results.NotFound(new { error = "Menü bulunamadı." });

        // Hall ids are read straight from the link table without joining restaurant_halls.
        var hallIds = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT hall_id FROM restaurant_menu_halls WHERE menu_id=@Id", new { Id = id }, cancellationToken: ct))).ToArray();

        // Silinmiş/pasif ürünler de düzenleyiciye durumlarıyla birlikte gelir; yönetici
        // neyin menüden düştüğünü görebilir.
        var items = (await conn.QueryAsync<MenuItemRow>(new CommandDefinition(
            $"""
            SELECT i.product_id, i.sort_order, i.is_visible, i.price_override, i.display_name,
                   p.name AS product_name, p.id AS product_ref, {dialect.TimestampAsText("p.deleted_at")} AS deleted_at, p.is_active AS product_active
              FROM restaurant_menu_items i
              LEFT JOIN products p ON p.id = i.product_id
             WHERE i.menu_id=@Id
             ORDER BY i.sort_order, i.product_id
            """, new { Id = id }, cancellationToken: ct))).Select(i => new
            {
                productId = i.product_id, sortOrder = (int)i.sort_order, isVisible = i.is_visible != 0,
                priceOverride = i.price_override, displayName = i.display_name,
                productName = i.product_name,
                productDeleted = i.product_ref is null || i.deleted_at is not null,
                productActive = (i.product_active ?? 0) != 0,
            }).ToArray();

        // Rows come back ordered by sort_order, so include-only rows with -1 come first.
        var categories = (await conn.QueryAsync<MenuCategoryRow>(new CommandDefinition(
            """
            SELECT category_id, sort_order, display_name, is_included
              FROM restaurant_menu_categories
             WHERE menu_id=@Id
             ORDER BY sort_order
            """, new { Id = id }, cancellationToken: ct))).ToList();
        // Only rows with a non-negative sort_order form the explicit category order. Example: rows
        // (a,0), (b,1), (c,-1 included) give categoryOrder [a,b] while c appears only in
        // includedCategoryIds.
        var categoryOrder = categories
            .Where(c => c.sort_order >= 0)
            .Select(c => new { categoryId = c.category_id, sortOrder = (int)c.sort_order, displayName = c.display_name })
            .ToArray();
        // Inclusion is read from the is_included flag regardless of sort_order, so a category can
        // be both ordered and included.
        var includedCategoryIds = categories
            .Where(c => c.is_included != 0)
            .Select(c => c.category_id)
            .ToArray();

        // The response mirrors the request shape that UpsertMenuAsync accepts, so the editor can
        // send the same fields back.
        return Results.Ok(new
        {
            id = menu.id, name = menu.name, description = menu.description,
            isDefault = menu.is_default != 0, isActive = menu.is_active != 0,
            hallIds,
            items,
            availableFrom = menu.available_from, availableUntil = menu.available_until,
            categoryOrder,
            sourceMode = menu.source_mode,
            includedCategoryIds,
        });
    }

    /// <summary>Ürün + kategori + salon listesi.</summary>
    private static async Task<IResult> GetCatalogAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // Categories and products are tenant-wide, and only the price and the halls depend on the
        // session branch. The price is branch_price ?? product_price. Example: a branch price of
        // 4500 replaces a catalog price of 5000, and with no live branch row the 5000 is used.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // Categories are ordered by sort_order and then name, and sort_order is cast to int for
        // the payload.
        var categories = (await conn.QueryAsync<CategoryRow>(new CommandDefinition(
            "SELECT id, name, sort_order FROM categories WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY sort_order, name",
            new { scope.TenantId }, cancellationToken: ct))).Select(c =>
                new { id = c.id, name = c.name, sortOrder = (int)c.sort_order }).ToArray();

        // Şubede pasif/gizli bir ürün, faturalanan katalogdan farklı bir fiyatla QR menüye
        // giriyordu.
        var products = (await conn.QueryAsync<CatalogProductRow>(new CommandDefinition(
            """
            SELECT p.id, p.name, p.category_id, p.unit, p.image_path,
                   p.sale_price AS product_price, bp.sale_price AS branch_price
              FROM products p
              LEFT JOIN branch_prices bp ON bp.product_id=p.id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
             WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active
               AND p.is_misc_product = 0 AND p.is_semi_finished = 0 AND p.is_weighted = 0
               AND p.product_role <> 'INGREDIENT'
             ORDER BY p.name
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct)))
            .Select(p => new
            {
                id = p.id, name = p.name, categoryId = p.category_id, unit = p.unit,
                salePrice = p.branch_price ?? p.product_price, imagePath = p.image_path,
            }).ToArray();

        // Only active, non-deleted halls of the session branch are offered for assignment.
        var halls = (await conn.QueryAsync<HallRow>(new CommandDefinition(
            """
            SELECT id, name, is_default
              FROM restaurant_halls
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL AND is_active = 1
             ORDER BY sort_order, name
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct))).Select(h =>
                new { id = h.id, name = h.name, isDefault = h.is_default != 0 }).ToArray();

        // All three lists are returned in one payload for the editor.
        return Results.Ok(new { categories, products, halls });
    }

    /// <summary>QR menüler ekranının canlı çözüm özeti; kaydedilmiş değil, istek anındaki karardır.</summary>
    private static async Task<IResult> GetLiveAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // The time is read once, so every resolution in this request is judged at the same
        // instant.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();

        // Only enabled, non-deleted configs count. The label/id order decides which labels fill
        // sampleLabels and which token becomes sampleToken.
        var configs = (await conn.QueryAsync<LiveConfigRow>(new CommandDefinition(
            """
            SELECT q.id, q.label, q.token, q.table_id, q.menu_id, q.scope AS raw_scope, q.hall_id
              FROM restaurant_qr_configs q
             WHERE q.tenant_id=@TenantId AND q.branch_id=@BranchId AND q.deleted_at IS NULL AND q.is_enabled = 1
             ORDER BY q.label, q.id
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToList();

        // Caches one summary per resolved menu so configs sharing a menu trigger only one product
        // load and one name query.
        var summaries = new Dictionary<string, LiveMenuSummary>(StringComparer.Ordinal);
        // The local function captures conn, scope and ct and fills the cache on first use.
        async Task<LiveMenuSummary> LoadSummary(string? menuId)
        {
            // Dictionary keys cannot be null, so "no menu" is stored under string.Empty.
            var key = menuId ?? string.Empty;
            if (summaries.TryGetValue(key, out var cached)) return cached;
            // The product list is loaded even when menuId is null, and the resolver's result for
            // that case supplies the count.
            var products = await QrMenuResolver.LoadProductsAsync(conn, null, scope.TenantId, scope.BranchId, menuId, null, ct);
            // The name and mode lookup uses the id alone, with no tenant or deleted_at filter, and
            // is skipped when there is no menu.
            var info = menuId is null ? null : await conn.QuerySingleOrDefaultAsync<LiveMenuInfoRow>(
                new CommandDefinition("SELECT name, source_mode FROM restaurant_menus WHERE id=@Id",
                new { Id = menuId }, cancellationToken: ct));
            // categoryCount counts distinct non-null category ids. Example: products in categories
            // a, a, b plus one with no category give ProductCount 4 and CategoryCount 2.
            var summary = new LiveMenuSummary(menuId, info?.name, info?.source_mode, products.Count,
                products.Where(p => p.category_id is not null).Select(p => p.category_id!).Distinct(StringComparer.Ordinal).Count());
            summaries[key] = summary;
            return summary;
        }

        // The fallback resolution passes no config menu, table or hall, showing what a bare branch
        // resolves to; its Reason is returned alongside.
        var fallbackResolution = await QrMenuResolver.ResolveMenuAsync(
            conn, null, scope.BranchId, null, null, now, ct);
        var fallback = await LoadSummary(fallbackResolution.MenuId);
        var groups = new List<(LiveMenuSummary Summary, List<LiveConfigRow> Configs)>();
        // Each config is resolved individually, and configs are grouped by the menu they resolve
        // to, not by their stored menu_id.
        foreach (var config in configs)
        {
            // A VENUE config drops its table id and passes its hall id, while any other config
            // passes its table id and no hall.
            var venue = config.scope == "VENUE";
            var resolution = await QrMenuResolver.ResolveMenuAsync(
                conn, null, scope.BranchId, config.menu_id, venue ? null : config.table_id,
                now, ct, venue ? config.hall_id : null);
            var summary = await LoadSummary(resolution.MenuId);
            // FirstOrDefault on a list of value tuples returns the default tuple when nothing
            // matches, and its null Configs means a new group is needed. Configs that resolve to
            // no menu all share one group with a null MenuId.
            var group = groups.FirstOrDefault(g => g.Summary.MenuId == summary.MenuId);
            if (group.Configs is null) groups.Add((summary, new List<LiveConfigRow> { config }));
            else group.Configs.Add(config);
        }

        // Each group is created with one config, so g.Configs[0] always exists. sampleLabels holds
        // at most six labels in query order.
        return Results.Ok(new
        {
            fallback = new
            {
                menuId = fallback.MenuId, menuName = fallback.MenuName, sourceMode = fallback.SourceMode,
                reason = fallbackResolution.Reason, productCount = fallback.ProductCount, categoryCount = fallback.CategoryCount,
            },
            menus = groups.Select(g => new
            {
                menuId = g.Summary.MenuId, menuName = g.Summary.MenuName, sourceMode = g.Summary.SourceMode,
                productCount = g.Summary.ProductCount, categoryCount = g.Summary.CategoryCount,
                assignmentCount = g.Configs.Count,
                venueAssignmentCount = g.Configs.Count(c => c.scope == "VENUE"),
                sampleLabels = g.Configs.Select(c => c.label).Take(6).ToArray(),
                sampleToken = g.Configs[0].token,
            }).ToArray(),
        });
    }

    /// <summary>
    /// All request checks run before any connection is opened. The database work then happens in
    /// one serializable transaction that either commits everything or rolls back through Rollback.
    /// </summary>
    private static async Task<IResult> UpsertMenuAsync(
        UpsertQrMenuRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // A name of only whitespace is rejected, and stored names are trimmed.
        if (string.IsNullOrWhiteSpace(request.Name))
            return Results.BadRequest(new { error = "Menü adı zorunludur.", code = "MENU_NAME_REQUIRED" });
        // Normalize returns null for an unknown mode. A null SourceMode in the request is allowed
        // and means a default on insert or the stored mode on update.
        var sourceMode = QrMenuSourceModes.Normalize(request.SourceMode);
        if (request.SourceMode is not null && sourceMode is null)
            return Results.BadRequest(new { error = "Ürün kaynağı MANUAL, ALL ya da CATEGORIES olmalı.",
                code = "INVALID_SOURCE_MODE" });

        // Missing lists are treated as empty, so a PUT without Items clears the menu's items on
        // update.
        var items = request.Items ?? Array.Empty<QrMenuItemInput>();
        // Blank hall ids are dropped and duplicates are merged silently, unlike items and
        // categories, which are rejected.
        var hallIds = (request.HallIds ?? Array.Empty<string>()).Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.Ordinal).ToArray();
        // Example: items for products p1, p2, p1 give 2 distinct ids against a count of 3, so the
        // request gets DUPLICATE_MENU_ITEM. This also keeps the later count check exact.
        if (items.Select(i => i.ProductId).Distinct(StringComparer.Ordinal).Count() != items.Count)
            return Results.BadRequest(new { error = "Aynı ürün menüde birden fazla kez seçilemez.", code = "DUPLICATE_MENU_ITEM" });
        // The `is < 0` pattern is false for null, so a missing price override passes and only
        // negative values are rejected.
        if (items.Any(i => i.PriceOverride is < 0))
            return Results.BadRequest(new { error = "Fiyat negatif olamaz.", code = "INVALID_PRICE_OVERRIDE" });

        // NormalizeClock returns null both for empty input and for input it cannot parse, so the
        // check below tells these apart using the raw strings.
        var availableFrom = QrMenuResolver.NormalizeClock(request.AvailableFrom);
        var availableUntil = QrMenuResolver.NormalizeClock(request.AvailableUntil);
        // Girilmiş ama geçersiz bir saat sessizce düşürülmez; kullanıcı pencereyi kaydettiğini
        // sanırken menü hiç saate göre elenmezdi.
        if ((request.AvailableFrom is { Length: > 0 } && availableFrom is null) ||
            (request.AvailableUntil is { Length: > 0 } && availableUntil is null))
            return Results.BadRequest(new { error = "Saat 'SS:dd' biçiminde olmalı (ör. 08:00).", code = "INVALID_TIME_WINDOW" });
        // A window needs both ends. Example: from "08:00" with until empty gives a valid from and
        // a null until, so the result is 400.
        if ((availableFrom is null) != (availableUntil is null))
            return Results.BadRequest(new { error = "Başlangıç ve bitiş saati birlikte girilmeli.", code = "INVALID_TIME_WINDOW" });
        // Entries with a blank CategoryId are dropped before the duplicate check, so they are
        // ignored rather than rejected.
        var menuCategories = (request.Categories ?? Array.Empty<QrMenuCategoryInput>()).Where(c => !string.IsNullOrWhiteSpace(c.CategoryId)).ToList();
        if (menuCategories.Select(c => c.CategoryId).Distinct(StringComparer.Ordinal).Count() != menuCategories.Count)
            return Results.BadRequest(new { error = "Aynı kategori birden fazla kez sıralanamaz.", code = "DUPLICATE_MENU_CATEGORY" });
        // Blank included ids are dropped, and the set gives ordinal membership tests when flags
        // are written later.
        var includedCategoryIds = (request.IncludedCategoryIds ?? Array.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        // This only applies when the request explicitly says CATEGORIES; an update that omits the
        // mode is not checked against the stored mode.
        if (sourceMode == "CATEGORIES" && includedCategoryIds.Count == 0)
            return Results.BadRequest(new { error = "Kategori kaynaklı menüde en az bir kategori seçilmeli.",
                code = "MENU_CATEGORIES_REQUIRED" });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation covers the ownership checks, the default-flag reset and the child
        // rewrite, so a concurrent save does not interleave with them.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        // Ürün/salon bütünlüğü çapraz kiracı erişimini önler.
        if (items.Count > 0)
        {
            // Duplicates were already rejected, so the count equals the id count only if every
            // product exists, is not deleted and belongs to the tenant. The product's active flag
            // is not checked here.
            var ids = items.Select(i => i.ProductId).ToArray();
            var visible = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM products WHERE tenant_id=@TenantId AND id IN @Ids AND deleted_at IS NULL",
                new { scope.TenantId, Ids = ids }, tx, cancellationToken: ct));
            // Rollback undoes the transaction and returns the given result; the using statements
            // still dispose the transaction and connection.
            if (visible != ids.Length)
                return Rollback(tx, Results.BadRequest(new { error = "Menüdeki bir ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" }));
        }
        if (hallIds.Length > 0)
        {
            // Halls must belong to the session branch as well as the tenant.
            var visible = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_halls WHERE tenant_id=@TenantId AND branch_id=@BranchId AND id IN @Ids AND deleted_at IS NULL",
                new { scope.TenantId, scope.BranchId, Ids = hallIds }, tx, cancellationToken: ct));
            if (visible != hallIds.Length)
                return Rollback(tx, Results.BadRequest(new { error = "Seçilen salon bulunamadı.", code = "HALL_NOT_FOUND" }));
        }
        // Ordered and included ids are merged and deduplicated so that one count can check them
        // all. A category listed in both is counted once.
        var categoryIds = menuCategories.Select(c => c.CategoryId).Concat(includedCategoryIds).Distinct(StringComparer.Ordinal).ToArray();
        if (categoryIds.Length > 0)
        {
            var visible = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM categories WHERE tenant_id=@TenantId AND id IN @Ids AND deleted_at IS NULL",
                new { scope.TenantId, Ids = categoryIds }, tx, cancellationToken: ct));
            if (visible != categoryIds.Length)
                return Rollback(tx, Results.BadRequest(new { error = "Seçilen bir kategori bulunamadı.", code = "CATEGORY_NOT_FOUND" }));
        }

        string menuId;
        // A blank Id inserts a new menu, and anything else is an update of an existing one.
        if (string.IsNullOrWhiteSpace(request.Id))
        {
            // The new id is a ULID built from the request time.
            menuId = Ulid.NewUlid(now).ToString();
            // With no explicit mode, the stored mode comes from DefaultSourceModeForNewMenu, so a
            // new menu sent with products becomes MANUAL.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_menus (id, tenant_id, branch_id, name, description, is_default, is_active, available_from, available_until, source_mode, created_at, updated_at)\r\nVALUES (@Id, @TenantId, @BranchId, @Name, @Description, @IsDefault, @IsActive, @AvailableFrom, @AvailableUntil, @SourceMode, @Now, @Now)", 
                new { Id = menuId, scope.TenantId, scope.BranchId, Name = request.Name.Trim(), Description = Trimmed(request.Description),
                      IsDefault = request.IsDefault ? 1 : 0, IsActive = request.IsActive ? 1 : 0, AvailableFrom = availableFrom, AvailableUntil = availableUntil,
                      SourceMode = sourceMode ?? DefaultSourceModeForNewMenu(items), Now = now }, tx, cancellationToken: ct));
        }
        else
        {
            // The request id is used as given, without trimming.
            menuId = request.Id;
            // Kaynak kipini göndermeyen eski istemci ürün yolladığında, saklı kip ALL ve menü boşsa
            // menü MANUAL'e çevrilir; aksi halde saklı kip korunur.
            if (sourceMode is null && items.Count > 0) sourceMode = await LegacyClientManualModeAsync(conn, tx, menuId, scope.TenantId, scope.BranchId, ct);
            // COALESCE keeps the stored source_mode when sourceMode is still null. The tenant,
            // branch and deleted_at filter makes an update of another branch's or a deleted menu
            // affect no rows.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_menus\r\n   SET name=@Name, description=@Description, is_default=@IsDefault, is_active=@IsActive,\r\n       available_from=@AvailableFrom, available_until=@AvailableUntil,\r\n       source_mode=COALESCE(@SourceMode, source_mode), updated_at=@Now\r\n WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                new { Id = menuId, scope.TenantId, scope.BranchId, Name = request.Name.Trim(), Description = Trimmed(request.Description),
                      IsDefault = request.IsDefault ? 1 : 0, IsActive = request.IsActive ? 1 : 0, AvailableFrom = availableFrom, AvailableUntil = availableUntil,
                      SourceMode = sourceMode, Now = now }, tx, cancellationToken: ct));
            // No updated row means the menu is missing or outside the scope, and the transaction
            // is rolled back before any child rows are touched.
            if (updated == 0) return Rollback(tx, Results.NotFound(new { error = "Menü bulunamadı." }));
            // Items, hall links and category rows are deleted and rewritten in full from the
            // request on every save, so each item gets a new id.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM restaurant_menu_items WHERE menu_id=@Id", new { Id = menuId }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM restaurant_menu_halls WHERE menu_id=@Id", new { Id = menuId }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM restaurant_menu_categories WHERE menu_id=@Id", new { Id = menuId }, tx, cancellationToken: ct));
        }

        // Varsayılan tek kalır: yeni varsayılan atanırken diğerleri düşürülür.
        if (request.IsDefault)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_menus SET is_default=0, updated_at=@Now WHERE tenant_id=@TenantId AND branch_id=@BranchId AND id<>@Id AND is_default=1",
                new { Id = menuId, scope.TenantId, scope.BranchId, Now = now }, tx, cancellationToken: ct));

        // sort counts only included items, so the stored order of included items is dense from 0.
        var sort = 0;
        // Items are written in request order, and the request SortOrder is used only for its sign.
        // Example: SortOrder values 5, -1, 2 are stored as 0, -1, 1.
        foreach (var item in items)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_menu_items (id, menu_id, product_id, sort_order, is_visible, price_override, display_name, created_at, updated_at)\r\nVALUES (@Id, @MenuId, @ProductId, @SortOrder, @IsVisible, @PriceOverride, @DisplayName, @Now, @Now)",
                new { Id = Ulid.NewUlid(now).ToString(), MenuId = menuId, ProductId = item.ProductId,
                      // Hariç ürün -1 sırasını alır; etkin ürünlerin sırasını değiştirmez.
                      SortOrder = item.SortOrder >= 0 ? sort++ : -1, IsVisible = item.IsVisible ? 1 : 0, PriceOverride = item.PriceOverride,
                      DisplayName = Trimmed(item.DisplayName), Now = now }, tx, cancellationToken: ct));
        }
        // Hall ids were deduplicated above, so each pair is written once.
        foreach (var hallId in hallIds)
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_menu_halls (menu_id, hall_id) VALUES (@MenuId, @HallId)",
                new { MenuId = menuId, HallId = hallId }, tx, cancellationToken: ct));
        var catSort = 0;
        // Categories are stored in the order of their request SortOrder and renumbered from 0.
        // Example: SortOrder values 10, 3 store the second category as 0 and the first as 1.
        // OrderBy is stable, so ties keep request order.
        var ordered = menuCategories.OrderBy(c => c.SortOrder).ToList();
        foreach (var c in ordered)
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_menu_categories (menu_id, category_id, sort_order, display_name, is_included) VALUES (@MenuId, @CategoryId, @SortOrder, @DisplayName, @IsIncluded)",
                new { MenuId = menuId, CategoryId = c.CategoryId, SortOrder = catSort++,
                    DisplayName = Trimmed(c.DisplayName), IsIncluded = includedCategoryIds.Contains(c.CategoryId) ? 1 : 0 }, tx, cancellationToken: ct));
        // Included categories with no entry in the ordered list get sort_order -1 and no display
        // name, written in ordinal id order, which is how GetMenuAsync tells include-only rows
        // apart.
        var placed = ordered.Select(c => c.CategoryId).ToHashSet(StringComparer.Ordinal);
        foreach (var unorderedCategoryId in includedCategoryIds.Where(c => !placed.Contains(c)).OrderBy(c => c, StringComparer.Ordinal))
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_menu_categories (menu_id, category_id, sort_order, display_name, is_included) VALUES (@MenuId, @CategoryId, -1, NULL, 1)",
                new { MenuId = menuId, CategoryId = unorderedCategoryId }, tx, cancellationToken: ct));

        // The commit happens only after all child rows are written, so a failure before it leaves
        // the menu as it was.
        tx.Commit();
        return Results.Ok(new { id = menuId });
    }

    /// <summary>
    /// A soft delete keeps the menu row with deleted_at set and is_default cleared. Halls and
    /// category rows are deleted, while item rows are left untouched.
    /// </summary>
    private static async Task<IResult> DeleteMenuAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        // Menü yumuşak silinir; salon ve kategori eşlemeleri kaldırılır, ona bağlı QR
        // yapılandırmaları menüsüz bırakılır.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_menus SET deleted_at=@Now, updated_at=@Now, is_default=0 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = id, Now = now, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        // A missing, already deleted or out-of-scope menu gives 404 and nothing is changed.
        if (updated == 0) return Rollback(tx, Results.NotFound(new { error = "Menü bulunamadı." }));
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM restaurant_menu_halls WHERE menu_id=@Id", new { Id = id }, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM restaurant_menu_categories WHERE menu_id=@Id", new { Id = id }, tx, cancellationToken: ct));
        // Configs pointing at the menu lose their menu_id and are then resolved by GetLiveAsync
        // like any config without a menu of its own.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_qr_configs SET menu_id=NULL, updated_at=@Now WHERE menu_id=@Id",
            new { Id = id, Now = now }, tx, cancellationToken: ct));
        // All four statements are committed together.
        tx.Commit();
        return Results.Ok(new { deleted = true });
    }

    /// <summary>
    /// Example: a new menu sent with two items is MANUAL, and one sent with none is ALL.
    /// </summary>
    internal static string DefaultSourceModeForNewMenu(IReadOnlyCollection<QrMenuItemInput> items)
        => items.Count != 0 ? "MANUAL" : "ALL";

    /// <summary>
    /// Kaynak kipini göndermeyen eski istemci için: saklı kip ALL ve menüde hiç ürün yoksa
    /// gelen ürün listesi MANUAL menü olarak yorumlanır; aksi halde null döner.
    /// </summary>
    private static async Task<string?> LegacyClientManualModeAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, string menuId,
        string tenantId, string branchId, CancellationToken ct)
    {
        // Runs inside the caller's transaction, and the subquery counts items before they are
        // deleted and rewritten. If the menu is not found, the default tuple has a null mode and a
        // count of 0, so null is returned and the following UPDATE reports 404.
        var row = await conn.QuerySingleOrDefaultAsync<(string SourceMode, long ItemCount)>(new CommandDefinition(
            "SELECT m.source_mode, (SELECT COUNT(*) FROM restaurant_menu_items mi WHERE mi.menu_id = m.id) AS item_count\r\n  FROM restaurant_menus m\r\n WHERE m.id=@Id AND m.tenant_id=@TenantId AND m.branch_id=@BranchId AND m.deleted_at IS NULL",
            new { Id = menuId, TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        // Only the exact pair of stored ALL and no items turns into MANUAL; every other case keeps
        // the stored mode through COALESCE.
        return row.SourceMode == "ALL" && row.ItemCount == 0 ? "MANUAL" : null;
    }
    /// <summary>
    /// Whitespace-only text is stored as NULL, and any other text is trimmed.
    /// </summary>
    private static string? Trimmed(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Lets a failed check roll back and return its error response in a single expression.
    /// </summary>
    private static IResult Rollback(System.Data.IDbTransaction tx, IResult result)
    {
        tx.Rollback();
        return result;
    }
}
