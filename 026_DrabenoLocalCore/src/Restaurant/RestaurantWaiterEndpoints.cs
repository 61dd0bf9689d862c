/*
 * Serves a waiter app's data needs: who else is viewing a check, the flags that decide what the
 * app may do, the device's receipt printers, and the orderable menu with its category tree. Each
 * handler takes tenant, branch, terminal and user from the caller's claims through
 * AuthenticatedScope.From. The database-reading handlers open their own connection from the
 * factory and dispose of it when they return. Presence is kept in the injected
 * WaiterPresenceTracker: POST records a heartbeat and DELETE calls Leave on the same tracker.
 * Capabilities are built by ANDing branch capability switches with the caller's permissions and
 * reading several branch settings.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Pos.ParkedSales;
using Drabeno.LocalCore.Tenancy;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Garson endpoint'leri: etkin kabiliyet kümesi, siparişlenebilir ürün kataloğu, fiş yazıcı listesi
/// ve adisyon presence nabzı (kim hangi adisyonu görüntülüyor).
/// </summary>
public static class RestaurantWaiterEndpoints
{
    /// <summary>
    /// Every route here requires the restaurant.check.manage policy; the finer permissions used for
    /// discounts and voiding sent lines are checked inside GetCapabilitiesAsync, not at routing.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantWaiterEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/waiter/capabilities", GetCapabilitiesAsync).RequireAuthorization("restaurant.check.manage");
        app.MapGet("/restaurant/menu/orderable-products", GetOrderableProductsAsync).RequireAuthorization("restaurant.check.manage");
        app.MapGet("/restaurant/waiter/printers", GetPrintersAsync).RequireAuthorization("restaurant.check.manage");

        // POST and DELETE share one route, so a client heartbeats a check's presence and removes
        // it at the same path; id is bound as a plain string with no format constraint.
        app.MapPost("/restaurant/checks/{id}/presence", HeartbeatPresenceAsync).RequireAuthorization("restaurant.check.manage");
        app.MapDelete("/restaurant/checks/{id}/presence", LeavePresenceAsync).RequireAuthorization("restaurant.check.manage");
        return app;
    }

    /// <summary>
    /// Records the caller's heartbeat, then adds the check's status and table so the client can
    /// tell whether the check it shows has gone stale. A failed database read still returns 200
    /// with the viewer list.
    /// </summary>
    private static async Task<IResult> HeartbeatPresenceAsync(
        string id, ClaimsPrincipal user, WaiterPresenceTracker presence, IDbConnectionFactory factory,
        TimeProvider clock, Microsoft.Extensions.Logging.ILogger<WaiterPresenceTracker> log, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The fallback text is what other viewers see when the token has no Name claim.
        var userName = user.FindFirstValue(ClaimTypes.Name) ?? "Bilinmeyen kullanıcı";
        // The timestamp comes from the injected TimeProvider in UTC; each entry Heartbeat returns
        // becomes a viewer with its name and since-time.
        var others = presence.Heartbeat(id, scope.UserId, userName, clock.GetUtcNow());

        var viewers = others.Select(o => new WaiterPresenceViewer(o.UserName, o.Since)).ToArray();

        const string sql = """
            SELECT c.lifecycle_status, c.table_id, t.name AS table_name
              FROM restaurant_checks c
              LEFT JOIN restaurant_tables t ON t.id=c.table_id
             WHERE c.id=@Id AND c.tenant_id=@TenantId AND c.branch_id=@BranchId
            """;
        // Together these give three outcomes. If the query throws, status is null. If it runs and
        // finds no row for this tenant and branch, status is "NotFound". Otherwise status is the
        // stored lifecycle_status.
        WaiterPresenceCheckRow? row = null;
        var statusKnown = false;
        // Adisyon durumu okunamazsa (bilmiyoruz) null döner; adisyon yoksa NotFound olarak taşınır.
        // 0147: status + tableId eklendi → bayat adisyon uyarısı.
        // Eski istemci yeni alanları yok sayar (additive kural).
        try
        {
            // The connection is created and opened inside the try, so connection failures also
            // fall into the catch rather than failing the heartbeat.
            using var conn = factory.Create();
            conn.Open();
            row = await conn.QuerySingleOrDefaultAsync<WaiterPresenceCheckRow>(new CommandDefinition(
                sql, new { Id = id, scope.TenantId, scope.BranchId }, cancellationToken: ct));
            // Set only after the query completes, so a thrown read leaves it false and status
            // becomes null.
            statusKnown = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception is swallowed and logged at Debug level. The filter excludes
            // OperationCanceledException, so a cancelled request still propagates its
            // cancellation.
            log.LogDebug(ex, "Garson nabzında adisyon durumu okunamadı (adisyon={CheckId}).", id);
        }

        // Parsed as statusKnown ? (row?.lifecycle_status ?? "NotFound") : null. A row whose
        // lifecycle_status is null is also reported as "NotFound". Table id and name stay null
        // when there is no row or the LEFT JOIN finds no table.
        var status = statusKnown ? row?.lifecycle_status ?? "NotFound" : null;
        return Results.Ok(new WaiterPresenceResponse(viewers, status, row?.table_id, row?.table_name));
    }

    /// <summary>
    /// Runs synchronously despite its name, and returns 204 without looking at anything Leave
    /// produces.
    /// </summary>
    private static IResult LeavePresenceAsync(string id, ClaimsPrincipal user, WaiterPresenceTracker presence)
    {
        var scope = AuthenticatedScope.From(user);
        presence.Leave(id, scope.UserId);
        return Results.NoContent();
    }

    /// <summary>
    /// Cihazın yazıcı listesi (0113) — garsonun adisyon ekranında fiş yazıcısı seçmesi için.
    /// Terminal görünürlüğü (0080) + aktif; role kısıtı yok — garsonun seçebildiği tam küme.
    /// </summary>
    private static async Task<IResult> GetPrintersAsync(ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Filters by the terminal id from the caller's own claims, so each device lists only its
        // own active printers, sorted by name. The role column is passed through without being
        // used as a filter.
        var rows = await conn.QueryAsync<WaiterPrinterRow>(new CommandDefinition(
            """
            SELECT id AS Id, name AS Name, role AS Role
              FROM printer_profiles
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId AND is_active
             ORDER BY name
            """,
            new { scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));
        return Results.Ok(new WaiterPrintersResponse(rows.Select(r => new WaiterPrinterOption(r.Id, r.Name, r.Role)).ToArray()));
    }

    /// <summary>
    /// The SELECT aliases match these property names so Dapper can bind the positional record.
    /// </summary>
    private sealed record WaiterPrinterRow(string Id, string Name, string Role);

    /// <summary>Garson uygulamasının açılışta çektiği etkin kabiliyet kümesi.</summary>
    private static async Task<IResult> GetCapabilitiesAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Capability switches are per branch, and printer selectability is loaded separately.
        // canManage gates most of the flags below.
        var caps = await WaiterCapabilityGate.LoadAsync(factory, dialect, scope.BranchId, ct);
        var canManage = Permissions.Has(user, "restaurant.check.manage");
        var printerSelectable = await WaiterCapabilityGate.LoadPrinterSelectableAsync(factory, dialect, scope.BranchId, ct);

        using var conn = factory.Create();
        conn.Open();

        // Mutfak ekranı akışı: ayar yoksa açık sayılır; kitchen_display_enabled=0 → kapalı.
        var kitchenDisplayEnabled = (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT " + dialect.BoolAsInt("kitchen_display_enabled") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { scope.BranchId }, cancellationToken: ct)) ?? 1) != 0;

        // With no settings row the scalar is null and becomes 0, so the guest count is optional by
        // default. Kitchen display works the other way: it defaults to 1, which means on.
        var requireGuestCount = (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT " + dialect.BoolAsInt("require_guest_count") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { scope.BranchId }, cancellationToken: ct)) ?? 0) != 0;

        // Görünüm bayrakları (0147/0148); mutfak durumu yalnız mutfak ekranı açık ve KDS kullanımdaysa görünür.
        var display = await conn.QuerySingleOrDefaultAsync<WaiterDisplayFlagsRow>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt("reservation_badge_enabled")} AS ReservationBadgeEnabled, {dialect.BoolAsInt("kitchen_detail_enabled")} AS KitchenDetailEnabled, {dialect.BoolAsInt("table_opened_at_visible")} AS TableOpenedAtVisible FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { scope.BranchId }, cancellationToken: ct));
        // The && short-circuits, so the KDS-usage query runs only when the kitchen display is
        // enabled.
        var kitchenStateVisible = kitchenDisplayEnabled && await RestaurantFloorEndpoints.IsKdsInUseAsync(
            conn, scope.TenantId, scope.BranchId, ct);

        // Şube satış ayarları — kategori modu ve adet şeridi (0154).
        var salesSettings = await ParkedSaleEndpointRouteBuilderExtensions.LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct);

        // Şube restoran ayarları — iptal nedeni sorma ve hazırlanmış satır iptal modu (0165).
        var restaurantSettings = await TenantEndpointRouteBuilderExtensions.LoadRestaurantSettingsCoreAsync(conn, dialect, scope.BranchId, ct);

        // Most action flags are a branch switch ANDed with canManage. Discount and sent-line void
        // need their own permissions instead, for example TakePayment=true but no manage
        // permission gives false. PrinterSelectable, KitchenDisplayEnabled, RequireGuestCount and
        // the sales and restaurant settings carry no permission check. CanRequestBill queries the
        // database only when canManage is true. If there is no settings row, display is null and
        // the three display flags compare null to 1, which yields false.
        return Results.Ok(new WaiterEffectiveCapabilities(
            CanAddItems: canManage,
            CanOpenCheck: canManage,
            CanTakePayment: caps.TakePayment && canManage,
            CanApplyDiscount: caps.ApplyDiscount && Permissions.Has(user, "discount.apply"),
            CanVoidSentLine: caps.VoidSentLine && Permissions.Has(user, "restaurant.check.void_sent_line"),
            CanTransfer: caps.Transfer && canManage,
            CanPrintCheck: caps.PrintCheck && canManage,
            CanMerge: caps.Merge && canManage,
            CanTransferItems: caps.TransferItems && canManage,
            PrinterSelectable: printerSelectable,
            KitchenDisplayEnabled: kitchenDisplayEnabled,
            RequireGuestCount: requireGuestCount,
            CanChangeLinePrice: canManage && RestaurantOrderEndpoints.CanChangeLinePrice(user),
            CanRequestBill: canManage && (await RestaurantFloorEndpoints.IsCheckRequestEnabledAsync(conn, null, scope.BranchId, ct)),
            KitchenStateVisible: kitchenStateVisible,
            ReservationBadgeEnabled: display?.ReservationBadgeEnabled == 1,
            KitchenDetailEnabled: display?.KitchenDetailEnabled == 1,
            TableOpenedAtVisible: display?.TableOpenedAtVisible == 1,
            CategoryMode: salesSettings.CategoryMode,
            QuantityStripEnabled: salesSettings.QuantityStripEnabled,
            CancelReasonPrompt: restaurantSettings.CancelReasonPrompt,
            CancelPreparedMode: restaurantSettings.CancelPreparedMode));
    }

    /// <summary>
    /// The fields are long because BoolAsInt makes each flag an integer column; 1 means on.
    /// </summary>
    private sealed record WaiterDisplayFlagsRow(long ReservationBadgeEnabled, long KitchenDetailEnabled, long TableOpenedAtVisible);

    /// <summary>
    /// Siparişlenebilir ürün kataloğu: şube fiyatı (yoksa ürün fiyatı), kategori adı ve etkin modifier grubu
    /// olup olmadığı; tartılı ürünler hariç. Yanında kategori ağacı döner.
    /// </summary>
    private static async Task<IResult> GetOrderableProductsAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // HasModifiers is 1 for every product as soon as the tenant has one active, undeleted
        // global group. Otherwise a product in 'custom' mode needs an active group linked directly
        // to it. A product in 'inherit' mode, which is the default when it has no settings row,
        // needs an active group linked to its category. The price is the live branch price when
        // one exists, else the product price: product 2500 with branch price 3000 gives 3000.
        var rows = await conn.QueryListSafeAsync<OrderableProductRow>(new CommandDefinition(
            """
            SELECT p.id AS Id,
                   p.name AS Name,
                   p.unit AS Unit,
                   COALESCE(bp.sale_price, p.sale_price) AS Price,
                   COALESCE(c.name, 'Diğer') AS CategoryName,
                   p.category_id AS CategoryId,
                   -- Etkin grup var mı (ModifierResolver ile aynı: custom→ürün / inherit→kategori / +global) — 0149.
                   CASE WHEN (
                       EXISTS (SELECT 1 FROM restaurant_modifier_groups gg
                                WHERE gg.tenant_id = @TenantId AND gg.is_global = 1 AND gg.is_active = 1 AND gg.deleted_at IS NULL)
                    OR (COALESCE((SELECT s.groups_mode FROM restaurant_product_modifier_settings s WHERE s.product_id = p.id), 'inherit') = 'custom'
                        AND EXISTS (SELECT 1 FROM restaurant_product_modifier_groups pmg
                                     JOIN restaurant_modifier_groups g ON g.id = pmg.group_id AND g.is_active = 1 AND g.deleted_at IS NULL
                                    WHERE pmg.product_id = p.id AND pmg.tenant_id = @TenantId))
                    OR (COALESCE((SELECT s.groups_mode FROM restaurant_product_modifier_settings s WHERE s.product_id = p.id), 'inherit') = 'inherit'
                        AND EXISTS (SELECT 1 FROM restaurant_category_modifier_groups cmg
                                     JOIN restaurant_modifier_groups g ON g.id = cmg.group_id AND g.is_active = 1 AND g.deleted_at IS NULL
                                    WHERE cmg.category_id = p.category_id AND cmg.tenant_id = @TenantId))
                   ) THEN 1 ELSE 0 END AS HasModifiers
              FROM products p
              LEFT JOIN branch_prices bp
                     ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
              LEFT JOIN categories c ON c.id = p.category_id
             WHERE p.tenant_id = @TenantId AND p.deleted_at IS NULL AND p.is_active
               -- Tartılı (KG) ürün garson ekranından eklenmez (terazi yok, tam adet girer) — QR/Menü Ekranı ile aynı kural (A8).
               AND p.is_weighted = 0
             ORDER BY CategoryName, p.name
            """,
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // A product with no category is listed under 'Diğer' with a null CategoryId. Rows keep the
        // SQL order, category name then product name, and the 0/1 modifier column becomes a bool.
        var items = rows.Select(r => new OrderableProduct(r.Id, r.Name, r.Unit, r.Price, r.CategoryName, r.HasModifiers != 0, r.CategoryId)).ToArray();

        // Kategori ağacı — silinmemiş kategorilerin tamamı (aktif-only DEĞİL); aktiflik bayrak olarak taşınır.
        var cats = await conn.QueryAsync<OrderableCategoryRow>(new CommandDefinition(
            "SELECT c.id AS Id,\r\n       c.name AS Name,\r\n       c.parent_id AS ParentId,\r\n       c.sort_order AS SortOrder,\r\n       " + dialect.BoolAsInt("c.is_active") + " AS IsActive\r\n  FROM categories c\r\n WHERE c.tenant_id = @TenantId AND c.deleted_at IS NULL\r\n ORDER BY c.sort_order, c.name",
            new { scope.TenantId }, cancellationToken: ct));

        // Categories come out flat with ParentId, ordered by sort_order then name, so the client
        // builds the tree. Inactive categories are included with IsActive false, and products may
        // point at them.
        return Results.Ok(new OrderableProductsResponse(items, cats.Select(c => new OrderableCategory(
            c.Id, c.Name, c.ParentId, c.SortOrder, c.IsActive != 0)).ToArray()));
    }

    // 0149: grup varlığı ürün sorgusuyla aynı SQL'de hesaplanır (ürün başına ayrı sorgu yok);
    // OR koşulu global + custom(ürün) + inherit(kategori) dağılımını kapsar.
    private sealed record OrderableProductRow(string Id, string Name, string Unit, long Price, string CategoryName, string? CategoryId, long HasModifiers);

    // AS alan takma adı Dapper'ın eşleşmesi için şart.
    private sealed record OrderableCategoryRow(string Id, string Name, string? ParentId, long SortOrder, long IsActive);
}
