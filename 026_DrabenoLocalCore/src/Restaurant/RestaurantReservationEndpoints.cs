/*
 * Maps HTTP endpoints for restaurant reservations and a walk-in waitlist, and every route requires
 * the same authorization policy. Each handler takes tenant, branch and user from the caller's
 * claims through AuthenticatedScope, opens its own connection from the factory, and runs Dapper
 * SQL that is always limited to that tenant and branch. Reservations are inserted as Confirmed and
 * then changed either by a plain status update or by an approve/reject decision that only applies
 * to rows still awaiting approval. Waitlist entries start as Waiting and get a seated_at timestamp
 * when moved to Seated. Only reservation creation uses an explicit transaction; the other writes
 * are single statements whose affected-row count picks the response code.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Restoran rezervasyon ve bekleme listesi API'si — ham SQL fabrikası,
/// endpoint başına <c>restaurant.check.manage</c>, istemci yollamaz, sunucu türetir.
///
/// Rezervasyon iki yönlü: yeni rezervasyon masayı <em>işgal etmez</em> (yalnız bilgi);
/// masayı fiilen doldurmak adisyon+masa ataması olarak kalır.
/// </summary>
public static class RestaurantReservationEndpoints
{
    /// <summary>
    /// Allowed values for the reservation status endpoint. The comparison is ordinal, so case must
    /// match exactly: "confirmed" is rejected with INVALID_STATUS.
    /// </summary>
    static readonly HashSet<string> ReservationStatuses = new(["Confirmed", "Seated", "Cancelled", "NoShow"], StringComparer.Ordinal);
    /// <summary>
    /// Allowed values for the waitlist status endpoint. ListWaitlistAsync repeats the same five
    /// values in its own array rather than reading this set.
    /// </summary>
    static readonly HashSet<string> WaitlistStatuses = new(["Waiting", "Notified", "Seated", "Cancelled", "NoShow"], StringComparer.Ordinal);

    /// <summary>
    /// Registers seven routes and returns the builder for chaining; the {id} route segment binds to
    /// the string id parameter of the matching handlers.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantReservationEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/reservations", ListReservationsAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/reservations", CreateReservationAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/reservations/{id}/status", SetReservationStatusAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Online rezervasyon onay akışı: Bekleyen bir rezervasyonu onayla/reddet.
        app.MapPost("/restaurant/reservations/{id}/decision", DecideReservationAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapGet("/restaurant/waitlist", ListWaitlistAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/waitlist", CreateWaitlistAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/waitlist/{id}/status", SetWaitlistStatusAsync)
            .RequireAuthorization("restaurant.check.manage");
        return app;
    }

    /// <summary>
    /// Reads three optional query values: date, status and pending. With none of them set, it
    /// returns every reservation of the branch ordered by reserved_at.
    /// </summary>
    static async Task<IResult> ListReservationsAsync(ClaimsPrincipal user, IDbConnectionFactory factory, Data.SqlDialect dialect, HttpContext http, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var date = http.Request.Query["date"].ToString();
        var status = http.Request.Query["status"].ToString();
        var pending = http.Request.Query["pending"].ToString();
        // Only the exact strings "1" and "true" count, so "True" or "yes" leave the normal listing
        // in place.
        var pendingOnly = pending == "1" || pending == "true";
        // The date filter is dropped in pending mode, so approvals from any day appear. For
        // example, ?pending=1&date=X ignores X, but a status value is still applied.
        var filterByDate = !pendingOnly && !string.IsNullOrWhiteSpace(date);
        var filterByStatus = !string.IsNullOrWhiteSpace(status);

        using var conn = factory.Create();
        conn.Open();
        // string.Format fills {0} with the dialect's text form of reserved_at and {1}-{3} with
        // either an empty string or an AND clause. Any literal brace added to this SQL would have
        // to be doubled.
        const string sql =
            "SELECT r.id, r.table_id AS \"tableId\", t.name AS \"tableName\", r.customer_name AS \"customerName\",\r\n" +
            "       r.customer_phone AS \"customerPhone\", r.party_size AS \"partySize\", {0} AS \"reservedAt\",\r\n" +
            "       r.duration_minutes AS \"durationMinutes\", r.status, r.note,\r\n" +
            "       r.source, r.external_code AS \"externalCode\", r.approval\r\n" +
            "  FROM restaurant_reservations r\r\n" +
            "  LEFT JOIN restaurant_tables t ON t.id = r.table_id\r\n" +
            " WHERE r.tenant_id=@TenantId AND r.branch_id=@BranchId\r\n" +
            "   {1}\r\n" +
            "   {2}\r\n" +
            "   {3}\r\n" +
            " ORDER BY r.reserved_at";
        // The date and status values themselves go in as Dapper parameters; only the dialect-built
        // fragments and fixed clauses are spliced into the text.
        var rows = await conn.QueryAsync(new CommandDefinition(
            string.Format(sql,
                dialect.WallClockAsText("r.reserved_at"),
                filterByDate ? "AND " + dialect.DateOf("r.reserved_at") + "=" + dialect.DateFromText("@Date") : "",
                filterByStatus ? "AND r.status=@Status" : "",
                pendingOnly ? "AND r.approval='Pending' AND r.status='Confirmed'" : ""),
            new { scope.TenantId, scope.BranchId, Date = date, Status = status }, cancellationToken: ct));
        // Rows are dynamic, so the SQL column aliases become the property names inside items.
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// ReservedAt is only checked for being non-blank and is stored as the given string.
    /// DurationMinutes defaults to 90, and source, external_code and approval are not written by
    /// this insert.
    /// </summary>
    static async Task<IResult> CreateReservationAsync(CreateReservationRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) return Results.BadRequest(new { error = "Müşteri adı zorunludur." });
        if (request.PartySize < 1) return Results.BadRequest(new { error = "Kişi sayısı en az 1 olmalıdır." });
        if (string.IsNullOrWhiteSpace(request.ReservedAt)) return Results.BadRequest(new { error = "Rezervasyon zamanı zorunludur." });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // The table check and the insert share one Serializable transaction. Any exception rolls
        // it back and is rethrown.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A blank or whitespace TableId becomes null, which skips the table check and stores
            // the reservation with no table.
            var tableId = NullIfBlank(request.TableId);
            if (tableId is not null)
            {
                // The table must belong to the same tenant and branch and must not be soft-deleted
                // (deleted_at set).
                var tableExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
                    new { Id = tableId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                // Rolls back explicitly before returning 400 TABLE_NOT_FOUND; nothing has been
                // inserted at this point.
                if (tableExists == 0) return Rollback(tx, Results.BadRequest(new { error = "Masa bulunamadı.", code = "TABLE_NOT_FOUND" }));
            }

            // The id is built from the same UTC instant that is written to created_at and
            // updated_at.
            var id = Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_reservations\r\n" +
                " (id, tenant_id, branch_id, table_id, customer_name, customer_phone, party_size, reserved_at,\r\n" +
                "  duration_minutes, status, note, created_by_user_id, created_at, updated_at)\r\n" +
                "VALUES\r\n" +
                " (@Id, @TenantId, @BranchId, @TableId, @CustomerName, @CustomerPhone, @PartySize, @ReservedAt,\r\n" +
                "  @DurationMinutes, 'Confirmed', @Note, @UserId, @Now, @Now)",
                new
                {
                    Id = id, scope.TenantId, scope.BranchId, TableId = tableId,
                    CustomerName = request.CustomerName.Trim(), CustomerPhone = NullIfBlank(request.CustomerPhone),
                    request.PartySize, request.ReservedAt, DurationMinutes = request.DurationMinutes ?? 90,
                    Note = NullIfBlank(request.Note), UserId = scope.UserId, Now = now
                }, tx, cancellationToken: ct));
            // Commits only after the insert succeeds. The response carries just the new id.
            tx.Commit();
            return Results.Ok(new { id });
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Writes any of the four statuses with no check on the current one, so Cancelled to Seated is
    /// accepted. The approval column is left untouched. An id from another tenant or branch matches
    /// no row and yields 404.
    /// </summary>
    static async Task<IResult> SetReservationStatusAsync(string id, SetStatusRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (!ReservationStatuses.Contains(request.Status))
            return Results.BadRequest(new { error = "Geçersiz durum.", code = "INVALID_STATUS" });
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_reservations SET status=@Status, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = id, request.Status, Now = now, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return affected == 0 ? Results.NotFound(new { error = "Rezervasyon bulunamadı." }) : Results.Ok(new { id, status = request.Status });
    }

    /// <summary>Çevrim içi rezervasyonu onayla/reddet. Yalnız <c>Pending</c> bir kayıt onaylanır/reddedilir.</summary>
    static async Task<IResult> DecideReservationAsync(string id, ReservationDecisionRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // Approve maps to (Confirmed, Approved) and Reject maps to (Cancelled, Rejected). Any
        // other value, including "approve" in lower case, gives nulls and a 400 response.
        var (status, approval) = request.Decision switch { "Approve" => ("Confirmed", "Approved"), "Reject" => ("Cancelled", "Rejected"), _ => ((string?)null, (string?)null) };
        if (status is null) return Results.BadRequest(new { error = "Geçersiz karar.", code = "INVALID_DECISION" });
        // Unlike the other handlers, this one reads the clock inside the parameter object instead
        // of before opening the connection.
        var scope = AuthenticatedScope.From(user);

        using var conn = factory.Create();
        conn.Open();
        // Yalnız açık onayı bekleyen ve henüz iptal edilmemiş kaydı karara bağla.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_reservations SET status=@Status, approval=@Approval, updated_at=@Now\r\n" +
            " WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND approval='Pending' AND status='Confirmed'",
            new { Id = id, Status = status, Approval = approval, Now = clock.GetUtcNow(), scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // Zero rows means the row is either missing from this branch or not in Pending+Confirmed,
        // and a second query tells these apart. For example, an already approved reservation still
        // exists, so the result is 409 NOT_PENDING. The two statements do not share a transaction.
        if (affected == 0)
        {
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_reservations WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
                new { Id = id, scope.TenantId, scope.BranchId }, cancellationToken: ct));
            return exists == 0 ? Results.NotFound(new { error = "Rezervasyon bulunamadı." })
                               : Results.Conflict(new { error = "Bu rezervasyon onay beklemiyor.", code = "NOT_PENDING" });
        }
        // Echoes the status and approval that were just written.
        return Results.Ok(new { id, status, approval });
    }

    /// <summary>
    /// The status query value "all", in any case, includes closed entries. Any other value, or
    /// none, lists only Waiting and Notified.
    /// </summary>
    static async Task<IResult> ListWaitlistAsync(ClaimsPrincipal user, IDbConnectionFactory factory, HttpContext http, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var includeClosed = string.Equals((string?)http.Request.Query["status"], "all", StringComparison.OrdinalIgnoreCase);

        using var conn = factory.Create();
        conn.Open();
        var statuses = includeClosed
            ? new[] { "Waiting", "Notified", "Seated", "Cancelled", "NoShow" }
            : new[] { "Waiting", "Notified" };
        // Dapper expands IN @Statuses into one parameter per array element. Ordering by created_at
        // puts the earliest arrivals first.
        var rows = await conn.QueryAsync(new CommandDefinition(
            "SELECT id, customer_name AS \"customerName\", customer_phone AS \"customerPhone\", party_size AS \"partySize\",\r\n" +
            "       status, quoted_wait_minutes AS \"quotedWaitMinutes\", note, created_at AS \"createdAt\"\r\n" +
            "  FROM restaurant_waitlist\r\n" +
            " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND status IN @Statuses\r\n" +
            " ORDER BY created_at",
            new { scope.TenantId, scope.BranchId, Statuses = statuses }, cancellationToken: ct));
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// QuotedWaitMinutes is stored as given, null included. No transaction is used because the
    /// insert is the only statement.
    /// </summary>
    static async Task<IResult> CreateWaitlistAsync(CreateWaitlistRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) return Results.BadRequest(new { error = "Müşteri adı zorunludur." });
        if (request.PartySize < 1) return Results.BadRequest(new { error = "Kişi sayısı en az 1 olmalıdır." });
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // The id and the created_at/updated_at values come from the same clock reading.
        var id = Ulid.NewUlid(now);
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO restaurant_waitlist\r\n" +
            " (id, tenant_id, branch_id, customer_name, customer_phone, party_size, status, quoted_wait_minutes,\r\n" +
            "  note, created_by_user_id, created_at, updated_at)\r\n" +
            "VALUES\r\n" +
            " (@Id, @TenantId, @BranchId, @CustomerName, @CustomerPhone, @PartySize, 'Waiting', @Quoted,\r\n" +
            "  @Note, @UserId, @Now, @Now)",
            new
            {
                Id = id, scope.TenantId, scope.BranchId, CustomerName = request.CustomerName.Trim(),
                CustomerPhone = NullIfBlank(request.CustomerPhone), request.PartySize,
                Quoted = request.QuotedWaitMinutes, Note = NullIfBlank(request.Note), UserId = scope.UserId, Now = now
            }, cancellationToken: ct));
        return Results.Ok(new { id });
    }

    static async Task<IResult> SetWaitlistStatusAsync(string id, SetStatusRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (!WaitlistStatuses.Contains(request.Status))
            return Results.BadRequest(new { error = "Geçersiz durum.", code = "INVALID_STATUS" });
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // seated_at is set to the current time only when the new status is Seated; every other
        // status keeps the previous value. Moving Seated to Cancelled therefore keeps the seating
        // time, and setting Seated again overwrites it.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_waitlist SET status=@Status, updated_at=@Now, seated_at = CASE WHEN @Status='Seated' THEN @Now ELSE seated_at END WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = id, request.Status, Now = now, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // Zero affected rows covers both an unknown id and an id belonging to another tenant or
        // branch.
        return affected == 0 ? Results.NotFound(new { error = "Kayıt bulunamadı." }) : Results.Ok(new { id, status = request.Status });
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input, and otherwise the trimmed text. For
    /// example, "  555 " becomes "555".
    /// </summary>
    static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Rolls back and then hands back the given result, so an early exit inside the try block fits
    /// in one return expression.
    /// </summary>
    static IResult Rollback(IDbTransaction tx, IResult result) { tx.Rollback(); return result; }
}
