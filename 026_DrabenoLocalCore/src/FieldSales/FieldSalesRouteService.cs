/*
 * Runs a salesperson's daily route and visit records against the database with Dapper. A route is
 * one field_sales_routes row plus ordered field_sales_route_customers rows, each starting as
 * PLANNED. Recording a visit can change a customer's status on the same day's route, and a route
 * can be deleted only while every customer is still PLANNED. Each day argument is reduced to a
 * yyyy-MM-dd key by NormalizeDay or LocalToday, then widened to an inclusive
 * midnight-to-last-millisecond text range. That range is turned into a timestamp by the
 * SqlDialect, and multi-statement writes share one transaction.
 */
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>Saha satışını sürdüren iki servis: plasiyerin bugünkü rotası + ziyaret kaydı (3.6).</summary>
public sealed class FieldSalesRouteService
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Used both to pick "today" in the clock's local zone and as the UTC timestamp for created
    /// rows, so a fake TimeProvider controls both in tests.
    /// </summary>
    private readonly TimeProvider _clock;

    public FieldSalesRouteService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
    }

    /// <summary>
    /// Converts the UTC now into the clock's local time zone before taking the date, so the day key
    /// follows local midnight rather than UTC midnight.
    /// </summary>
    private string LocalToday() => TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), _clock.LocalTimeZone).Date.ToString("yyyy-MM-dd");

    /// <summary>Gelen tarih (yyyy-MM-dd veya ISO) doğrulanıp gün anahtarına çevrilir.</summary>
    private static string NormalizeDay(string? day)
    {
        // Only the first ten trimmed characters are parsed, so a full ISO timestamp is reduced to
        // its yyyy-MM-dd part. A shorter input is parsed whole and then fails the exact format.
        // Null, blank or unparseable input becomes a 400 validation error.
        if (string.IsNullOrWhiteSpace(day) || !DateOnly.TryParseExact(
                day.Trim()[..Math.Min(10, day.Trim().Length)],
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            throw new FieldSalesValidationException("Rota tarihi yyyy-MM-dd biçiminde olmalı.", "FIELD_SALES_INVALID_ROUTE_DATE", 400);
        }

        // Re-formatting with the invariant culture gives a canonical key, so callers can append
        // the time suffixes directly.
        return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Plasiyerin <paramref name="dateOverride"/> gününe ait rotası ve müşterileri. Rota yoksa boş.</summary>
    public async Task<TodayRouteView> GetTodayRouteAsync(AuthenticatedScope scope, string? dateOverride, CancellationToken ct)
    {
        // A null override means the local today. Any other value, even blank, goes through
        // NormalizeDay and can throw.
        var day = dateOverride is null ? LocalToday() : NormalizeDay(dateOverride);
        // Both bounds are inclusive and cover the whole day key. The dialect turns this text into
        // a timestamp, so the string format must stay in step with TimestampFromText.
        var dayStart = day + "T00:00:00.000Z";
        var dayEnd = day + "T23:59:59.999Z";
        using var conn = _factory.Create();
        conn.Open();

        // If the salesperson has several routes within the day, ordering by route_date descending
        // with LIMIT 1 returns only the latest one.
        var route = await conn.QuerySingleOrDefaultAsync<RouteRow>(new CommandDefinition(
            $"""
            SELECT id AS Id, {_dialect.TimestampAsText("route_date")} AS RouteDate, name AS Name
              FROM field_sales_routes
             WHERE tenant_id = @TenantId AND branch_id = @BranchId AND salesperson_user_id = @UserId
               AND route_date >= {_dialect.TimestampFromText("@DayStart")} AND route_date <= {_dialect.TimestampFromText("@DayEnd")}
             ORDER BY route_date DESC LIMIT 1
            """,
            new { TenantId = scope.TenantId, BranchId = scope.BranchId, UserId = scope.UserId, DayStart = dayStart, DayEnd = dayEnd },
            cancellationToken: ct));
        // With no route, the view still carries the requested day key so the client can show which
        // day was empty, with a null id and name and no customers.
        if (route is null)
        {
            return new TodayRouteView(null, day, null, []);
        }

        // Uses a LEFT JOIN so a route customer whose cari_hesap row is missing still appears, with
        // a null name. Rows come back in the sequence order assigned at creation.
        var customers = (await conn.QueryAsync<RouteCustomerRow>(new CommandDefinition(
            """
            SELECT rc.id AS Id, rc.customer_id AS CustomerId, c.unvan AS CustomerName,
                   rc.sequence AS Sequence, rc.visit_status AS VisitStatus
              FROM field_sales_route_customers rc
              LEFT JOIN cari_hesap c ON c.id = rc.customer_id
             WHERE rc.route_id = @RouteId
             ORDER BY rc.sequence
            """,
            new { RouteId = route.Id },
            cancellationToken: ct))).Select(r => new RouteCustomerView(r.Id, r.CustomerId, r.CustomerName, r.Sequence, r.VisitStatus)).ToList();

        // The returned date is the stored route_date rendered by the dialect, not the day key used
        // in the query.
        return new TodayRouteView(route.Id, route.RouteDate, route.Name, customers);
    }

    /// <summary>Bir plasiyere (yönetici/admin tarafından) rota atar. Boş ve tekrarlanan müşteri kimlikleri atılır;
    /// tüm müşteriler aynı tenant'tan olmalı. Müşteriler verilen sırayla PLANNED durumunda eklenir.</summary>
    public async Task<string> CreateRouteAsync(AuthenticatedScope scope, string salespersonUserId, CreateRouteCommand cmd, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var routeId = Ulid.NewUlid(now);
        var day = NormalizeDay(cmd.RouteDate);
        // Blank ids are dropped and duplicates removed ordinally, keeping the first occurrence's
        // position. For example, a, blank, b, a becomes a, b, which later get sequence 1 and 2.
        var customerIds = cmd.CustomerIds.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal).ToList();
        // Checked after filtering, so a list holding only blanks is rejected as empty, before any
        // connection is opened.
        if (customerIds.Count == 0)
        {
            throw new FieldSalesValidationException("Rotada en az bir müşteri olmalı.", "FIELD_SALES_EMPTY_ROUTE", 400);
        }

        using var conn = _factory.Create();
        conn.Open();
        // Every read and write below uses this transaction. Any throw before Commit disposes it
        // uncommitted, so no partial route is left behind.
        using var tx = conn.BeginTransaction();
        // Plasiyer doğrulanır; müşteriler de aynı tenant'tan gelmeli.
        await FieldSalesAdminService.EnsureUserAsync(conn, tx, scope, salespersonUserId, ct);
        // Because the ids are already distinct, the count equals the list length only when every
        // id exists under this tenant. One foreign or unknown id makes them differ. Dapper expands
        // the list parameter into the IN clause.
        var ownedCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM cari_hesap WHERE tenant_id = @TenantId AND id IN @Ids
            """,
            new { TenantId = scope.TenantId, Ids = customerIds },
            tx,
            cancellationToken: ct));
        if (ownedCount != customerIds.Count)
        {
            throw new FieldSalesValidationException("Rotadaki müşterilerden biri bulunamadı.", "FIELD_SALES_CUSTOMER_NOT_FOUND", 404);
        }

        // The route is stored at midnight of the normalized day with a Z suffix, which falls
        // inside the inclusive range the read methods build for that day.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO field_sales_routes (id, tenant_id, branch_id, salesperson_user_id, route_date, name, created_at, updated_at)
            VALUES (@Id, @TenantId, @BranchId, @Rep, @RouteDate, @Name, @Now, @Now)
            """,
            new { Id = routeId, TenantId = scope.TenantId, BranchId = scope.BranchId, Rep = salespersonUserId, RouteDate = day + "T00:00:00.000Z", Name = cmd.Name, Now = now.ToString("O") },
            tx,
            cancellationToken: ct));
        // Sequence starts at 1 and follows the filtered list order. All rows share the same
        // creation instant taken once above.
        var seq = 1L;
        foreach (var customerId in customerIds)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO field_sales_route_customers (id, route_id, customer_id, sequence, visit_status, created_at)
                VALUES (@Id, @RouteId, @CustomerId, @Seq, 'PLANNED', @Now)
                """,
                new { Id = Ulid.NewUlid(now), RouteId = routeId, CustomerId = customerId, Seq = seq++, Now = now.ToString("O") },
                tx,
                cancellationToken: ct));
        }

        // Returns the new route id only after the route and all its customer rows are committed
        // together.
        tx.Commit();
        return routeId;
    }

    /// <summary>Plasiyer ziyaret kaydı oluşturur ve rotadaki müşterinin durumunu günceller.</summary>
    public async Task<string> RecordVisitAsync(AuthenticatedScope scope, RecordVisitCommand cmd, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var visitId = Ulid.NewUlid(now);

        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Both visited_at and created_at take the server clock's instant. No time supplied by the
        // device is used.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO field_sales_visits
                (id, tenant_id, branch_id, salesperson_user_id, customer_id, visited_at, outcome, no_order_reason, order_id, device_id, note, created_at)
            VALUES
                (@Id, @TenantId, @BranchId, @Rep, @CustomerId, @Now, @Outcome, @NoOrderReason, @OrderId, @DeviceId, @Note, @Now)
            """,
            new
            {
                Id = visitId,
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                Rep = scope.UserId,
                CustomerId = cmd.CustomerId,
                Now = now.ToString("O"),
                Outcome = cmd.Outcome,
                NoOrderReason = cmd.NoOrderReason,
                OrderId = cmd.OrderId,
                DeviceId = cmd.DeviceId,
                Note = cmd.Note,
            },
            tx,
            cancellationToken: ct));
        // Ziyaretin sonucu, varsa bağlanan sipariş sayesinde rota satırının durumunu da sürükler:
        // NO_ORDER sebebi geldiyse → NO_ORDER; yeni sipariş varsa → ORDER_CREATED. Yoksa VISITED.
        var newStatus = cmd.OrderId is not null
            ? "ORDER_CREATED"
            : cmd.NoOrderReason is not null ? "NO_ORDER" : "VISITED";
        // Uses the server's local today rather than anything in the command, so only routes for
        // today's key are touched.
        var today = LocalToday();
        // Updates this customer on every route the current salesperson has in the current branch
        // today. If the customer is on no such route, no row changes and the visit is still
        // committed.
        await conn.ExecuteAsync(new CommandDefinition(
            $"""
            UPDATE field_sales_route_customers SET visit_status = @Status
             WHERE customer_id = @CustomerId
               AND route_id IN (SELECT id FROM field_sales_routes
                                 WHERE tenant_id = @TenantId AND branch_id = @BranchId AND salesperson_user_id = @Rep
                                   AND route_date >= {_dialect.TimestampFromText("@DayStart")} AND route_date <= {_dialect.TimestampFromText("@DayEnd")})
            """,
            new { Status = newStatus, CustomerId = cmd.CustomerId, TenantId = scope.TenantId, BranchId = scope.BranchId, Rep = scope.UserId, DayStart = today + "T00:00:00.000Z", DayEnd = today + "T23:59:59.999Z" },
            tx,
            cancellationToken: ct));
        // Insert and status update commit together, so a visit is never saved without its route
        // status change, or the reverse.
        tx.Commit();
        return visitId;
    }

    /// <summary>Admin/manager için tarih aralığındaki rotaların özeti.</summary>
    public async Task<IReadOnlyList<RouteAdminView>> ListRoutesAsync(AuthenticatedScope scope, string? from, string? to, CancellationToken ct)
    {
        // A missing start means today. A missing end copies the start, so with neither given the
        // result covers one day.
        var fromDay = from is null ? LocalToday() : NormalizeDay(from);
        var toDay = to is null ? fromDay : NormalizeDay(to);
        using var conn = _factory.Create();
        conn.Open();
        // Results are ordered by date and then by salesperson name. A LEFT JOIN keeps routes whose
        // user row is missing, with a null name.
        var rows = await conn.QueryAsync<RouteAdminRow>(new CommandDefinition(
            $"""
            SELECT r.id AS Id, r.salesperson_user_id AS SalespersonUserId, u.full_name AS SalespersonName,
                   {_dialect.TimestampAsText("r.route_date")} AS RouteDate, r.name AS Name
              FROM field_sales_routes r
              LEFT JOIN users u ON u.id = r.salesperson_user_id
             WHERE r.tenant_id = @TenantId AND r.branch_id = @BranchId
               AND r.route_date >= {_dialect.TimestampFromText("@DayStart")} AND r.route_date <= {_dialect.TimestampFromText("@DayEnd")}
             ORDER BY r.route_date, u.full_name
            """,
            new { TenantId = scope.TenantId, BranchId = scope.BranchId, DayStart = fromDay + "T00:00:00.000Z", DayEnd = toDay + "T23:59:59.999Z" },
            cancellationToken: ct));
        var result = new List<RouteAdminView>();
        foreach (var r in rows)
        {
            // Runs one customer query per route on the same open connection. Each list is in
            // sequence order, matching the shape returned by GetTodayRouteAsync.
            var customers = (await conn.QueryAsync<RouteCustomerRow>(new CommandDefinition(
                """
                SELECT rc.id AS Id, rc.customer_id AS CustomerId, c.unvan AS CustomerName,
                       rc.sequence AS Sequence, rc.visit_status AS VisitStatus
                  FROM field_sales_route_customers rc
                  LEFT JOIN cari_hesap c ON c.id = rc.customer_id
                 WHERE rc.route_id = @RouteId
                 ORDER BY rc.sequence
                """,
                new { RouteId = r.Id },
                cancellationToken: ct))).Select(x => new RouteCustomerView(x.Id, x.CustomerId, x.CustomerName, x.Sequence, x.VisitStatus)).ToList();
            result.Add(new RouteAdminView(r.Id, r.SalespersonUserId, r.SalespersonName, r.RouteDate, r.Name, customers));
        }

        return result;
    }

    /// <summary>Rotayı siler. Rota yalnızca hiçbir müşterisi PLANNED durumundan çıkmamışsa silinebilir;
    /// ziyareti başlamış rota silinemez.</summary>
    public async Task DeleteRouteAsync(AuthenticatedScope scope, string routeId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The route must belong to the caller's tenant and branch. Otherwise the result is 404,
        // whether the id is wrong or belongs elsewhere.
        var ownerOk = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM field_sales_routes WHERE id = @Id AND tenant_id = @TenantId AND branch_id = @BranchId",
            new { Id = routeId, TenantId = scope.TenantId, BranchId = scope.BranchId },
            tx,
            cancellationToken: ct));
        if (ownerOk == 0)
        {
            throw new FieldSalesValidationException("Rota bulunamadı.", "FIELD_SALES_ROUTE_NOT_FOUND", 404);
        }

        // Any customer whose status has left PLANNED blocks the delete with 409. A route with no
        // customer rows counts zero and can be deleted.
        var started = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM field_sales_route_customers WHERE route_id = @Id AND visit_status <> 'PLANNED'",
            new { Id = routeId },
            tx,
            cancellationToken: ct));
        if (started > 0)
        {
            throw new FieldSalesValidationException("Ziyaretleri başlamış rota silinemez.", "FIELD_SALES_ROUTE_STARTED", 409);
        }

        // Child rows are deleted before the route row, inside the same transaction, so no customer
        // rows are left pointing at a deleted route.
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM field_sales_route_customers WHERE route_id = @Id", new { Id = routeId }, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM field_sales_routes WHERE id = @Id", new { Id = routeId }, tx, cancellationToken: ct));
        tx.Commit();
    }

    /// <summary>Plasiyerlerin ziyaret kayıtları — admin raporu.
    /// `allReps` true iken şubedeki tüm plasiyerleri (admin/manager için), false iken yalnız
    /// scope.UserId'ın kendi ziyaretlerini döner; hangisinin kullanılacağına API katmanı rol ile karar verir.</summary>
    public async Task<IReadOnlyList<VisitView>> ListVisitsAsync(AuthenticatedScope scope, string? from, string? to, bool allReps, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Tenant and branch filters are always present. The optional filters are fixed SQL
        // fragments, and values reach the query only as parameters.
        var conditions = new List<string> { "v.tenant_id = @TenantId", "v.branch_id = @BranchId" };
        if (!allReps)
        {
            conditions.Add("v.salesperson_user_id = @UserId");
        }

        // Blank bounds are skipped entirely. Non-blank ones are passed to the dialect as given,
        // without going through NormalizeDay.
        if (!string.IsNullOrWhiteSpace(from))
        {
            conditions.Add("v.visited_at >= " + _dialect.TimestampFromText("@From"));
        }

        if (!string.IsNullOrWhiteSpace(to))
        {
            conditions.Add("v.visited_at <= " + _dialect.TimestampFromText("@To"));
        }

        // Returns at most the 500 newest visits that match. The rest are not reachable through
        // this method.
        var rows = (await conn.QueryAsync<VisitRow>(new CommandDefinition(
            $"""
            SELECT v.id AS Id, v.customer_id AS CustomerId, c.unvan AS CustomerName,
                   {_dialect.TimestampAsText("v.visited_at")} AS VisitedAt, v.outcome AS Outcome,
                   v.no_order_reason AS NoOrderReason, v.order_id AS OrderId, v.note AS Note
              FROM field_sales_visits v
              LEFT JOIN cari_hesap c ON c.id = v.customer_id
             WHERE {string.Join(" AND ", conditions)}
             ORDER BY v.visited_at DESC
             LIMIT 500
            """,
            new { TenantId = scope.TenantId, BranchId = scope.BranchId, UserId = scope.UserId, From = from, To = to },
            cancellationToken: ct))).Select(r => new VisitView(r.Id, r.CustomerId, r.CustomerName, r.VisitedAt, r.Outcome!, r.NoOrderReason, r.OrderId, r.Note)).ToList();
        return rows;
    }

    public sealed record RouteCustomerView(string Id, string CustomerId, string? CustomerName, long Sequence, string VisitStatus);

    /// <summary>
    /// RouteId and Name are null only for the no-route case built in GetTodayRouteAsync.
    /// </summary>
    public sealed record TodayRouteView(string? RouteId, string RouteDate, string? Name, IReadOnlyList<RouteCustomerView> Customers);

    /// <summary>
    /// RouteDate goes through NormalizeDay, and CustomerIds is filtered and deduplicated before
    /// use, so its order sets the visit sequence.
    /// </summary>
    public sealed record CreateRouteCommand(string RouteDate, string? Name, IReadOnlyList<string> CustomerIds);

    /// <summary>
    /// OrderId takes precedence over NoOrderReason when both are set, which decides the route
    /// status written in RecordVisitAsync.
    /// </summary>
    public sealed record RecordVisitCommand(
        string CustomerId,
        string Outcome,
        string? NoOrderReason,
        string? OrderId,
        string? DeviceId,
        string? Note);

    public sealed record RouteAdminView(
        string Id,
        string SalespersonUserId,
        string? SalespersonName,
        string RouteDate,
        string? Name,
        IReadOnlyList<RouteCustomerView> Customers);

    public sealed record VisitView(
        string Id,
        string CustomerId,
        string? CustomerName,
        string VisitedAt,
        string Outcome,
        string? NoOrderReason,
        string? OrderId,
        string? Note);

    /// <summary>
    /// The row classes exist for Dapper mapping by the column aliases in each query. The
    /// empty-string defaults keep the non-nullable properties from being null before mapping.
    /// </summary>
    private sealed class RouteAdminRow
    {
        public string Id { get; set; } = "";
        public string SalespersonUserId { get; set; } = "";
        public string? SalespersonName { get; set; }
        public string RouteDate { get; set; } = "";
        public string? Name { get; set; }
    }

    private sealed class RouteRow
    {
        public string Id { get; set; } = "";
        public string RouteDate { get; set; } = "";
        public string? Name { get; set; }
    }

    private sealed class RouteCustomerRow
    {
        public string Id { get; set; } = "";
        public string CustomerId { get; set; } = "";
        public string? CustomerName { get; set; }
        public long Sequence { get; set; }
        public string VisitStatus { get; set; } = "";
    }

    private sealed class VisitRow
    {
        public string Id { get; set; } = "";
        public string CustomerId { get; set; } = "";
        public string? CustomerName { get; set; }
        public string VisitedAt { get; set; } = "";
        public string? Outcome { get; set; }
        public string? NoOrderReason { get; set; }
        public string? OrderId { get; set; }
        public string? Note { get; set; }
    }
}
