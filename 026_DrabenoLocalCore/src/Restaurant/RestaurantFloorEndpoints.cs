/*
 * Serves a restaurant floor screen that clients poll, and the floor operations done from it:
 * opening and closing tables, the check-requested flag, clearing service calls, changing the
 * waiter or guest count, reading table history, and grouping tables. Each handler reads tenant,
 * branch and user from the authenticated principal and opens its own connection. Each writing
 * handler runs inside one serializable transaction, and early error responses roll that
 * transaction back. The read path combines branch settings, recent kitchen-ticket activity,
 * upcoming reservations and one wide table query into a per-table state string. Most writes also
 * record a table event through RestaurantTableSessions.InsertEventAsync before committing.
 */
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.TerminalModes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Masa ekranı (liste görünümü) endpoint'leri.</summary>
public static class RestaurantFloorEndpoints
{
    // KDS'nin kullanımda sayılması için tenant/şube başına bakılan son fiş sayısı.
    private const int KdsActivityWindow = 50;

    /// <summary>
    /// Every route uses the same authorization policy. The {id} segment is a table id on /tables
    /// routes, a session id on /table-sessions routes and a group id on /table-groups routes. The
    /// builder is returned so that callers can chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantFloorEndpoints(this IEndpointRouteBuilder app)
    {
        // Masa ekranı canlı (polling) okur — kasiyer (restaurant.check.manage).
        // Masa/oturum aç-kapat aynı canlı ekranın operasyonu — aynı izin kuralı.
        app.MapGet("/restaurant/floor-state", GetFloorStateAsync).RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/tables/{id}/open", OpenTableAsync).RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/tables/{id}/close", CloseTableAsync).RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/tables/{id}/check-request", SetCheckRequestedAsync).RequireAuthorization("restaurant.check.manage");
        // Setting and clearing the flag both end in ToggleCheckRequestedAsync, and only the flag
        // value differs, so any change to the check-request rules belongs there.
        app.MapDelete("/restaurant/tables/{id}/check-request", ClearCheckRequestedAsync).RequireAuthorization("restaurant.check.manage");
        app.MapDelete("/restaurant/tables/{id}/service-call", ClearServiceCallAsync).RequireAuthorization("restaurant.check.manage");
        // Masa 360: masa geçmişi + servis düzeltmeleri (garson, kişi sayısı).
        app.MapGet("/restaurant/tables/{id}/history", GetTableHistoryAsync).RequireAuthorization("restaurant.check.manage");
        // The waiter and guest-count routes key on the session id, not the table id, and both act
        // only on an open session.
        app.MapPatch("/restaurant/table-sessions/{id}/waiter", ChangeWaiterAsync).RequireAuthorization("restaurant.check.manage");
        app.MapPatch("/restaurant/table-sessions/{id}/guest-count", ChangeGuestCountAsync).RequireAuthorization("restaurant.check.manage");
        // Masa 360: masa birleştirme — birden çok masayı tek grup yap / grubu çöz.
        app.MapPost("/restaurant/table-groups", CreateTableGroupAsync).RequireAuthorization("restaurant.check.manage");
        app.MapDelete("/restaurant/table-groups/{id}", DisbandTableGroupAsync).RequireAuthorization("restaurant.check.manage");
        return app;
    }

    /// <summary>
    /// Every flag is read as a long because dialect.BoolAsInt projects the boolean columns as
    /// integers, so the checks below compare against 0 and 1.
    /// </summary>
    private sealed record FloorFlagsRow(long KitchenDisplayEnabled, long CheckRequestEnabled, long ReservationBadgeEnabled);

    /// <summary>
    /// An areaId limits the returned tables to one hall, and a null, empty or whitespace areaId
    /// means no filter. The halls list is never filtered by area.
    /// </summary>
    private static async Task<IResult> GetFloorStateAsync(string? areaId, HttpContext http, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, TerminalModeService modes, CancellationToken ct)
    {
        // TenantId and BranchId from this scope filter every query below, so a caller sees only
        // tables in its own branch.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Garson modunda adisyon tutarları gizlenebilir — bu ekranda 403 dönmez,
        // tutar alanları null döner.
        var amountsHidden = await WaiterAmountVisibility.ShouldHideAsync(http, user, modes, conn, scope.BranchId, ct);
        // KDS/Hesap İste/rezervasyon rozeti ayarları branch_restaurant_settings'ten tek
        // seferde okunur; satır yoksa KDS açık, diğer ikisi kapalı kabul edilir.
        var flags = await conn.QuerySingleOrDefaultAsync<FloorFlagsRow>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt("kitchen_display_enabled")} AS KitchenDisplayEnabled, {dialect.BoolAsInt("check_request_enabled")} AS CheckRequestEnabled, {dialect.BoolAsInt("reservation_badge_enabled")} AS ReservationBadgeEnabled FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = scope.BranchId }, cancellationToken: ct));
        // KDS defaults to on when the branch has no settings row. With a row, any non-zero value
        // counts as on.
        var kitchenDisplayEnabled = flags is null || flags.KitchenDisplayEnabled != 0;
        // Check request defaults to off. It is on only when a row exists and the value is exactly
        // 1, so a value of 2 would turn on KDS above but not this flag.
        var checkRequestEnabled = flags is not null && flags.CheckRequestEnabled == 1;
        // Yaklaşan rezervasyon rozeti: reservation_badge_enabled açıksa dün..yarın aralığındaki
        // Confirmed/Approved kayıtlar aday olarak alınır, .NET tarafında -30dk/+3sa
        // penceresiyle süzülür.
        Dictionary<string, FloorReservation> reservations;
        // Reservations are loaded only when the badge setting is 1, which saves the query and the
        // parsing when the badge is off.
        if (flags is not null && flags.ReservationBadgeEnabled == 1)
        {
            // The same instant is later used for both the date range of the query and the
            // minute-level window filter.
            var now = clock.GetUtcNow();
            reservations = await LoadUpcomingReservationsAsync(conn, dialect, scope.TenantId, scope.BranchId, now, ct);
        }
        else
        {
            // With an empty ordinal dictionary, the TryGetValue for each table below finds
            // nothing, so reservation is null on every card.
            reservations = new Dictionary<string, FloorReservation>(StringComparer.Ordinal);
        }
        // Mutfak durumları yalnız KDS etkin ve son fişlerde gerçekten kullanılıyorsa gösterilir.
        var kitchenStateVisible = kitchenDisplayEnabled && await IsKdsInUseAsync(conn, scope.TenantId, scope.BranchId, ct);
        // kitchenOpenItems/kitchenReadyItems: açık adisyonun iptal edilmemiş ADD kalemlerinden
        // açık (New/Preparing/Recalled) ve hazır (Ready) mutfak fişlerindekiler.
        var sql = @$"SELECT t.id AS ""tableId"", t.name AS ""tableName"", t.hall_id AS ""hallId"",
       t.code, t.capacity, t.table_type AS ""tableType"", t.shape,
       t.pos_x AS ""posX"", t.pos_y AS ""posY"", t.width, t.height, t.rotation,
       t.custom_color AS ""customColor"", t.cleaning,
       t.service_call_at AS ""serviceCallAt"", t.service_call_kind AS ""serviceCallKind"",
       c.id AS ""checkId"", c.guest_count AS ""checkGuestCount"",
       c.grand_total AS ""grossTotal"", c.paid_total AS ""paidAmount"",
       c.remaining_amount AS ""remainingAmount"", c.settlement_status AS ""settlementStatus"",
       c.fulfillment_status AS ""fulfillmentStatus"", c.opened_at AS ""checkOpenedAt"",
       c.check_requested_at AS ""checkRequestedAt"", c.waiter_user_id AS ""checkWaiterUserId"",
       s.id AS ""sessionId"", s.opened_at AS ""sessionOpenedAt"",
       s.guest_count AS ""sessionGuestCount"", s.assigned_waiter_id AS ""sessionWaiterUserId"",
       COALESCE(wc.full_name, ws.full_name) AS ""waiterName"",
       tg.id AS ""groupId"",
       -- QR self-order (Faz 4): kasa onayı bekleyen, mutfağa gitmemiş QR satırları.
       (SELECT COUNT(*) FROM restaurant_check_lines ql
         WHERE ql.check_id = c.id AND ql.line_source = 'QR'
           AND ql.kitchen_status = 'Pending' AND NOT ql.is_voided) AS ""qrPendingCount"",
       (SELECT {dialect.AsLong(@"COALESCE(SUM(CASE WHEN kl.unit_snapshot = 'ADET' THEN (kl.quantity_snapshot + 999) / 1000 ELSE 1 END), 0)")}
          FROM kitchen_tickets k
          JOIN kitchen_ticket_lines kl ON kl.kitchen_ticket_id = k.id AND kl.action = 'ADD'
          JOIN restaurant_check_lines kcl ON kcl.id = kl.check_line_id AND NOT kcl.is_voided
         WHERE k.check_id = c.id AND k.status IN ('New','Preparing','Recalled')) AS ""kitchenOpenItems"",
       (SELECT {dialect.AsLong(@"COALESCE(SUM(CASE WHEN kl.unit_snapshot = 'ADET' THEN (kl.quantity_snapshot + 999) / 1000 ELSE 1 END), 0)")}
          FROM kitchen_tickets k
          JOIN kitchen_ticket_lines kl ON kl.kitchen_ticket_id = k.id AND kl.action = 'ADD'
          JOIN restaurant_check_lines kcl ON kcl.id = kl.check_line_id AND NOT kcl.is_voided
         WHERE k.check_id = c.id AND k.status = 'Ready') AS ""kitchenReadyItems"",
       -- Son sipariş: adisyonun iptal edilmemiş satırlarının en son mutfağa gönderilme anı (Faz 3).
       (SELECT MAX(lo.sent_to_kitchen_at) FROM restaurant_check_lines lo
         WHERE lo.check_id = c.id AND NOT lo.is_voided) AS ""lastOrderAt""
  FROM restaurant_tables t
  LEFT JOIN restaurant_checks c
         ON c.table_id = t.id AND c.lifecycle_status = 'Open'
  LEFT JOIN restaurant_table_sessions s
         ON s.table_id = t.id AND s.status = 'Open'
  LEFT JOIN users wc ON wc.id = c.waiter_user_id
  LEFT JOIN users ws ON ws.id = s.assigned_waiter_id
  LEFT JOIN restaurant_table_group_members m ON m.table_id = t.id
  LEFT JOIN restaurant_table_groups tg ON tg.id = m.group_id AND tg.status = 'Active'
 WHERE t.tenant_id=@TenantId AND t.branch_id=@BranchId AND t.is_active=1 AND t.deleted_at IS NULL
   AND (@AreaId IS NULL OR t.hall_id=@AreaId)
 ORDER BY t.sort_order, t.name";
        // Halls are queried for the whole branch, so the client can list every hall even when
        // areaId narrows the tables.
        var halls = await conn.QueryAsync(new CommandDefinition(
            @"SELECT id, name, code, sort_order AS ""sortOrder"", is_default AS ""isDefault""
  FROM restaurant_halls
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL
 ORDER BY sort_order, name",
            new { TenantId = scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct));
        // Each active table joins its open check, its open session, the waiter names (the check's
        // waiter name first, then the session's), and an active group. The kitchen counts sum ADD
        // lines from unvoided check lines: an ADET line counts (quantity_snapshot + 999) / 1000,
        // and any other unit counts 1. With integer columns, 1500 gives 2, 1000 gives 1, and a KG
        // line gives 1. A null AreaId skips the hall filter. The rows come back ordered by
        // sort_order, then name.
        var tables = (await conn.QueryAsync(new CommandDefinition(sql,
            new { TenantId = scope.TenantId, BranchId = scope.BranchId, AreaId = string.IsNullOrWhiteSpace(areaId) ? null : areaId }, cancellationToken: ct)))
            .Select(r =>
            {
                // Untyped Dapper rows implement IDictionary<string, object?>, so every field is
                // read by its SQL alias. Renaming an alias in the query without changing it here
                // gives a missing key.
                var d = (IDictionary<string, object?>)r;
                // A table without an open check has a null checkId because of the LEFT JOIN. Every
                // check-dependent field below keys off this value.
                var checkId = d["checkId"] as string;
                // A non-null sessionId with a null checkId is the OPEN state, which means a
                // session is seated but no check exists yet.
                var sessionId = d["sessionId"] as string;
                // Hesap istendi özelliği kapalıyken check_requested_at bu ekranda sunulmaz;
                // DB'deki alan dokunulmadan kalır.
                var checkRequestedAt = checkRequestEnabled ? d["checkRequestedAt"] as string : null;
                // Durum önceliği: hesap istendi > kısmi ödeme > mutfakta > servise hazır > dolu >
                // oturum açık > temizlik > boş. Mutfak durumları yalnız KDS görünürken.
                var settlementStatus = d["settlementStatus"] as string;
                var fulfillmentStatus = d["fulfillmentStatus"] as string;
                // ToLong turns a null into 0, so a missing cleaning value reads as not cleaning.
                var cleaning = ToLong(d["cleaning"]) == 1;
                // With no check, both kitchen subqueries still return the COALESCE value of 0, and
                // the output fields are also forced to 0 below.
                var kitchenOpenItems = ToLong(d["kitchenOpenItems"]);
                var kitchenReadyItems = ToLong(d["kitchenReadyItems"]);
                // The grand total and paid total are null without a check, and ToLong makes them
                // 0. The result is still masked by checkId when it is emitted.
                var hasActivePayment = ToLong(d["grossTotal"]) > 0 || ToLong(d["paidAmount"]) > 0;
                // The first match wins. A check that is both check-requested and partially paid
                // gives CHECK_REQUESTED. A check with 3 open kitchen items while
                // kitchenStateVisible is false falls through to OCCUPIED. With no check, a session
                // gives OPEN, and otherwise cleaning=1 gives CLEANING.
                var state = checkId is not null
                    ? (checkRequestedAt is not null ? "CHECK_REQUESTED"
                        : settlementStatus == nameof(RestaurantSettlementStatus.PartiallyPaid) ? "PARTIALLY_PAID"
                        : kitchenStateVisible && kitchenOpenItems > 0 ? "KITCHEN"
                        : kitchenStateVisible && kitchenReadyItems > 0 ? "READY_FOR_SERVICE"
                        : "OCCUPIED")
                    : sessionId is not null ? "OPEN"
                    : cleaning ? "CLEANING"
                    : "EMPTY";
                // Yaklaşan rezervasyon — adisyondan bağımsız; yalnız aday havuzunda varsa atanır.
                reservations.TryGetValue((string)d["tableId"]!, out var reservation);
                // startedAt, guestCount and waiterUserId take the session value first and fall
                // back to the check value. When amountsHidden is true, only the amount fields
                // become null, and every other field is still sent.
                return new
                {
                    tableId = d["tableId"], tableName = d["tableName"], hallId = d["hallId"], code = d["code"],
                    capacity = d["capacity"], tableType = d["tableType"], shape = d["shape"],
                    posX = d["posX"], posY = d["posY"], width = d["width"], height = d["height"],
                    rotation = d["rotation"], customColor = d["customColor"],
                    state, checkId, sessionId,
                    // Masa grubu (birleştirilmiş masalar).
                    groupId = d["groupId"],
                    startedAt = d["sessionOpenedAt"] ?? d["checkOpenedAt"],
                    guestCount = d["sessionGuestCount"] ?? d["checkGuestCount"],
                    waiterUserId = d["sessionWaiterUserId"] ?? d["checkWaiterUserId"],
                    waiterName = d["waiterName"],
                    // Garson modunda tutarlar gizliyse bu alanlar istemciye null olarak gider.
                    grossTotal = amountsHidden ? null : d["grossTotal"],
                    paidAmount = amountsHidden ? null : d["paidAmount"],
                    remainingAmount = amountsHidden ? null : d["remainingAmount"],
                    hasActivePayment = checkId is not null && hasActivePayment,
                    fulfillmentStatus,
                    checkRequested = checkRequestedAt is not null,
                    checkRequestedAt,
                    // QR self-order: QR'dan gelip kasa onayı bekleyen satır sayısı.
                    qrPendingCount = ToLong(d["qrPendingCount"]),
                    // Servis çağrısı + son sipariş — masa kartı rozetleri. lastOrderAt yalnız açık
                    // adisyon varsa anlamlı.
                    serviceCallAt = d["serviceCallAt"] as string,
                    serviceCallKind = d["serviceCallKind"] as string,
                    lastOrderAt = checkId is not null ? d["lastOrderAt"] : null,
                    // KDS bekleyen iş sayıları — yalnız KDS görünürken, aksi halde 0.
                    kitchenOpenItems = checkId is not null && kitchenStateVisible ? kitchenOpenItems : 0,
                    kitchenReadyItems = checkId is not null && kitchenStateVisible ? kitchenReadyItems : 0,
                    // Yaklaşan rezervasyon rozeti yalnız reservation_badge_enabled açıkken gelir.
                    reservation
                };
            }).ToList();
        // amountsHidden goes out with the data so that the client can tell amounts that are hidden
        // from amounts that are zero.
        return Results.Ok(new { halls, tables, amountsHidden });
    }

    // Masadaki servis çağrısını temizler; oturum ve adisyona dokunmaz.
    private static async Task<IResult> ClearServiceCallAsync(string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // This pattern repeats in every writing handler. Early returns roll back explicitly, and
        // the outer catch rolls back and rethrows anything else.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The service_call_at IS NOT NULL condition makes this update affect 0 rows when there
            // is no call to clear, or when the id is outside the scope.
            var affected = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_tables SET service_call_at=NULL, service_call_kind=NULL WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND service_call_at IS NOT NULL",
                new { Id = id, TenantId = scope.TenantId, BranchId = scope.BranchId }, tx, cancellationToken: ct));
            // The event is written only when a row actually changed, so repeated DELETE calls do
            // not log duplicate SERVICE_CALL_CLEARED events.
            if (affected > 0)
            {
                await RestaurantTableSessions.InsertEventAsync(conn, tx, scope, "SERVICE_CALL_CLEARED", id, null, null, scope.UserId, null, now, ct);
            }
            tx.Commit();
            // The response is 200 in every case. cleared is false both for an unknown table and
            // for a table with nothing to clear.
            return Results.Ok(new { cleared = affected > 0 });
        }
        catch { tx.Rollback(); throw; }
    }

    // Masa 360: masa sahibi garsonu değiştir — oturum atamasını
    // (restaurant_table_sessions.assigned_waiter_id) ve açık adisyonun waiter_user_id'sini
    // günceller; mutfak fişlerine dokunulmaz.
    private static async Task<IResult> ChangeWaiterAsync(string id, ChangeWaiterRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The session is found by its own id, and only while its status is Open, so a closed
            // session returns 404.
            var session = await conn.QuerySingleOrDefaultAsync<SessionRow>(new CommandDefinition(
                "SELECT id, check_id, table_id FROM restaurant_table_sessions WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND status='Open'",
                new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (session is null) { tx.Rollback(); return Results.NotFound(new { error = "Açık oturum bulunamadı." }); }
            // A null request id returns null without a lookup, which means the assignment is
            // removed.
            var waiterId = await ResolveWaiterAsync(conn, tx, scope, request.WaiterUserId, ct);
            // A null WaiterUserId is a deliberate unassign. An id given by the client that
            // ResolveWaiterAsync cannot match returns 400 instead of silently clearing the waiter.
            if (request.WaiterUserId is not null && waiterId is null)
            {
                tx.Rollback();
                return Results.BadRequest(new { error = "Seçilen garson bulunamadı veya pasif.", statusCode = "WAITER_NOT_FOUND" });
            }
            // row_version is bumped so that other writers of the session row can detect the
            // change.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_table_sessions SET assigned_waiter_id=@Waiter, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
                new { Waiter = waiterId, Now = now, Id = id }, tx, cancellationToken: ct));
            // The check is updated only when the session links to one. The lifecycle_status='Open'
            // filter leaves a check that is already closed unchanged.
            if (session.check_id is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_checks SET waiter_user_id=@Waiter, last_modified_by_user_id=@By WHERE id=@CheckId AND lifecycle_status='Open'",
                    new { Waiter = waiterId, By = scope.UserId, CheckId = session.check_id }, tx, cancellationToken: ct));
            }
            // The metadata records the new waiter id, which is null when the assignment is
            // removed, so the history shows both assignments and removals.
            await RestaurantTableSessions.InsertEventAsync(conn, tx, scope, "WAITER_CHANGED", session.table_id, id, session.check_id, scope.UserId,
                JsonSerializer.Serialize(new { waiterUserId = waiterId }), now, ct);
            tx.Commit();
            return Results.Ok(new { sessionId = id, waiterUserId = waiterId });
        }
        catch { tx.Rollback(); throw; }
    }

    // Masa 360: kişi sayısı düzeltme — açık adisyonun guest_count'unu da günceller.
    private static async Task<IResult> ChangeGuestCountAsync(string id, ChangeGuestCountRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // The guest count is validated before any connection is opened. 0 or a negative number
        // returns 400 without touching the database.
        if (request.GuestCount < 1) return Results.BadRequest(new { error = "Kişi sayısı en az 1 olmalıdır." });
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // This uses the same open-session lookup as ChangeWaiterAsync, so a closed or foreign
            // session returns 404.
            var session = await conn.QuerySingleOrDefaultAsync<SessionRow>(new CommandDefinition(
                "SELECT id, check_id, table_id FROM restaurant_table_sessions WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND status='Open'",
                new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (session is null) { tx.Rollback(); return Results.NotFound(new { error = "Açık oturum bulunamadı." }); }
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_table_sessions SET guest_count=@Guests, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
                new { Guests = request.GuestCount, Now = now, Id = id }, tx, cancellationToken: ct));
            // The session's guest count and the open check's guest count are kept equal in one
            // transaction. A session without a check updates only itself.
            if (session.check_id is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_checks SET guest_count=@Guests, last_modified_by_user_id=@By WHERE id=@CheckId AND lifecycle_status='Open'",
                    new { Guests = request.GuestCount, By = scope.UserId, CheckId = session.check_id }, tx, cancellationToken: ct));
            }
            // The event metadata holds the new count, which lets the history show the value after
            // each change.
            await RestaurantTableSessions.InsertEventAsync(conn, tx, scope, "GUEST_COUNT_CHANGED", session.table_id, id, session.check_id, scope.UserId,
                JsonSerializer.Serialize(new { guestCount = request.GuestCount }), now, ct);
            tx.Commit();
            return Results.Ok(new { sessionId = id, guestCount = request.GuestCount });
        }
        catch { tx.Rollback(); throw; }
    }

    // Masa 360: masa geçmişi — restaurant_table_events en yeniden eskiye
    // (limit 1..500 aralığına sıkıştırılır).
    private static async Task<IResult> GetTableHistoryAsync(string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct, int limit = 100)
    {
        // limit comes from the query string and defaults to 100. It is clamped before use: 0
        // becomes 1, and 1000 becomes 500.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The LEFT JOIN keeps events that have no user or whose user is unknown, and their
        // userName is null. Rows are ordered newest first before LIMIT applies, so the most recent
        // events are returned.
        var events = await conn.QueryAsync(new CommandDefinition(
            @"SELECT e.id, e.event_type AS ""eventType"", e.check_id AS ""checkId"", e.session_id AS ""sessionId"",
       e.user_id AS ""userId"", u.full_name AS ""userName"", e.metadata_json AS ""metadata"",
       e.created_at AS ""createdAt""
  FROM restaurant_table_events e
  LEFT JOIN users u ON u.id = e.user_id
 WHERE e.table_id=@Id AND e.tenant_id=@TenantId AND e.branch_id=@BranchId
 ORDER BY e.created_at DESC
 LIMIT @Limit",
            new { Id = id, TenantId = scope.TenantId, BranchId = scope.BranchId, Limit = Math.Clamp(limit, 1, 500) }, cancellationToken: ct));
        return Results.Ok(new { events });
    }

    // Masa 360: birden çok masayı tek grup olarak birleştir — oturum açılmaz,
    // yalnız grup/üye satırları yaratılır.
    private static async Task<IResult> CreateTableGroupAsync(CreateTableGroupRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // A null list or a list with fewer than two ids is rejected before any database work.
        if (request.TableIds is null || request.TableIds.Count < 2)
        {
            return Results.BadRequest(new { error = "Grup için en az iki masa seçilmelidir." });
        }
        // Duplicates are removed before checking again, so ["A","A"] becomes ["A"] and returns
        // 400. Distinct keeps the first-seen order, which the primary table choice relies on.
        var tableIds = request.TableIds.Distinct().ToList();
        if (tableIds.Count < 2)
        {
            return Results.BadRequest(new { error = "Grup için en az iki masa seçilmelidir." });
        }
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The count must equal the number of distinct ids. A single table that is unknown,
            // inactive, deleted or from another branch fails the whole request.
            var found = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_tables WHERE id IN @Ids AND tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL",
                new { Ids = tableIds, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (found != tableIds.Count)
            {
                tx.Rollback();
                return Results.BadRequest(new { error = "Bir veya birden çok masa bulunamadı." });
            }
            // The requested primary table is used only if it is one of the selected tables.
            // Otherwise the first distinct id is used, so ["B","A"] with no primary gives B.
            var primary = request.PrimaryTableId is not null && tableIds.Contains(request.PrimaryTableId)
                ? request.PrimaryTableId : tableIds[0];
            // The group id is a ULID generated from the same timestamp written to created_at.
            var groupId = Ulid.NewUlid(now).ToString();
            // The group row is inserted before its members so the member rows can reference its
            // id.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_table_groups (id, tenant_id, branch_id, name, primary_table_id, status, created_by_user_id, created_at)\r\nVALUES (@Id, @TenantId, @BranchId, @Name, @Primary, 'Active', @By, @Now)",
                new { Id = groupId, scope.TenantId, scope.BranchId, Name = RestaurantTableSessions.NormalizeOptional(request.Name), Primary = primary, By = scope.UserId, Now = now }, tx, cancellationToken: ct));
            // A unique violation while inserting members returns 409 and rolls back everything,
            // including the group row already inserted.
            try
            {
                // Each table gets its membership row and a TABLE_GROUPED event. The event metadata
                // carries the full list of ids, so each table's history shows its partners.
                foreach (var tid in tableIds)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO restaurant_table_group_members (group_id, table_id, created_at) VALUES (@Group, @Table, @Now)",
                        new { Group = groupId, Table = tid, Now = now }, tx, cancellationToken: ct));
                    await RestaurantTableSessions.InsertEventAsync(conn, tx, scope, "TABLE_GROUPED", tid, null, null, scope.UserId,
                        JsonSerializer.Serialize(new { groupId, tableIds }), now, ct);
                }
            }
            catch (Exception ex) when (IsUniqueViolation(ex))
            {
                tx.Rollback();
                return Results.Conflict(new { error = "Seçilen masalardan biri zaten bir grupta.", statusCode = "TABLE_ALREADY_GROUPED" });
            }
            // The commit happens only after every member and event insert has succeeded.
            tx.Commit();
            return Results.Ok(new { groupId, tableIds, primaryTableId = primary });
        }
        catch { tx.Rollback(); throw; }
    }

    // Masa 360: grup çöz — oturum kapatılmaz; üyelerin siparişleri/kayıtları
    // tutulur, yalnız grup bağı koparılır.
    private static async Task<IResult> DisbandTableGroupAsync(string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Only Active groups are found, so disbanding the same group twice returns 404 the
            // second time.
            var group = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                "SELECT id FROM restaurant_table_groups WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND status='Active'",
                new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (group is null) { tx.Rollback(); return Results.NotFound(new { error = "Aktif grup bulunamadı." }); }
            // Member ids are read before the delete so that a TABLE_UNGROUPED event can still be
            // written for each table.
            var members = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT table_id FROM restaurant_table_group_members WHERE group_id=@Id", new { Id = id }, tx, cancellationToken: ct))).ToList();
            // Deleting the memberships frees the tables to join another group. The group row
            // stays, marked Disbanded with a timestamp.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM restaurant_table_group_members WHERE group_id=@Id", new { Id = id }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_table_groups SET status='Disbanded', disbanded_at=@Now WHERE id=@Id", new { Now = now, Id = id }, tx, cancellationToken: ct));
            foreach (var memberTableId in members)
            {
                await RestaurantTableSessions.InsertEventAsync(conn, tx, scope, "TABLE_UNGROUPED", memberTableId, null, null, scope.UserId,
                    JsonSerializer.Serialize(new { groupId = id }), now, ct);
            }
            tx.Commit();
            // Sessions and checks of the member tables are not touched here.
            return Results.Ok(new { closed = true });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// OpenTableAsync validates the guest count, confirms the table exists and the waiter resolves,
    /// and then delegates session creation to RestaurantTableSessions.OpenSessionAsync.
    /// </summary>
    private static async Task<IResult> OpenTableAsync(string id, OpenTableRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (request.GuestCount < 1) return Results.BadRequest(new { error = "Kişi sayısı en az 1 olmalıdır." });
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The table name is used only as an existence check for an active, non-deleted table
            // in this tenant and branch.
            var tableName = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                "SELECT name FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL",
                new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (tableName is null) { tx.Rollback(); return Results.NotFound(new { error = "Masa bulunamadı." }); }
            var waiterId = await ResolveWaiterAsync(conn, tx, scope, request.WaiterUserId, ct);
            // This is the same rule as in ChangeWaiterAsync: a waiter id that does not resolve
            // returns 400 rather than opening the table without a waiter.
            if (request.WaiterUserId is not null && waiterId is null)
            {
                tx.Rollback();
                return Results.BadRequest(new { error = "Seçilen garson bulunamadı veya pasif.", statusCode = "WAITER_NOT_FOUND" });
            }
            string sessionId;
            // A unique-violation error from OpenSessionAsync is reported as TABLE_ALREADY_OPEN
            // with 409. Any other exception reaches the outer catch.
            try
            {
                sessionId = await RestaurantTableSessions.OpenSessionAsync(conn, tx, scope, id, null,
                    request.GuestCount, waiterId, RestaurantTableSessions.NormalizeOptional(request.Note), now, ct);
            }
            catch (Exception ex) when (IsUniqueViolation(ex))
            {
                tx.Rollback();
                return Results.Conflict(new { error = "Bu masada zaten açık bir oturum var.", statusCode = "TABLE_ALREADY_OPEN" });
            }
            tx.Commit();
            return Results.Ok(new { sessionId });
        }
        catch { tx.Rollback(); throw; }
    }

    // Masanın açık oturumunu kapatır; açık adisyonda ödenmemiş bakiye varsa 409 döner.
    private static async Task<IResult> CloseTableAsync(string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // CloseTableAsync finds the table's open session, blocks the close while the open check
        // has a balance, and otherwise closes the session through
        // RestaurantTableSessions.CloseSessionAsync.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The session is looked up by table id. A table without an open session returns 404.
            var session = await conn.QuerySingleOrDefaultAsync<SessionRow>(new CommandDefinition(
                "SELECT id, check_id, table_id FROM restaurant_table_sessions WHERE table_id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND status='Open'",
                new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (session is null) { tx.Rollback(); return Results.NotFound(new { error = "Bu masada açık oturum yok." }); }
            // Only an open check on the table is considered. When no check exists, the table can
            // be closed.
            var check = await conn.QuerySingleOrDefaultAsync<CheckBalanceRow>(new CommandDefinition(
                @"SELECT lifecycle_status, remaining_amount FROM restaurant_checks WHERE table_id=@Id AND lifecycle_status='Open'",
                new { Id = id }, tx, cancellationToken: ct));
            // Only a positive remaining_amount blocks the close. A balance of 0, or a check with
            // no balance, lets the session close.
            if (check is not null && check.remaining_amount > 0)
            {
                tx.Rollback();
                return Results.Conflict(new { error = "Masada ödenmemiş bakiye bulunmaktadır. Oturum kapatılamaz.", statusCode = "TABLE_HAS_BALANCE" });
            }
            // The session's check id is passed along with the table id, so the session and its
            // check are handled together inside this transaction.
            await RestaurantTableSessions.CloseSessionAsync(conn, tx, scope, session.id, id, session.check_id, scope.UserId, now, ct);
            tx.Commit();
            return Results.Ok(new { closed = true });
        }
        catch { tx.Rollback(); throw; }
    }

    // "Hesap istendi" işaretini koyar/kaldırır; koyma yalnız check_request_enabled açıkken.
    private static async Task<IResult> SetCheckRequestedAsync(string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
        => await ToggleCheckRequestedAsync(id, requested: true, user, factory, clock, ct);

    /// <summary>
    /// This is the DELETE counterpart of SetCheckRequestedAsync.
    /// </summary>
    private static async Task<IResult> ClearCheckRequestedAsync(string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
        => await ToggleCheckRequestedAsync(id, requested: false, user, factory, clock, ct);

    /// <summary>
    /// Both setting and clearing need an open check on the table. Each call updates the check,
    /// writes a table event and adds a change-log row, all in one transaction.
    /// </summary>
    private static async Task<IResult> ToggleCheckRequestedAsync(string tableId, bool requested, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Masanın açık adisyonu (tenant/şube ile sınırlı).
            var checkId = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                "SELECT id FROM restaurant_checks WHERE table_id=@TableId AND tenant_id=@TenantId AND branch_id=@BranchId AND lifecycle_status='Open'",
                new { TableId = tableId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
            if (checkId is null) { tx.Rollback(); return Results.NotFound(new { error = "Bu masada açık adisyon yok." }); }
            // YALNIZ AÇMA toggle'ı gate'lenir: kapatma her zaman serbesttir — restoran
            // özelliği sonradan kapatıldıysa, daha önce işaretlenmiş etiket yine de temizlenebilmeli.
            if (requested && !await IsCheckRequestEnabledAsync(conn, tx, scope.BranchId, ct))
            {
                tx.Rollback();
                return Results.Conflict(new { error = "Hesap istendi özelliği kapalı. Restoran Ayarları'ndan açılabilir.", statusCode = "CHECK_REQUEST_DISABLED" });
            }
            // Setting stores the current time and the user. Clearing sets both to null. Clearing a
            // flag that is already clear still succeeds and still logs an event.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_checks SET check_requested_at=@At, check_requested_by_user_id=@By WHERE id=@Id",
                new { At = requested ? (object?)now : null, By = requested ? scope.UserId : null, Id = checkId }, tx, cancellationToken: ct));
            // The event's name follows the requested direction, and no session id is attached.
            await RestaurantTableSessions.InsertEventAsync(conn, tx, scope, requested ? "CHECK_REQUESTED" : "CHECK_REQUEST_CLEARED", tableId, null, checkId, scope.UserId, null, now, ct);
            // The change-log row uses the check id as both check_id and entity_id, with
            // entity_type RestaurantCheck.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO restaurant_change_log (tenant_id, branch_id, check_id, entity_type, entity_id, event_type, changed_at)
VALUES (@TenantId, @BranchId, @CheckId, 'RestaurantCheck', @CheckId, @Event, @Now)",
                new { scope.TenantId, scope.BranchId, CheckId = checkId, Event = requested ? "CheckRequested" : "CheckRequestCleared", Now = now }, tx, cancellationToken: ct));
            tx.Commit();
            // The response echoes the requested value, not a value read back from the database.
            return Results.Ok(new { checkRequested = requested });
        }
        catch { tx.Rollback(); throw; }
    }

    // İstemciden gelen garson id'si aynı tenant'ta aktif bir kullanıcıya ait mi diye doğrulanır;
    // boş/null ise atama kaldırılır.
    private static async Task<string?> ResolveWaiterAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string? waiterUserId, CancellationToken ct)
    {
        // A null result from normalization returns null with no query, which means "no waiter".
        var normalized = RestaurantTableSessions.NormalizeOptional(waiterUserId);
        if (normalized is null) return null;
        // The user must be active, not deleted, and in the same tenant. The branch is not checked,
        // so a user from another branch of the same tenant is accepted.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM users WHERE id=@Id AND tenant_id=@TenantId AND is_active AND deleted_at IS NULL",
            new { Id = normalized, TenantId = scope.TenantId }, tx, cancellationToken: ct));
        // The normalized id is returned, not the raw input, so that is the value that gets stored.
        return count > 0 ? normalized : null;
    }

    /// <summary>
    /// Database drivers can return counts and flags as long, int or other numeric types. Null
    /// becomes 0, and other types go through Convert.ToInt64. For example, a decimal 2.5 becomes 2
    /// because Convert rounds to even.
    /// </summary>
    private static long ToLong(object? value) => value switch
    {
        null => 0,
        long l => l,
        int i => i,
        _ => Convert.ToInt64(value)
    };

    /// <summary>
    /// The check looks only at message text, case-insensitively. Any exception whose message
    /// contains "UNIQUE" or "duplicate" is treated as a conflict by its callers.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex)
        => ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The property names match the column names exactly, so Dapper maps the row without aliases.
    /// </summary>
    private sealed record SessionRow(string id, string check_id, string table_id);

    private sealed record CheckBalanceRow(string lifecycle_status, long remaining_amount);

    /// <summary>
    /// The transaction is optional, so the check can also run outside one. It returns true when any
    /// settings row for the branch has the flag set to 1.
    /// </summary>
    internal static async Task<bool> IsCheckRequestEnabledAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, string branchId, CancellationToken ct)
    {
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM branch_restaurant_settings WHERE branch_id=@BranchId AND check_request_enabled=1",
            new { BranchId = branchId }, tx, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// This runs on the connection without a transaction. A branch with no tickets returns false,
    /// so the kitchen states stay hidden.
    /// </summary>
    internal static async Task<bool> IsKdsInUseAsync(System.Data.IDbConnection conn, string tenantId, string branchId, CancellationToken ct)
    {
        // Son KdsActivityWindow fişten en az biri başlatılmış, hazırlanmış veya tamamlanmışsa
        // KDS kullanımda sayılır; hiç dokunulmamış fişler mutfak durumunu göstermez.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*) FROM (
    SELECT started_at, ready_at, completed_at FROM kitchen_tickets
     WHERE tenant_id=@TenantId AND branch_id=@BranchId
     ORDER BY created_at DESC LIMIT @Window) recent
 WHERE recent.started_at IS NOT NULL OR recent.ready_at IS NOT NULL OR recent.completed_at IS NOT NULL",
            new { TenantId = tenantId, BranchId = branchId, Window = KdsActivityWindow }, cancellationToken: ct));
        // One touched ticket among the latest KdsActivityWindow tickets is enough. If all 50 have
        // null started_at, ready_at and completed_at, the result is false.
        return count > 0;
    }

    /// <summary>
    /// This record is public because it is serialized as part of the floor-state response.
    /// ReservedAt is the round-trip "O" string, including the offset.
    /// </summary>
    public sealed record FloorReservation(string Id, string CustomerName, long PartySize, string ReservedAt);

    // Masa kartındaki yaklaşan rezervasyon göstergesi: dün..yarın aralığındaki adaylar
    // sorgulanır, .NET tarafında -30dk/+3sa penceresiyle süzülür; masa başına en erken
    // kayıt seçilir.
    private static readonly TimeSpan ReservationLookAhead = TimeSpan.FromHours(3);
    /// <summary>
    /// Together with the look-ahead, the window runs from 30 minutes before now to 3 hours after
    /// now, both ends inclusive. At 19:00, a reservation at 18:30 is kept and 18:29 is dropped;
    /// 22:00 is kept and 22:01 is dropped.
    /// </summary>
    private static readonly TimeSpan ReservationLateGrace = TimeSpan.FromMinutes(30);

    /// <summary>
    /// ReservedAt stays as text here, because the dialect returns it as a timestamp string.
    /// </summary>
    private sealed record ReservationCandidateRow(string Id, string TableId, string CustomerName, long PartySize, string ReservedAt);

    /// <summary>
    /// Each candidate is parsed, filtered against the time window, and reduced to one reservation
    /// per table.
    /// </summary>
    private static async Task<Dictionary<string, FloorReservation>> LoadUpcomingReservationsAsync(IDbConnection conn, SqlDialect dialect, string tenantId, string branchId, DateTimeOffset now, CancellationToken ct)
    {
        // The date uses the server's local time zone. Querying from yesterday to tomorrow keeps
        // reservations near midnight: at 00:20, one from 23:55 the day before is still inside the
        // grace period.
        var localDate = now.ToLocalTime().Date;
        // ReservedAt ham metin olarak çekilir ve .NET tarafında çözümlenir.
        var candidates = (await conn.QueryAsync<ReservationCandidateRow>(new CommandDefinition(
            $@"SELECT id AS Id, table_id AS TableId, customer_name AS CustomerName, party_size AS PartySize,
       {dialect.TimestampAsText("reserved_at")} AS ReservedAt
  FROM restaurant_reservations
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND table_id IS NOT NULL
   AND status='Confirmed' AND (approval IS NULL OR approval='Approved')
   AND {dialect.DateOf("reserved_at")} BETWEEN {dialect.DateFromText("@From")} AND {dialect.DateFromText("@To")}",
            new
            {
                TenantId = tenantId,
                BranchId = branchId,
                From = localDate.AddDays(-1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                To = localDate.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            }, cancellationToken: ct))).ToList();
        var dict = new Dictionary<string, FloorReservation>(StringComparer.Ordinal);
        // The parsed times are kept in a separate map so that comparisons use DateTimeOffset
        // values instead of the formatted strings.
        var bestByTable = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        foreach (var c in candidates)
        {
            // The text is parsed with AssumeLocal, so a timestamp without an offset is read as
            // server-local time. A row that cannot be parsed is skipped silently.
            if (!DateTimeOffset.TryParse(c.ReservedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var reservedAt)) continue;
            if (reservedAt < now - ReservationLateGrace) continue;
            if (reservedAt > now + ReservationLookAhead) continue;
            // The earliest reservation for each table wins. If 19:30 is already kept, 20:00 is
            // skipped and 19:15 replaces it. On a tie, the first row seen stays.
            if (bestByTable.TryGetValue(c.TableId, out var currentBest) && currentBest <= reservedAt) continue;
            bestByTable[c.TableId] = reservedAt;
            // The stored time is the reformatted parsed value, not the raw text from the database.
            dict[c.TableId] = new FloorReservation(c.Id, c.CustomerName, c.PartySize, reservedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        // Tables with no reservation inside the window have no key, and the floor-state card then
        // shows a null reservation.
        return dict;
    }
}
