/*
 * Serves four read-only GET reports on table history under one route prefix. Each route requires
 * the report.view permission and the rapor_gelismis module. The range-based handlers first resolve
 * and validate a from/to day range through ResolveRangeAsync and return its error before opening a
 * connection. Every handler then builds its data with TableHistoryComposer.ComposeAsync and shapes
 * it differently: per-table totals, the checks touching one table, a single check's timeline and
 * lines, or a filtered, paged event list. Per-table counters are collected in a per-request
 * TableStats dictionary; nothing is shared between requests.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing.Modules;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Masa geçmişi — masa bazlı adisyon/müşteri geçmişi, adisyon detayı, hareket listesi.</summary>
public static class RestaurantTableHistoryEndpoints
{
    /// <summary>
    /// All four route templates are built from this prefix, so changing it moves every endpoint
    /// together.
    /// </summary>
    private const string Prefix = "/restaurant/reports/table-history";

    public static IEndpointRouteBuilder MapRestaurantTableHistoryEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet($"{Prefix}/tables", TablesAsync).RequireAuthorization(new[] { "report.view" }).RequireModule("rapor_gelismis");
        // The doubled braces escape the interpolation, so the route gets a literal {tableId}
        // parameter that binds to the handler's tableId argument.
        app.MapGet($"{Prefix}/tables/{{tableId}}/checks", TableChecksAsync).RequireAuthorization(new[] { "report.view" }).RequireModule("rapor_gelismis");
        app.MapGet($"{Prefix}/checks/{{checkId}}", CheckAsync).RequireAuthorization(new[] { "report.view" }).RequireModule("rapor_gelismis");
        app.MapGet($"{Prefix}/movements", MovementsAsync).RequireAuthorization(new[] { "report.view" }).RequireModule("rapor_gelismis");
        return app;
    }

    /// <summary>
    /// Holds the raw query strings rather than parsed DateOnly values, so responses echo the dates
    /// as the caller sent them; it is built only after both strings have parsed.
    /// </summary>
    private sealed record Range(string From, string To);

    /// <summary>from/to sınırlarını çözer: from boşsa işleme günü, to boşsa from (varsayılan bugün); en fazla 31 gün.</summary>
    private static async Task<(Range? Range, IResult? Error)> ResolveRangeAsync(HttpContext http, IDbConnectionFactory factory, AuthenticatedScope scope, CancellationToken ct)
    {
        // The branch's business day is looked up on every call, even when both bounds are
        // supplied, because it is the fallback for an empty from.
        string business_day = await BusinessDay.ForBranchAsync(factory, scope.BranchId, DateTimeOffset.UtcNow, ct);
        string fromRaw = http.Request.Query["from"].ToString();
        string toRaw = http.Request.Query["to"].ToString();
        // With neither bound given, both become the business day; with only from given, to copies
        // it, giving a one-day range.
        if (string.IsNullOrWhiteSpace(fromRaw)) { fromRaw = business_day; }
        if (string.IsNullOrWhiteSpace(toRaw)) { toRaw = fromRaw; }

        // Both bounds must match yyyy-MM-dd exactly under the invariant culture; if from fails,
        // the || short-circuits and to is not parsed, and INVALID_DATE is returned.
        if (!DateOnly.TryParseExact(fromRaw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly from)
            || !DateOnly.TryParseExact(toRaw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly to))
        {
            return (null, Results.BadRequest(new { error = "Tarih biçimi geçersiz (YYYY-AA-GG).", code = "INVALID_DATE" }));
        }
        if (to < from) { return (null, Results.BadRequest(new { error = "Bitiş tarihi başlangıçtan önce olamaz.", code = "INVALID_RANGE" })); }
        // The day count is inclusive: equal dates give 1. If MaxRangeDays were 31, a DayNumber
        // difference of 30 passes and 31 is rejected with RANGE_TOO_LONG.
        if (to.DayNumber - from.DayNumber + 1 > TableHistoryComposer.MaxRangeDays)
        {
            return (null, Results.BadRequest(new { error = $"En fazla {TableHistoryComposer.MaxRangeDays} günlük aralık seçilebilir.", code = "RANGE_TOO_LONG" }));
        }
        return (new Range(fromRaw, toRaw), null);
    }

    /// <summary>
    /// Flags sent to the client; proceduralCorrection is true only when the user has both the
    /// reopen and the manage permission.
    /// </summary>
    private static object Permissions_(ClaimsPrincipal user) => new
    {
        proceduralCorrection = Permissions.Has(user, "restaurant.check.reopen") && Permissions.Has(user, "restaurant.check.manage"),
        refund = Permissions.Has(user, "sale.refund"),
    };

    // GET …/tables?from=&to= — masa bazlı özet (açılmamış masalar dahil), Masa Geçmişi
    private static async Task<IResult> TablesAsync(ClaimsPrincipal user, HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        // Tenant and branch ids from the claims scope every query and the composition.
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        (Range? range, IResult? error) = await ResolveRangeAsync(http, factory, scope, ct);
        if (error != null) { return error; }

        using var conn = factory.Create(); conn.Open();
        // A null check id plus the resolved bounds asks for the composition over the whole date
        // range.
        TableHistoryComposer.Composition compose = await TableHistoryComposer.ComposeAsync(conn, dialect, scope, null, range!.From, range.To, ct);

        // O anda açık adisyonu olan masalar (aralıktan bağımsız).
        HashSet<string> openNow = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT DISTINCT table_id FROM restaurant_checks WHERE tenant_id=@TenantId AND branch_id=@BranchId AND lifecycle_status='Open' AND table_id IS NOT NULL",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);

        // Entries are created lazily, so only tables touched by a check or a move get one; the row
        // filter below relies on this to keep inactive tables that have activity.
        var stats = new Dictionary<string, TableStats>(StringComparer.Ordinal);
        TableStats Stats_(string id) => stats.TryGetValue(id, out TableStats? s) ? s : stats[id] = new TableStats();
        foreach (TableHistoryComposer.ComposedCheck check in compose.Checks)
        {
            TableHistoryComposer.CheckSummary sum = check.Summary;
            if (sum.TableId != null)
            {
                TableStats s = Stats_(sum.TableId);
                // Only Closed checks add to the amount, guest, duration and last-closed figures,
                // and Cancelled checks only bump their own counter. Checks with any other status
                // still contribute their correction counts below.
                if (sum.Status == "Closed")
                {
                    s.CheckCount++;
                    s.Total += sum.GrandTotal;
                    s.GuestTotal += sum.GuestCount;
                    if (sum.DurationMinutes != null) { s.MinutesTotal += sum.DurationMinutes.Value; s.MinutesCount++; }
                    // Keeps the latest close time seen; a null ClosedAt never replaces a stored
                    // value.
                    if (sum.ClosedAt != null && (s.LastClosedAt == null || sum.ClosedAt > s.LastClosedAt)) { s.LastClosedAt = sum.ClosedAt; }
                }
                else if (sum.Status == "Cancelled") { s.CancelledCount++; }
                // Düzeltme olayları adisyonun masasına sayılır — "o masada o adisyonla ilişkili işlemlerin toplamı"
                s.VoidCount += sum.VoidCount;
                // Correction counters are added for every status, including cancelled checks.
                s.IkramCount += sum.IkramCount;
                s.ReopenCount += sum.ReopenCount;
                s.RefundCount += sum.RefundCount;
            }
            // TABLE_MOVED her iki tarafta gösterilir (kaynak + hedef).
            foreach (TableHistoryComposer.HistoryEvent ev in check.Events.Where(e => e.Kind == "TABLE_MOVED"))
            {
                // A move from table A to B adds one transfer to A and one to B, and this happens
                // even when the check's summary has no TableId.
                if (ev.TableId != null) { Stats_(ev.TableId).TransferCount++; }
                if (ev.OtherTableId != null) { Stats_(ev.OtherTableId).TransferCount++; }
            }
        }

        // Rows include active tables plus inactive ones with any stats, ordered by hall sort
        // order, hall name, table sort order, then table name.
        var rows = compose.Tables.Values
            .Where(t => t.Active || stats.ContainsKey(t.Id))
            .OrderBy(t => t.HallSortOrder).ThenBy(t => t.HallName, StringComparer.CurrentCulture)
            .ThenBy(t => t.SortOrder).ThenBy(t => t.Name, StringComparer.CurrentCulture)
            .Select(t =>
            {
                // Active tables with no activity get a zeroed TableStats, so their counts are 0
                // and avgMinutes is null.
                TableStats s = stats.TryGetValue(t.Id, out TableStats? v) ? v : new TableStats();
                // avgMinutes uses integer division and truncates: durations of 45 and 50 minutes
                // give 95 / 2 = 47.
                return new
                {
                    id = t.Id, name = t.Name, hallId = t.HallId, hallName = t.HallName, active = t.Active,
                    isOpenNow = openNow.Contains(t.Id),
                    checkCount = s.CheckCount, total = s.Total, guestTotal = s.GuestTotal,
                    avgMinutes = s.MinutesCount == 0 ? null : (long?)(s.MinutesTotal / s.MinutesCount),
                    lastClosedAt = s.LastClosedAt,
                    cancelledCount = s.CancelledCount, voidCount = s.VoidCount, ikramCount = s.IkramCount,
                    transferCount = s.TransferCount, reopenCount = s.ReopenCount, refundCount = s.RefundCount,
                };
            }).ToList();
        // Halls are taken only from the visible rows and follow their order; each hall's name
        // comes from its first row.
        var halls = rows.Where(r => r.hallId != null)
            .GroupBy(r => r.hallId!)
            .Select(g => new { id = g.Key, name = g.First().hallName }).ToList();

        // Unlike the per-table stats, the summary counts only closed checks whose CheckType is
        // Table.
        List<TableHistoryComposer.ComposedCheck> closed = compose.Checks
            .Where(c => c.Summary.Status == "Closed" && c.Summary.CheckType == "Table").ToList();
        // Averaged the same truncating way; null when no closed table check has a duration.
        var avgs = closed.Where(c => c.Summary.DurationMinutes != null).Select(c => c.Summary.DurationMinutes!.Value).ToList();
        // The summary's correction counts add up every composed check whatever its status or type,
        // and transferCount uses the summary field rather than the per-table event counting above.
        return Results.Ok(new
        {
            from = range.From, to = range.To,
            halls,
            tables = rows,
            summary = new
            {
                totalChecks = closed.Count,
                totalAmount = closed.Sum(c => c.Summary.GrandTotal),
                avgMinutes = avgs.Count == 0 ? null : (long?)(avgs.Sum() / avgs.Count),
                voidCount = compose.Checks.Sum(c => c.Summary.VoidCount), transferCount = compose.Checks.Sum(c => c.Summary.TransferCount),
                reopenCount = compose.Checks.Sum(c => c.Summary.ReopenCount), refundCount = compose.Checks.Sum(c => c.Summary.RefundCount),
            },
        });
    }

    // GET …/tables/{tableId}/checks?from=&to= — masanın o araliktaki adisyonları
    private static async Task<IResult> TableChecksAsync(string tableId, ClaimsPrincipal user, HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        (Range? range, IResult? error) = await ResolveRangeAsync(http, factory, scope, ct);
        if (error != null) { return error; }

        using var conn = factory.Create(); conn.Open();
        TableHistoryComposer.Composition compose = await TableHistoryComposer.ComposeAsync(conn, dialect, scope, null, range!.From, range.To, ct);
        // The table must appear in the composition's table map for this range; otherwise the
        // response is 404 TABLE_NOT_FOUND.
        if (!compose.Tables.TryGetValue(tableId, out TableHistoryComposer.TableInfo? table)) { return Results.NotFound(new { error = "Masa bulunamadı.", code = "TABLE_NOT_FOUND" }); }

        // A check is listed if its current table matches, or if an open, move or reopen event
        // names this table on either side, so checks moved away still show. Items are
        // newest-opened first; a null OpenedAt sorts last.
        List<TableHistoryComposer.CheckSummary> items = compose.Checks
            .Where(c => c.Summary.TableId == tableId || c.Events.Any(e => (e.Kind == "CHECK_OPENED" && e.TableId == tableId) || ((e.Kind == "TABLE_MOVED" || e.Kind == "REOPENED") && (e.TableId == tableId || e.OtherTableId == tableId))))
            .OrderByDescending(c => c.Summary.OpenedAt ?? DateTimeOffset.MinValue).Select(c => c.Summary).ToList();

        // Queried with no date bound, so the client learns the table's most recent closed check
        // even when it falls outside the range.
        string? lastClosedId = await LastClosedOnTableAsync(conn, scope, tableId, ct);
        return Results.Ok(new { from = range.From, to = range.To, table = new { id = table.Id, name = table.Name, hallName = table.HallName }, items, lastClosedId, permissions = Permissions_(user) });
    }

    /// <summary>
    /// Ties on closed_at are broken by id descending for a stable result; with no closed check on
    /// the table it yields null.
    /// </summary>
    private static Task<string?> LastClosedOnTableAsync(System.Data.IDbConnection conn, AuthenticatedScope scope, string tableId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            """
            SELECT id FROM restaurant_checks
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND table_id=@TableId AND lifecycle_status='Closed'
             ORDER BY closed_at DESC, id DESC LIMIT 1
            """,
            new { scope.TenantId, scope.BranchId, TableId = tableId }, cancellationToken: ct));

    // GET …/checks/{checkId} — tek adisyonun olay zaman çizelgesi + son hali kalemleri
    private static async Task<IResult> CheckAsync(string checkId, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        // No range is resolved here; the composition is requested by check id alone.
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        using var conn = factory.Create(); conn.Open();
        TableHistoryComposer.Composition compose = await TableHistoryComposer.ComposeAsync(conn, dialect, scope, checkId, null, null, ct);
        // An empty composition means the id did not resolve within this tenant and branch scope,
        // and the result is 404. Otherwise the first composed check is used.
        if (compose.Checks.Count == 0) { return Results.NotFound(new { error = "Adisyon bulunamadı.", code = "CHECK_NOT_FOUND" }); }
        TableHistoryComposer.ComposedCheck check = compose.Checks[0];

        // The lookup runs only for closed checks that have a table, and isLastOnTable is true when
        // the table's newest closed check is this one.
        string? lastClosedId = check.Summary.TableId != null && check.Summary.Status == "Closed"
            ? await LastClosedOnTableAsync(conn, scope, check.Summary.TableId, ct) : null;
        return Results.Ok(new { check = check.Summary, events = check.Events, lines = check.Lines, isLastOnTable = lastClosedId == check.Summary.CheckId, permissions = Permissions_(user) });
    }

    /// <summary>
    /// Mutable per-table accumulator; all counters are long, including the money Total.
    /// </summary>
    private sealed class TableStats
    {
        public long CheckCount, Total, GuestTotal, MinutesTotal, MinutesCount, CancelledCount, VoidCount, IkramCount, TransferCount, ReopenCount, RefundCount;
        public DateTimeOffset? LastClosedAt;
    }

    // GET …/movements?from=&to=&tableId=&userId=&group=&offset=&limit=  — Hareketler
    private static async Task<IResult> MovementsAsync(ClaimsPrincipal user, HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        (Range? range, IResult? error) = await ResolveRangeAsync(http, factory, scope, ct);
        if (error != null) { return error; }

        var q = http.Request.Query;
        // Unknown group names are dropped without an error; an empty set later means no group
        // filter.
        var groups = q["group"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(g => TableHistoryComposer.Groups.All.Contains(g)).ToHashSet(StringComparer.Ordinal);
        string? tableId = NullIfEmpty(q["tableId"].ToString());
        string? userId = NullIfEmpty(q["userId"].ToString());
        // Non-numeric values fall back to the defaults. A negative offset becomes 0, and limit is
        // clamped to 1..500, so 1000 becomes 500 and 0 becomes 1.
        int offset = int.TryParse(q["offset"], out int parsedOffset) ? Math.Max(0, parsedOffset) : 0;
        int limit = int.TryParse(q["limit"], out int parsedLimit) ? Math.Clamp(parsedLimit, 1, 500) : 100;

        using var conn = factory.Create(); conn.Open();
        TableHistoryComposer.Composition compose = await TableHistoryComposer.ComposeAsync(conn, dialect, scope, null, range!.From, range.To, ct);

        // The table filter matches either side of an event, so a move out of or into the table
        // both qualify.
        var scoped = compose.Checks.SelectMany(c => c.Events)
            .Where(e => tableId == null || e.TableId == tableId || e.OtherTableId == tableId)
            .Where(e => userId == null || e.UserId == userId).ToList();
        // Sayaçlar grup filtresinden bağımsız (rakam aralıktaki her şey üzerinden); liste yalnız bu aralıkta masa/kullanıcı uyan olaylardan.
        var groupCounts = TableHistoryComposer.Groups.All.ToDictionary(g => g, g => scoped.Count(e => e.Group == g), StringComparer.Ordinal);
        // Sorted newest first, then by id descending using ordinal comparison, so equal timestamps
        // page in a fixed order.
        var filtered = scoped.Where(e => groups.Count == 0 || groups.Contains(e.Group)).OrderByDescending(e => e.At).ThenByDescending(e => e.Id, StringComparer.Ordinal).ToList();
        // Aralıkta geçen kullanıcılar (filtre listesi): olayların UserId/UserName eşleşenleri, addan sıralı.
        var users = compose.Checks.SelectMany(c => c.Events).Where(e => e.UserId != null && e.UserName != null)
            .GroupBy(e => e.UserId!).Select(g => new { id = g.Key, name = g.First().UserName! }).OrderBy(u => u.name, StringComparer.CurrentCulture).ToList();

        // total is counted before paging, so an offset past it returns an empty items list with
        // the full total. The users list is built from all events, not only the filtered ones.
        return Results.Ok(new { from = range.From, to = range.To, total = filtered.Count, offset, limit, items = filtered.Skip(offset).Take(limit).ToList(), counts = groupCounts, users });
    }

    /// <summary>
    /// Whitespace-only input counts as absent; other values are trimmed before use.
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
