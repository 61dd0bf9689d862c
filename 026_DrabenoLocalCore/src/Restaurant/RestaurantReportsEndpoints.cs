/*
 * Serves three read-only report endpoints that summarise closed restaurant checks for the caller's
 * tenant and branch over an inclusive business_date range. Each handler resolves the scope from
 * the user's claims. It reads optional from/to query values, falling back to the branch's current
 * business day. It then runs parameterized Dapper queries, with SqlDialect supplying the date and
 * timestamp SQL, and aggregates the rows in memory with LINQ. Complimentary ("ikram") adjustments
 * are queried separately and merged by grouping in the summary, or by a user-id lookup in the
 * staff report.
 */
using System.Data;
using System.Globalization;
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

/// <summary>
/// Restoran raporlari — kapali adisyonlardan hesaplanan read model'ler. Raporlar precomputed degil,
/// kapali adisyonun kendisinden hesaplanir. Hepsi business_date araligina gore filtrelenir.
/// Modul kapisi: rapor_gelismis.
/// </summary>
public static class RestaurantReportsEndpoints
{
    /// <summary>
    /// Registers the summary, staff and courier GET routes, each behind the "report.view"
    /// authorization policy and the "rapor_gelismis" module gate, and returns the builder so calls
    /// can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantReportsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/reports/summary", SummaryAsync).RequireAuthorization("report.view").RequireModule("rapor_gelismis");
        app.MapGet("/restaurant/reports/staff", StaffAsync).RequireAuthorization("report.view").RequireModule("rapor_gelismis");
        app.MapGet("/restaurant/reports/couriers", CouriersAsync).RequireAuthorization("report.view").RequireModule("rapor_gelismis");
        return app;
    }

    /// <summary>
    /// Builds the summary: check count, gross total and average, breakdowns by check type, order
    /// source and closing hour, plus the complimentary breakdown.
    /// </summary>
    private static async Task<IResult> SummaryAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var today = await BusinessDay.ForBranchAsync(factory, scope.BranchId, DateTimeOffset.UtcNow, ct);
        var from = http.Request.Query["from"].ToString();
        var to = http.Request.Query["to"].ToString();
        // With neither value given the range is just today's business day; with only from given,
        // to copies it, so the range is that single day.
        if (string.IsNullOrWhiteSpace(from)) from = today;
        if (string.IsNullOrWhiteSpace(to)) to = from;

        using var conn = factory.Create();
        conn.Open();
        // Both date bounds are inclusive, and closed_at is read back as text so ParseHour can
        // bucket it later.
        var rows = (await conn.QueryAsync<ReportCheckRow>(new CommandDefinition(
            $@"SELECT check_type, order_source, grand_total, {dialect.TimestampAsText("closed_at")} AS closed_at
  FROM restaurant_checks
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND lifecycle_status='Closed'
   AND business_date >= {dialect.DateFromText("@From")} AND business_date <= {dialect.DateFromText("@To")}",
            new { scope.TenantId, scope.BranchId, From = from, To = to }, cancellationToken: ct))).ToList();

        var checkCount = rows.Count;
        var grossTotal = rows.Sum(r => r.grand_total);
        // Integer division truncates: 3 checks totalling 1000 give 333. The zero-count guard
        // avoids a DivideByZeroException when the range has no closed checks.
        var averageCheck = checkCount == 0 ? 0L : grossTotal / checkCount;

        // Ikram raporu, "ozeti gor -> geldigi yeri bul" ilkesiyle.
        var ikramRows = (await conn.QueryAsync<IkramAdjustmentRow>(new CommandDefinition(
            $@"SELECT a.amount, a.reason, a.requested_by_user_id AS user_id
  FROM restaurant_check_adjustments a
  JOIN restaurant_checks c ON c.id = a.check_id
 WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.lifecycle_status='Closed'
   AND c.business_date >= {dialect.DateFromText("@From")} AND c.business_date <= {dialect.DateFromText("@To")}
   AND a.adjustment_type='Complimentary' AND a.cancelled_at IS NULL",
            new { scope.TenantId, scope.BranchId, From = from, To = to }, cancellationToken: ct))).ToList();
        // Null or blank reasons fall into one "İkram" bucket; other reasons are trimmed, so "
        // Doğum günü" and "Doğum günü" merge, but the comparison is ordinal, so case variants stay
        // separate. Buckets sort by total descending, with reason as an ordinal tie-breaker so the
        // order is repeatable.
        var ikram = new
        {
            totalAmount = ikramRows.Sum(r => r.amount),
            rowCount = ikramRows.Count,
            byReason = ikramRows.GroupBy(r => string.IsNullOrWhiteSpace(r.reason) ? "İkram" : r.reason.Trim(), StringComparer.Ordinal)
                .Select(g => new { reason = g.Key, count = g.Count(), total = g.Sum(x => x.amount) })
                .OrderByDescending(x => x.total).ThenBy(x => x.reason, StringComparer.Ordinal).ToList()
        };

        // Check types and sources are ordered by total descending only, so equal totals have no
        // defined secondary order.
        var byCheckType = rows.GroupBy(r => r.check_type, StringComparer.Ordinal)
            .Select(g => new { checkType = g.Key, count = g.Count(), total = g.Sum(x => x.grand_total) }).OrderByDescending(x => x.total).ToList();
        var bySource = rows.GroupBy(r => r.order_source, StringComparer.Ordinal)
            .Select(g => new { source = g.Key, count = g.Count(), total = g.Sum(x => x.grand_total) }).OrderByDescending(x => x.total).ToList();

        // Saat 0-23, kapanis saatine gore. Yerel saat degil UTC.
        var byHour = rows.Select(r => new { Hour = ParseHour(r.closed_at), r.grand_total })
            .Where(x => x.Hour >= 0).GroupBy(x => x.Hour).Select(g => new { hour = g.Key, count = g.Count(), total = g.Sum(x => x.grand_total) })
            .OrderBy(x => x.hour).ToList();

        var totals = new { checkCount, grossTotal, averageCheck };

        return Results.Ok(new { from, to, totals, byCheckType, bySource, byHour, ikram });
    }

    /// <summary>
    /// Builds per-user sales, tips and complimentary totals, attributing each check to the user who
    /// opened it.
    /// </summary>
    private static async Task<IResult> StaffAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var today = await BusinessDay.ForBranchAsync(factory, scope.BranchId, DateTimeOffset.UtcNow, ct);
        var from = http.Request.Query["from"].ToString();
        var to = http.Request.Query["to"].ToString();
        if (string.IsNullOrWhiteSpace(from)) from = today;
        if (string.IsNullOrWhiteSpace(to)) to = from;

        using var conn = factory.Create();
        conn.Open();
        // The inner join on users drops any check whose opener has no users row, so staff totals
        // can sum to less than the summary's gross total.
        var rows = (await conn.QueryAsync<StaffRow>(new CommandDefinition(
            @$"SELECT c.opened_by_user_id AS user_id, u.full_name AS user_name, c.grand_total, c.tip_amount
  FROM restaurant_checks c
  JOIN users u ON u.id = c.opened_by_user_id
 WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.lifecycle_status='Closed'
   AND c.business_date >= {dialect.DateFromText("@From")} AND c.business_date <= {dialect.DateFromText("@To")}",
            new { scope.TenantId, scope.BranchId, From = from, To = to }, cancellationToken: ct))).ToList();

        // Ikrami isteyen kullanicinin toplami, ayni user_id uzerinden.
        var ikramRows = (await conn.QueryAsync<IkramAdjustmentRow>(new CommandDefinition(
            $@"SELECT a.amount, a.reason, a.requested_by_user_id AS user_id
  FROM restaurant_check_adjustments a
  JOIN restaurant_checks c ON c.id = a.check_id
 WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.lifecycle_status='Closed'
   AND c.business_date >= {dialect.DateFromText("@From")} AND c.business_date <= {dialect.DateFromText("@To")}
   AND a.adjustment_type='Complimentary' AND a.cancelled_at IS NULL",
            new { scope.TenantId, scope.BranchId, From = from, To = to }, cancellationToken: ct))).ToList();
        // Keyed by the user who requested the complimentary adjustment, not by the check's opener.
        // A user's ikram total can therefore include adjustments on other users' checks, and a
        // requester who opened no checks in the range never appears in the output.
        var ikramByUser = ikramRows.GroupBy(r => r.user_id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (total: g.Sum(x => x.amount), count: g.Count()), StringComparer.Ordinal);

        // Groups on both id and name; the lookup runs once per field and yields 0 when the user
        // has no complimentary entries. Rows are ordered by sales total descending.
        var staff = rows.GroupBy(r => new { r.user_id, r.user_name })
            .Select(g => new
            {
                userId = g.Key.user_id,
                userName = g.Key.user_name,
                checkCount = g.Count(),
                salesTotal = g.Sum(x => x.grand_total),
                tipTotal = g.Sum(x => x.tip_amount),
                ikramTotal = ikramByUser.TryGetValue(g.Key.user_id, out var ikram) ? ikram.total : 0L,
                ikramCount = ikramByUser.TryGetValue(g.Key.user_id, out ikram) ? ikram.count : 0
            })
            .OrderByDescending(x => x.salesTotal).ToList();

        return Results.Ok(new { from, to, staff });
    }

    /// <summary>
    /// Reports per-courier delivery counts, sales and punctuality, covering only closed checks with
    /// a courier assigned.
    /// </summary>
    private static async Task<IResult> CouriersAsync(ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var today = await BusinessDay.ForBranchAsync(factory, scope.BranchId, DateTimeOffset.UtcNow, ct);
        var from = http.Request.Query["from"].ToString();
        var to = http.Request.Query["to"].ToString();
        if (string.IsNullOrWhiteSpace(from)) from = today;
        if (string.IsNullOrWhiteSpace(to)) to = from;

        using var conn = factory.Create();
        conn.Open();
        var rows = (await conn.QueryAsync<CourierRow>(new CommandDefinition(
            $@"SELECT c.courier_user_id AS courier_id, u.full_name AS courier_name, c.grand_total,
       {dialect.TimestampAsText("c.closed_at")} AS closed_at, {dialect.TimestampAsText("c.promised_at")} AS promised_at
  FROM restaurant_checks c
  JOIN users u ON u.id = c.courier_user_id
 WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.lifecycle_status='Closed'
   AND c.courier_user_id IS NOT NULL AND c.business_date >= {dialect.DateFromText("@From")} AND c.business_date <= {dialect.DateFromText("@To")}",
            new { scope.TenantId, scope.BranchId, From = from, To = to }, cancellationToken: ct))).ToList();

        // onTimeCount and lateCount always add up to deliveryCount. A check with no promised time
        // counts as on time and is excluded from late, and every other check lands in exactly one
        // of the two.
        var couriers = rows.GroupBy(r => new { r.courier_id, r.courier_name })
            .Select(g => new
            {
                courierId = g.Key.courier_id,
                courierName = g.Key.courier_name,
                deliveryCount = g.Count(),
                salesTotal = g.Sum(x => x.grand_total),
                onTimeCount = g.Count(x => IsOnTime(x.closed_at, x.promised_at)),
                lateCount = g.Count(x => x.promised_at is not null && !IsOnTime(x.closed_at, x.promised_at))
            })
            .OrderByDescending(x => x.deliveryCount).ToList();

        return Results.Ok(new { from, to, couriers });
    }

    // Kapanis promised_at'ten once ya da ayni anda ise zamaninda kabul edilir; promisedAt NULL ise
    // zaman standardi yok kabul edilir (zamaninda sayilir). Okunamayan tarih de zamaninda sayilir.
    private static bool IsOnTime(string? closedAt, string? promisedAt)
    {
        // The order of checks matters: a missing promise, or either timestamp failing to parse,
        // short-circuits to on time. A check closed at exactly its promised instant also counts as
        // on time.
        if (promisedAt is null) return true;
        if (!DateTimeOffset.TryParse(closedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var closed)) return true;
        if (!DateTimeOffset.TryParse(promisedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var promised)) return true;
        return closed <= promised;
    }

    private static int ParseHour(string? isoTimestamp)
    {
        if (string.IsNullOrEmpty(isoTimestamp)) return -1;
        // AdjustToUniversal converts offset timestamps before taking the hour, so a value ending
        // "T14:05:00+03:00" lands in hour 11. AssumeUniversal treats offset-less text as UTC. Any
        // parse failure yields -1, which the summary filters out.
        return DateTimeOffset.TryParse(isoTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t.Hour : -1;
    }

    /// <summary>
    /// Property names match the SQL column aliases exactly so Dapper can map the columns by name;
    /// money fields are long integers.
    /// </summary>
    private sealed record ReportCheckRow(string check_type, string order_source, long grand_total, string? closed_at);
    private sealed record StaffRow(string user_id, string user_name, long grand_total, long tip_amount);
    private sealed record IkramAdjustmentRow(long amount, string? reason, string user_id);
    private sealed record CourierRow(string courier_id, string courier_name, long grand_total, string closed_at, string? promised_at);
}
