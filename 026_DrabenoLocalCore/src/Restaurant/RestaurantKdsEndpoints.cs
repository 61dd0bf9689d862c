/*
 * Serves the kitchen display: it lists tickets for the caller's tenant and branch, moves a ticket
 * through a fixed status table, and toggles a ticket's priority. Listing runs one ticket query,
 * then one query for all lines of those tickets and one that resolves INFO lines to the status and
 * station of their ADD line's ticket, and merges the results into dictionaries. A status change
 * runs through RestaurantOrderEndpoints.RunCheckMutationAsync. SetStatusOnceAsync does the work in
 * a serializable transaction covering the ticket, its lines, the linked check and the change log.
 * A shared CommittedWork flag tells the outer method whether to notify the caller display.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CallerDisplay;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Restaurant;

public static class RestaurantKdsEndpoints
{
    /// <summary>
    /// All three routes require the same "restaurant.kitchen.operate" policy.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantKdsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/kds/tickets", ListTicketsAsync)
            .RequireAuthorization("restaurant.kitchen.operate");
        app.MapPost("/restaurant/kds/tickets/{id}/status", SetStatusAsync)
            .RequireAuthorization("restaurant.kitchen.operate");
        app.MapPost("/restaurant/kds/tickets/{id}/priority", SetPriorityAsync)
            .RequireAuthorization("restaurant.kitchen.operate");
        return app;
    }

    // The kitchen board: active tickets, or all of them with status=all.
    static async Task<IResult> ListTicketsAsync(ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, HttpContext http, CancellationToken ct)
    {
        var p = AuthenticatedScope.From(user);
        // Only a case-insensitive "all" widens the list; an absent or other value keeps the active
        // statuses.
        var includeDone = string.Equals((string?)http.Request.Query["status"], "all", StringComparison.OrdinalIgnoreCase);
        var station = http.Request.Query["station"].ToString();
        // An absent or whitespace-only station skips the station filter, so every station's
        // tickets come back.
        var useStation = !string.IsNullOrWhiteSpace(station);
        using var conn = factory.Create();
        conn.Open();
        // Cancelled is never listed, even with status=all.
        var statuses = includeDone
            ? new[] { "New", "Preparing", "Ready", "Completed", "Recalled" }
            : new[] { "New", "Preparing", "Ready" };
        // Dapper expands @Statuses into an IN list; the station clause is appended only when
        // filtering. Priority tickets sort first, then the oldest.
        var tickets = (await conn.QueryAsync(new CommandDefinition(
            $@"SELECT k.id, k.ticket_no AS ""ticketNo"", k.order_type AS ""orderType"", k.table_name AS ""tableName"",
       k.printer_id AS ""stationId"", k.status, {dialect.BoolAsInt("k.is_priority")} AS ""isPriority"",
       k.created_at AS ""createdAt"", k.started_at AS ""startedAt"", k.ready_at AS ""readyAt"",
       k.completed_at AS ""completedAt"", c.order_source AS ""orderSource"",
       k.source, k.service_mode AS ""serviceMode"", k.order_note AS ""orderNote"",
       k.round_note AS ""roundNote""
  FROM kitchen_tickets k
  LEFT JOIN restaurant_checks c ON c.id = k.check_id
 WHERE k.tenant_id=@TenantId AND k.branch_id=@BranchId AND k.status IN @Statuses
   {(useStation ? "AND k.printer_id=@Station" : "")}
 ORDER BY k.is_priority DESC, k.created_at ASC",
            new { p.TenantId, p.BranchId, Statuses = statuses, Station = station }, cancellationToken: ct))).ToList();

        // Dapper's untyped rows can be read as dictionaries; the id column is cast to string here
        // and used as the key for lines.
        var ticketIds = tickets.Select(t => (string)((IDictionary<string, object>)t)["id"]).ToArray();
        var linesByTicket = new Dictionary<string, List<object>>(StringComparer.Ordinal);
        // With no tickets, both line queries are skipped, so they never run with an empty IN list.
        if (ticketIds.Length > 0)
        {
            var lines = await conn.QueryAsync(new CommandDefinition(
                @"SELECT kl.kitchen_ticket_id AS ""ticketId"", kl.id, kl.product_name_snapshot AS ""productName"",
       kl.quantity_snapshot AS ""quantity"", kl.unit_snapshot AS ""unit"", kl.note_snapshot AS ""note"",
       kl.modifier_snapshot AS ""modifier"", kl.status, kl.action, cl.line_source AS ""lineSource""
  FROM kitchen_ticket_lines kl
  LEFT JOIN restaurant_check_lines cl ON cl.id = kl.check_line_id
 WHERE kl.kitchen_ticket_id IN @Ids
 ORDER BY kl.created_at",
                new { Ids = ticketIds }, cancellationToken: ct));

            // INFO rows resolve the status and station of their primary (ADD) line's ticket.
            var info = await SafeListQuery.QueryListSafeAsync<InfoPrimaryRow>(conn, new CommandDefinition(
                @"SELECT kl.id AS LineId, pk.status AS PrimaryStatus, pp.name AS PrimaryStation
  FROM kitchen_ticket_lines kl
  JOIN kitchen_ticket_lines pl ON pl.check_line_id=kl.check_line_id AND pl.action='ADD'
  JOIN kitchen_tickets pk ON pk.id=pl.kitchen_ticket_id
  LEFT JOIN printer_profiles pp ON pp.id=pk.printer_id
 WHERE kl.kitchen_ticket_id IN @Ids AND kl.action='INFO' AND kl.check_line_id IS NOT NULL
UNION ALL
SELECT kl.id AS LineId, pk.status AS PrimaryStatus, pp.name AS PrimaryStation
  FROM kitchen_ticket_lines kl
  JOIN kitchen_ticket_lines pl ON pl.sale_line_id=kl.sale_line_id AND pl.action='ADD'
  JOIN kitchen_tickets pk ON pk.id=pl.kitchen_ticket_id
  LEFT JOIN printer_profiles pp ON pp.id=pk.printer_id
 WHERE kl.kitchen_ticket_id IN @Ids AND kl.action='INFO' AND kl.sale_line_id IS NOT NULL",
                new { Ids = ticketIds }, cancellationToken: ct));
            // An INFO line can match more than one ADD line, from both UNION branches or from
            // several ADD rows, and the query has no ORDER BY. So First() keeps whichever row came
            // back first.
            var infoByLine = info.GroupBy(r => r.LineId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            foreach (var l in lines)
            {
                var d = (IDictionary<string, object?>)l;
                // Lines without an INFO match get no primaryStatus or primaryStation keys at all,
                // rather than null values.
                if (infoByLine.TryGetValue((string)d["id"]!, out var pr))
                {
                    d["primaryStatus"] = pr.PrimaryStatus;
                    d["primaryStation"] = pr.PrimaryStation;
                }
                var key = (string)d["ticketId"]!;
                // Lines are appended in the query's created_at order, so each ticket's list stays
                // chronological.
                if (!linesByTicket.TryGetValue(key, out var list)) linesByTicket[key] = list = new List<object>();
                list.Add(l);
            }
        }
        // Each ticket is copied into a plain dictionary with all its columns plus a "lines" entry.
        var result = new List<Dictionary<string, object?>>();
        foreach (var t in tickets)
        {
            var d = (IDictionary<string, object?>)t;
            var map = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var kv in d) map[kv.Key] = kv.Value;
            var id = (string)d["id"]!;
            // A ticket with no lines gets an empty list, not null.
            map["lines"] = linesByTicket.TryGetValue(id, out var ln) ? ln : new List<object>();
            result.Add(map);
        }

        return Results.Ok(new { tickets = result });
    }

    /// <summary>
    /// Keys are the current status and values are the allowed targets. Cancelled is a target but
    /// not a key, so a cancelled ticket can never move again. A Completed ticket can only be
    /// Recalled. For example, Ready→Preparing is allowed, but Completed→Ready is not.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string[]> Transitions = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["New"] = new[] { "Preparing", "Ready", "Cancelled" },
        ["Preparing"] = new[] { "Ready", "Cancelled" },
        ["Ready"] = new[] { "Completed", "Recalled", "Preparing" },
        ["Recalled"] = new[] { "Preparing", "Ready", "Cancelled" },
        ["Completed"] = new[] { "Recalled" }
    };

    /// <summary>
    /// Positional names match the selected snake_case columns so Dapper can bind them.
    /// </summary>
    sealed record KdsTicketRow(string id, string? check_id, string status);

    static async Task<IResult> SetStatusAsync(string id, KdsSetStatusRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CallerDisplayService callerDisplay, HttpContext http, CancellationToken ct)
    {
        // This only checks that the status is known. Whether the move is allowed from the current
        // status is checked inside the transaction.
        if (string.IsNullOrWhiteSpace(request.Status)
            || !(Transitions.ContainsKey(request.Status) || request.Status == "Cancelled"))
        {
            return Results.BadRequest(new { error = "Geçersiz durum.", code = "KDS_INVALID_STATUS" });
        }
        // The flag is set inside SetStatusOnceAsync only after a commit, so the notification below
        // reflects work that was actually saved.
        var committed = new RestaurantOrderEndpoints.CommittedWork();
        var result = await RestaurantOrderEndpoints.RunCheckMutationAsync(
            http,
            Array.Empty<string>(),
            () => SetStatusOnceAsync(id, request, user, factory, dialect, clock, committed, ct),
            ct);
        // `is "Ready" or "Cancelled"` tests only the status, so notification needs both a
        // committed change and one of these two targets. A same-status request never sets Mutated,
        // so it does not notify.
        if (committed.Mutated && request.Status is "Ready" or "Cancelled")
            await callerDisplay.OnTicketStatusChangedAsync(AuthenticatedScope.From(user), id, ct);
        return result;
    }

    static async Task<IResult> SetStatusOnceAsync(string id, KdsSetStatusRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, RestaurantOrderEndpoints.CommittedWork committed, CancellationToken ct)
    {
        var p = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the status read and the later updates consistent against a
        // concurrent change to the same ticket.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var current = await conn.QuerySingleOrDefaultAsync<KdsTicketRow>(new CommandDefinition(
                "SELECT id, check_id, status FROM kitchen_tickets WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
                new { Id = id, p.TenantId, p.BranchId }, tx, cancellationToken: ct));
            // The lookup is limited to the caller's tenant and branch, so a ticket from another
            // branch returns 404. The transaction is rolled back before the early return.
            if (current is null) return Rollback(tx, Results.NotFound(new { error = "Mutfak fişi bulunamadı." }));
            // Asking for the current status changes nothing: no timestamps, no lines, no log
            // entry. The current ticket is returned and the read-only transaction is committed.
            if (current.status == request.Status)
            {
                var unchanged = await LoadTicketAsync(conn, tx, id, ct);
                tx.Commit();
                return Results.Ok(unchanged);
            }
            // A current status missing from the table, such as Cancelled, rejects every target.
            if (!Transitions.TryGetValue(current.status, out var allowed) || !allowed.Contains(request.Status, StringComparer.Ordinal))
                return Rollback(tx, Results.BadRequest(new { error = $"'{current.status}' durumundan '{request.Status}' durumuna geçilemez.", code = "KDS_INVALID_TRANSITION" }));

            // started_at is set only the first time. ready_at and completed_at are overwritten on
            // each entry, so Ready→Preparing→Ready moves ready_at to the later time.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE kitchen_tickets
   SET status=@Status,
       started_at = CASE WHEN @Status='Preparing' AND started_at IS NULL THEN @Now ELSE started_at END,
       ready_at   = CASE WHEN @Status='Ready' THEN @Now ELSE ready_at END,
       completed_at = CASE WHEN @Status='Completed' THEN @Now ELSE completed_at END
 WHERE id=@Id", new { Id = id, request.Status, Now = now }, tx, cancellationToken: ct));
            // Only ADD lines are updated, so INFO lines keep their own status. A line's ready_at
            // is set once and is not reset.
            var lineStatus = request.Status switch
            {
                "Preparing" or "Recalled" => "Preparing",
                "Ready" or "Completed" => "Ready",
                "Cancelled" => "Voided",
                _ => "Pending"
            };
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE kitchen_ticket_lines SET status=@LineStatus, ready_at = CASE WHEN @LineStatus='Ready' AND ready_at IS NULL THEN @Now ELSE ready_at END WHERE kitchen_ticket_id=@Id AND action='ADD'",
                new { Id = id, LineStatus = lineStatus, Now = now }, tx, cancellationToken: ct));

            // Check-line sync, fulfillment recalculation and the change-log entry all apply only
            // to tickets linked to a check.
            if (current.check_id is not null)
            {
                // Cancelled maps to null, so cancelling leaves the check lines' kitchen_status
                // unchanged. Each updated non-voided line gets its row_version bumped.
                var checkLineStatus = request.Status switch
                {
                    "Ready" => "Ready",
                    "Completed" => "Served",
                    "Preparing" or "Recalled" => "Sent",
                    _ => (string?)null
                };
                if (checkLineStatus is not null)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"UPDATE restaurant_check_lines SET kitchen_status=@CheckLineStatus, row_version=row_version+1
 WHERE id IN (SELECT check_line_id FROM kitchen_ticket_lines WHERE kitchen_ticket_id=@Id AND action='ADD')
   AND NOT is_voided",
                        new { Id = id, CheckLineStatus = checkLineStatus }, tx, cancellationToken: ct));
                }
                // A branch with no settings row counts as having the display enabled (null becomes
                // 1).
                var kdsEnabledValue = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT " + dialect.BoolAsInt("kitchen_display_enabled") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                    new { p.BranchId }, tx, cancellationToken: ct));
                // Only Table checks already in Preparing or Ready are recalculated. For example,
                // one line Ready and one Sent gives Preparing; Ready plus Served with none Queued
                // or Sent gives Ready.
                if ((kdsEnabledValue ?? 1) != 0)
                {
                    // Aggregate the whole check: Ready once some line is Ready or Served
                    // and no line is still Queued or Sent; otherwise Preparing.
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"UPDATE restaurant_checks
   SET fulfillment_status = CASE
         WHEN EXISTS (SELECT 1 FROM restaurant_check_lines
                       WHERE check_id=@CheckId AND NOT is_voided
                         AND kitchen_status IN ('Ready','Served'))
          AND NOT EXISTS (SELECT 1 FROM restaurant_check_lines
                           WHERE check_id=@CheckId AND NOT is_voided
                             AND kitchen_status IN ('Queued','Sent'))
         THEN 'Ready' ELSE 'Preparing' END,
       row_version = row_version + 1
 WHERE id=@CheckId AND check_type='Table' AND fulfillment_status IN ('Preparing','Ready')",
                        new { CheckId = current.check_id }, tx, cancellationToken: ct));
                }
                // The event name joins a prefix and the target, for example "KdsStatusReady".
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO restaurant_change_log (tenant_id, branch_id, check_id, entity_type, entity_id, event_type, changed_at) VALUES (@TenantId, @BranchId, @CheckId, 'KitchenTicket', @Id, @Event, @Now)",
                    new { p.TenantId, p.BranchId, CheckId = current.check_id, Id = id, Event = "KdsStatus" + request.Status, Now = now }, tx, cancellationToken: ct));
            }
            // The ticket is reloaded inside the transaction, before commit, so the response shows
            // this write.
            var updated = await LoadTicketAsync(conn, tx, id, ct);
            tx.Commit();
            committed.Mutated = true;
            return Results.Ok(updated);
        }
        catch
        {
            // Any exception rolls back and is rethrown to the caller of SetStatusOnceAsync.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Priority is set without a transaction, a transition check or a caller-display notification.
    /// A count of zero rows is treated as "not in this tenant and branch".
    /// </summary>
    static async Task<IResult> SetPriorityAsync(string id, KdsSetPriorityRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var p = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE kitchen_tickets SET is_priority=@IsPriority WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = id, request.IsPriority, p.TenantId, p.BranchId }, cancellationToken: ct));
        if (rows == 0) return Results.NotFound(new { error = "Mutfak fişi bulunamadı." });
        var ticket = await LoadTicketAsync(conn, null, id, ct);
        return Results.Ok(ticket);
    }

    /// <summary>
    /// This is not scoped by tenant or branch; callers verify the ticket first. Unlike the list,
    /// is_priority is returned raw, without dialect.BoolAsInt, and the note and order-source fields
    /// are omitted. Returns null when the id no longer exists.
    /// </summary>
    static async Task<object?> LoadTicketAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, string id, CancellationToken ct)
    {
        var ticket = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
            @"SELECT id, ticket_no AS ""ticketNo"", order_type AS ""orderType"", table_name AS ""tableName"",
       printer_id AS ""stationId"", status, is_priority AS ""isPriority"", created_at AS ""createdAt"",
       started_at AS ""startedAt"", ready_at AS ""readyAt"", completed_at AS ""completedAt"",
       source, service_mode AS ""serviceMode""
  FROM kitchen_tickets WHERE id=@Id",
            new { Id = id }, tx, cancellationToken: ct));
        if (ticket is null) return null;
        var lines = (await conn.QueryAsync(new CommandDefinition(
            @"SELECT id, product_name_snapshot AS ""productName"", quantity_snapshot AS ""quantity"",
       unit_snapshot AS ""unit"", note_snapshot AS ""note"", modifier_snapshot AS ""modifier"", status, action
  FROM kitchen_ticket_lines WHERE kitchen_ticket_id=@Id ORDER BY created_at",
            new { Id = id }, tx, cancellationToken: ct))).ToList();
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var kv in (IDictionary<string, object?>)ticket) map[kv.Key] = kv.Value;
        map["lines"] = lines;
        return map;
    }

    /// <summary>
    /// Lets early returns roll back the open transaction and produce their result in one
    /// expression.
    /// </summary>
    static IResult Rollback(System.Data.IDbTransaction tx, IResult result)
    {
        TransactionRetry.SafeRollback(tx);
        return result;
    }

    /// <summary>
    /// Holds one row of the INFO query, bound by column alias. A null PrimaryStation comes from the
    /// LEFT JOIN when the ticket has no matching printer profile.
    /// </summary>
    sealed record InfoPrimaryRow(string LineId, string? PrimaryStatus, string? PrimaryStation);
}
