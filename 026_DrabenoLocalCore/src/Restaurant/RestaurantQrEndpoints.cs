/*
 * Wires up the restaurant QR routes and implements the staff operations that list and save QR
 * configurations. Staff routes require the "restaurant.menu.manage" policy, and the routes that
 * change a configuration also run QrMenuPublishTriggerFilter. Guest routes under /public are
 * anonymous and use named rate-limit policies. Listing reads every live configuration for the
 * caller's tenant and branch, then adds the menu that QrMenuResolver actually picks for each one.
 * Saving checks every referenced id inside one serializable transaction, then inserts or updates,
 * and it runs through RestaurantOrderEndpoints.RetryInnerAsync.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Drabeno.Sync.Contracts;
using Microsoft.AspNetCore.Http.HttpResults;
namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantQrEndpoints
{
    /// <summary>
    /// Returns at most one terminal id for the tenant and branch. It sorts rather than filters:
    /// active, non-deleted terminals come first, then primary ones, then the oldest by created_at.
    /// So a branch whose terminals are all inactive still gets one id, while a branch with no
    /// terminals gets none.
    /// </summary>
    const string QrOwnerTerminalSql = """
SELECT id FROM terminals WHERE tenant_id=@TenantId AND branch_id=@BranchId
 ORDER BY CASE WHEN is_active=1 AND deleted_at IS NULL THEN 0 ELSE 1 END, CASE WHEN is_primary=1 THEN 0 ELSE 1 END, created_at
 LIMIT 1
""";

    /// <summary>
    /// Self-servis siparişinde en fazla bu kadar satır kabul edilir.
    /// </summary>
    const int MaxSelfOrderLines = 40;
    const long MaxSelfOrderLineQuantity = 50000; // 500,00 adet (qty.Scale2 = 50000).

    /// <summary>
    /// Returns the same builder so further mappings can be chained. Only the config-changing routes
    /// (PUT, DELETE, bulk-tables and rotate-token) carry QrMenuPublishTriggerFilter; reads and the
    /// settings routes do not.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantQrEndpoints(this IEndpointRouteBuilder app)
    {
        // ---------- Personel yüzeyi (menu.manage) ----------
        app.MapGet("/restaurant/qr-configs", ListConfigsAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapPut("/restaurant/qr-configs", UpsertConfigAsync)
            .RequireAuthorization("restaurant.menu.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapDelete("/restaurant/qr-configs/{id}", DeleteConfigAsync)
            .RequireAuthorization("restaurant.menu.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapGet("/restaurant/qr-settings", GetSettingsAsync)
            .RequireAuthorization("restaurant.menu.manage");
        // Settings writes share the staff policy but, unlike the config writes, have no publish
        // filter.
        app.MapPut("/restaurant/qr-settings", PutSettingsAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapPost("/restaurant/qr-configs/bulk-tables", BulkCreateForTablesAsync)
            .RequireAuthorization("restaurant.menu.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();
        app.MapPost("/restaurant/qr-configs/{id}/rotate-token", RotateTokenAsync)
            .RequireAuthorization("restaurant.menu.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();

        // QR menü, sipariş gelen kutusu ve uzak erişim personel uçları.
        app.MapRestaurantQrMenuEndpoints();
        // The menu, order-inbox and remote-access groups are mapped onto this same builder, so
        // they share its route space.
        app.MapRestaurantQrOrderInboxEndpoints();
        app.MapRestaurantQrRemoteAccessEndpoints();

        // ---------- Misafir yüzeyi (kimliksiz; rate-limited) ----------
        app.MapGet("/public/restaurant/menu", PublicMenuAsync)
            .AllowAnonymous()
            .RequireRateLimiting("qr-public-read");
        // The version probe has its own "qr-version" rate-limit policy, apart from the
        // "qr-public-read" policy that the other guest reads share.
        app.MapGet("/public/restaurant/menu/version", PublicMenuVersionAsync)
            .AllowAnonymous()
            .RequireRateLimiting("qr-version");
        app.MapGet("/public/restaurant/product-images/{fileName}", PublicProductImageAsync)
            .AllowAnonymous()
            .RequireRateLimiting("qr-public-read");
        // Self-orders and service calls share the "qr-public-write" policy, so both draw on the
        // same write limit.
        app.MapPost("/public/restaurant/self-order", PublicSelfOrderAsync)
            .AllowAnonymous()
            .RequireRateLimiting("qr-public-write");
        app.MapGet("/public/restaurant/check", PublicCheckAsync)
            .AllowAnonymous()
            .RequireRateLimiting("qr-public-read");
        app.MapPost("/public/restaurant/service-call", PublicServiceCallAsync)
            .AllowAnonymous()
            .RequireRateLimiting("qr-public-write");
        return app;
    }

    // ---------- Personel ----------

    private static async Task<IResult> ListConfigsAsync(ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // Tenant and branch come from the caller's claims, and every query below filters on them.
        var scope = AuthenticatedScope.From(user);
        // One timestamp is taken up front and reused for every menu resolution, so all rows are
        // judged at the same instant.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Token de dönülür; yalnızca yetkili personelin gördüğü bu yanıtta açılır.
        var rows = (await conn.QueryAsync(new CommandDefinition($"""
SELECT q.id, q.label, q.token, q.table_id AS "tableId", q.service_user_id AS "serviceUserId",
       q.is_enabled AS "isEnabled", q.auto_accept AS "autoAccept", q.menu_id AS "menuId",
       q.ordering_enabled AS "orderingEnabled", q.service_calls_enabled AS "serviceCallsEnabled",
       q.scan_count AS "scanCount", q.last_scanned_at AS "lastScannedAt",
       q.order_count AS "orderCount", q.last_order_at AS "lastOrderAt",
       {QrScopes.SqlEffective("q")} AS "scope", q.hall_id AS "hallId",
       t.name AS "tableName", CAST(COALESCE(h.name, vh.name) AS TEXT) AS "hallName", m.name AS "menuName",
       u.is_active AS "serviceUserActive", u.full_name AS "serviceUserName"
  FROM restaurant_qr_configs q
  LEFT JOIN restaurant_tables t ON t.id = q.table_id
  LEFT JOIN restaurant_halls h ON h.id = t.hall_id
  LEFT JOIN restaurant_halls vh ON vh.id = q.hall_id
  LEFT JOIN restaurant_menus m ON m.id = q.menu_id AND m.deleted_at IS NULL
  LEFT JOIN users u ON u.id = q.service_user_id
 WHERE q.tenant_id=@TenantId AND q.branch_id=@BranchId AND q.deleted_at IS NULL
 ORDER BY q.label
""", new { scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToList();

        // Her config için effective menü önizlemesi: hangi menü fiilen devrede + neden seçildi.
        var menuNames = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Resolution runs row by row on the already open connection, passing null for the
        // transaction argument.
        foreach (var row in rows)
        {
            // Dapper's dynamic rows can be used as dictionaries, so new keys can be added to each
            // row and are serialized beside the selected columns.
            IDictionary<string, object?> d = (IDictionary<string, object?>)row;
            // VENUE codes resolve by hall with no table; other scopes pass their table and no
            // hall.
            var isVenue = d["scope"] as string == "VENUE";
            var resolution = await QrMenuResolver.ResolveMenuAsync(
                conn, null, scope.BranchId, d["menuId"] as string,
                isVenue ? null : d["tableId"] as string, now, ct,
                isVenue ? d["hallId"] as string : null);
            string? name = null;
            // Menu names are cached by id, so ten configurations that resolve to the same menu
            // cost one name query. The name lookup uses the id alone.
            if (resolution.MenuId is not null && !menuNames.TryGetValue(resolution.MenuId, out name))
                menuNames[resolution.MenuId] = name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT name FROM restaurant_menus WHERE id=@Id", new { Id = resolution.MenuId }, cancellationToken: ct));
            // resolvedBy holds the resolver's Reason, which tells the client why that menu won.
            d["resolvedMenuId"] = resolution.MenuId;
            d["resolvedMenuName"] = name;
            d["resolvedBy"] = resolution.Reason;
        }

        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// The lambda builds a fresh connection and transaction on each call, so every invocation by
    /// the retry wrapper starts clean.
    /// </summary>
    private static Task<IResult> UpsertConfigAsync(UpsertQrConfigRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, HttpContext http, TimeProvider clock, CancellationToken ct)
        => RestaurantOrderEndpoints.RetryInnerAsync(http, () => UpsertConfigOnceAsync(request, user, factory, clock, ct), ct);

    private static async Task<IResult> UpsertConfigOnceAsync(UpsertQrConfigRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // The label is checked before any database work, so a missing label never opens a
        // connection.
        if (string.IsNullOrWhiteSpace(request.Label))
            return Results.BadRequest(new { message = "Etiket zorunludur." });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // OrderingEnabled / ServiceCallsEnabled: null = alan dokunulmadı
        // (eski istemcilerde mevcut değer korunur).
        var tableId = string.IsNullOrWhiteSpace(request.TableId) ? null : request.TableId;
        // Blank ids become null, meaning "no menu" or "no table". Only the service user id is
        // trimmed.
        var menuId = string.IsNullOrWhiteSpace(request.MenuId) ? null : request.MenuId;
        var serviceUserId = string.IsNullOrWhiteSpace(request.ServiceUserId) ? null : request.ServiceUserId.Trim();
        string? requestedScope = null;
        if (!string.IsNullOrWhiteSpace(request.Scope))
        {
            // Scope is normalized before the lookup, for example " venue " becomes "VENUE".
            requestedScope = request.Scope.Trim().ToUpperInvariant();
            if (!QrScopes.All.Contains(requestedScope))
                return Results.BadRequest(new { message = "QR türü geçersiz (TABLE | TAKEAWAY | VENUE).", code = "INVALID_SCOPE" });
            if (requestedScope == "TABLE" && tableId is null)
                return Results.BadRequest(new { message = "Masa QR'ı için masa seçilmelidir.", code = "TABLE_REQUIRED" });
            // Any scope other than TABLE drops a table id sent in the same request.
            if (requestedScope != "TABLE") tableId = null;
        }
        // The hall is read here but only applied further down, depending on the final scope.
        var requestedHallId = string.IsNullOrWhiteSpace(request.HallId) ? null : request.HallId.Trim();
        bool? orderingEnabled = request.OrderingEnabled;
        bool? serviceCallsEnabled = request.ServiceCallsEnabled;
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the existence checks, the read of the current row and the
        // write consistent within one transaction.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            // Each failed check rolls back and returns early. The service user must be active and
            // in the tenant, while the table, menu and hall must belong to this branch and not be
            // deleted.
            if (serviceUserId is not null &&
                await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM users WHERE id=@Id AND tenant_id=@TenantId AND is_active", new { Id = serviceUserId, scope.TenantId }, tx, cancellationToken: ct)) == 0)
                return Rollback(tx, Results.BadRequest(new { message = "Servis personeli bulunamadı.", code = "SERVICE_USER_NOT_FOUND" }));
            if (tableId is not null &&
                await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL", new { Id = tableId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct)) == 0)
                return Rollback(tx, Results.BadRequest(new { message = "Masa bulunamadı.", code = "TABLE_NOT_FOUND" }));
            if (menuId is not null &&
                await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM restaurant_menus WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL", new { Id = menuId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct)) == 0)
                return Rollback(tx, Results.BadRequest(new { message = "Menü bulunamadı.", code = "MENU_NOT_FOUND" }));

            // Mevcut kaydı (varsa) bir kez okur: verilmeyen bayraklar, tür ve salon mevcut değerden korunur.
            ExistingConfigRow? current = null;
            // A non-empty Id means update. An unknown or deleted Id returns 404 rather than
            // creating a new record.
            if (!string.IsNullOrWhiteSpace(request.Id))
            {
                current = await conn.QuerySingleOrDefaultAsync<ExistingConfigRow>(new CommandDefinition("""
SELECT ordering_enabled, service_calls_enabled, scope, hall_id
  FROM restaurant_qr_configs WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
""", new { Id = request.Id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                if (current is null) return Rollback(tx, Results.NotFound(new { message = "QR yapılandırması bulunamadı." }));
            }

            // QR türü: açıkça verilmişse o olur; verilmemişse masa varsa MASA,
            // mevcut kayıt VENUE ise VENUE, aksi → PAKET.
            var effectiveScope = requestedScope
                ?? (tableId is not null ? "TABLE"
                    : current?.scope == "VENUE" ? "VENUE"
                    : "TAKEAWAY");
            // Salon (VENUE'da opsiyonel) kapsamı: yalnızca tür açıkça gönderilince istekteki salon uygulanır
            // (tür verilmeyen eski çağrılarda mevcut salon korunur); VENUE dışı türde temizlenir.
            var hallId = effectiveScope != "VENUE" ? null
                : requestedScope is null ? current?.hall_id
                : requestedHallId;
            // The hall is validated only when a scope was sent explicitly or the hall differs from
            // the stored one. Example: no scope in the request and a stored VENUE with hall H1
            // gives hallId = H1, which equals the current value, so no query runs.
            if (hallId is not null && (requestedScope is not null || current?.hall_id != hallId))
                if (await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM restaurant_halls WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL", new { Id = hallId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct)) == 0)
                    return Rollback(tx, Results.BadRequest(new { message = "Salon bulunamadı.", code = "HALL_NOT_FOUND" }));

            // With no current row this is a create: a fresh token and id are made here.
            if (current is null)
            {
                // The token is the GUID as 32 hex digits with no dashes. The id is a ULID seeded
                // with the request time.
                var token = Guid.NewGuid().ToString("N");
                var id = Ulid.NewUlid(now).ToString();
                // Flags left null on create default to 1: only an explicit false stores 0.
                await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO restaurant_qr_configs
 (id, tenant_id, branch_id, token, label, table_id, service_user_id, is_enabled, auto_accept, menu_id,
  ordering_enabled, service_calls_enabled, scope, hall_id, created_at, updated_at)
VALUES (@Id, @TenantId, @BranchId, @Token, @Label, @TableId, @ServiceUserId, @IsEnabled, @AutoAccept, @MenuId,
  @OrderingEnabled, @ServiceCallsEnabled, @Scope, @HallId, @Now, @Now)
""", new { Id = id, scope.TenantId, scope.BranchId, Token = token, Label = request.Label.Trim(), TableId = tableId, ServiceUserId = serviceUserId, IsEnabled = request.IsEnabled == false ? 0 : 1, AutoAccept = request.AutoAccept == false ? 0 : 1, MenuId = menuId, OrderingEnabled = orderingEnabled == false ? 0 : 1, ServiceCallsEnabled = serviceCallsEnabled == false ? 0 : 1, Scope = effectiveScope, HallId = hallId, Now = now }, tx, cancellationToken: ct));
                tx.Commit();
                return Results.Ok(new { id, token, scope = effectiveScope });
            }
            else
            {
                // On update, IsEnabled and AutoAccept follow the same null-to-1 rule and overwrite
                // the stored values. OrderingEnabled and ServiceCallsEnabled keep the stored value
                // when null.
                var rows = await conn.ExecuteAsync(new CommandDefinition("""
UPDATE restaurant_qr_configs
   SET label=@Label, table_id=@TableId, service_user_id=@ServiceUserId, is_enabled=@IsEnabled,
       auto_accept=@AutoAccept, menu_id=@MenuId, ordering_enabled=@OrderingEnabled,
       service_calls_enabled=@ServiceCallsEnabled, scope=@Scope, hall_id=@HallId, updated_at=@Now
 WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL
""", new { request.Id, Label = request.Label.Trim(), TableId = tableId, ServiceUserId = serviceUserId, IsEnabled = request.IsEnabled == false ? 0 : 1, AutoAccept = request.AutoAccept == false ? 0 : 1, MenuId = menuId, OrderingEnabled = orderingEnabled is null ? current.ordering_enabled : (orderingEnabled.Value ? 1 : 0), ServiceCallsEnabled = serviceCallsEnabled is null ? current.service_calls_enabled : (serviceCallsEnabled.Value ? 1 : 0), Scope = effectiveScope, HallId = hallId, Now = now, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                // Zero rows means the record disappeared between the earlier read and this update.
                if (rows == 0) return Rollback(tx, Results.NotFound(new { message = "QR yapılandırması bulunamadı." }));
                // The update never touches the token, so it is read back and returned unchanged.
                var existingToken = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT token FROM restaurant_qr_configs WHERE id=@Id", new { request.Id }, tx, cancellationToken: ct));
                tx.Commit();
                return Results.Ok(new { id = request.Id, token = existingToken, scope = effectiveScope });
            }
        }
        catch
        {
            // Any exception rolls the transaction back and is rethrown, so RetryInnerAsync sees
            // the original failure.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }
}
