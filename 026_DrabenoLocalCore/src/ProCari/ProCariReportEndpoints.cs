/*
 * Serves two authenticated HTTP GET reports over one tenant's Pro Cari data for a time window.
 * Both read the tenant from the caller's claims, normalise the window in TryPeriod, open one
 * connection and call BuildSummaryAsync. BuildSummaryAsync runs five aggregate queries and works
 * out the non-Pro figures by subtraction. The detail report reuses that summary on the same
 * connection and adds a per-day breakdown, a capped list of discounted sales, discount override
 * audit entries parsed from JSON, and manual ledger adjustments. Every query filters on the tenant
 * and the half-open range From <= t < To, and SqlDialect helpers handle database differences such
 * as timestamp-to-text and long casts.
 */
using System.Data;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing.Modules;

namespace Drabeno.LocalCore.ProCari;

/// <summary>Pro Cari raporu — indirim/kampanya/satış sonuçları ve son manuel düzeltmeler.</summary>
public static class ProCariReportEndpoints
{
    /// <summary>
    /// Caps each of the two top-customer lists in the summary at ten entries.
    /// </summary>
    private const int TopLimit = 10;
    /// <summary>
    /// Used both as the SQL LIMIT of the sales list and for the salesTruncated flag, so a result of
    /// exactly 2000 rows is reported as truncated even when nothing was cut.
    /// </summary>
    private const int SalesLimit = 2000;
    /// <summary>
    /// Shared cap for two queries, the override audit list and the manual adjustment list, at 500
    /// rows each.
    /// </summary>
    private const int AuditLimit = 500;

    /// <summary>
    /// Both routes need the "pro_cari.report" policy, but only the detail route also needs the
    /// "rapor_gelismis" module, so the summary stays reachable without that module.
    /// </summary>
    public static IEndpointRouteBuilder MapProCariReportEndpoints(this IEndpointRouteBuilder app)
    {
        _ = app.MapGet("/pro-cari/reports/summary", SummaryAsync)
            .RequireAuthorization("pro_cari.report");
        _ = app.MapGet("/pro-cari/reports/detail", DetailAsync)
            .RequireAuthorization("pro_cari.report")
            .RequireModule("rapor_gelismis");
        return app;
    }

    private static async Task<IResult> SummaryAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The tenant id used in every query comes only from the authenticated principal, never
        // from query parameters.
        var scope = AuthenticatedScope.From(user);
        // A bad window returns 400 before any connection is created.
        if (!TryPeriod(from, to, clock, out var periodFrom, out var periodTo))
            return InvalidPeriod();
        using var conn = factory.Create();
        conn.Open();
        return Results.Ok(await BuildSummaryAsync(conn, dialect, scope.TenantId, periodFrom, periodTo, ct));
    }

    private static async Task<IResult> DetailAsync(
        DateTimeOffset? from,
        DateTimeOffset? to,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        if (!TryPeriod(from, to, clock, out var periodFrom, out var periodTo))
            return InvalidPeriod();
        // Shared parameters for the four detail queries; Dapper binds the properties by name to
        // @TenantId, @From and @To.
        var args = new { TenantId = scope.TenantId, From = periodFrom, To = periodTo };
        using var conn = factory.Create();
        conn.Open();

        var summary = await BuildSummaryAsync(conn, dialect, scope.TenantId, periodFrom, periodTo, ct);

        // Raw ledger rows are fetched and grouped in memory rather than in SQL, because day
        // boundaries depend on the local time zone; timestamps come back as text through the
        // dialect and are parsed afterwards. Manual adjustments are excluded, as in the summary's
        // Pro totals.
        var dayRows = await conn.QueryAsync<LedgerDayRow>(new CommandDefinition($"""
            SELECT {dialect.TimestampAsText("occurred_at")} AS occurred_at, order_delta, spend_delta, discount_delta
              FROM pro_cari_ledger
             WHERE tenant_id=@TenantId AND event_type <> 'MANUAL_ADJUSTMENT' AND occurred_at >= @From AND occurred_at < @To
            """,
            args, cancellationToken: ct));
        // Each UTC timestamp is converted to the clock's local zone before taking the date, so in
        // a zone three hours ahead of UTC an event at 22:30 UTC counts toward the next day. Days
        // with no events are absent from the list, not zero rows, and dates sort ascending.
        var daily = dayRows
            .GroupBy(r => TimeZoneInfo.ConvertTime(ProCariLedger.ParseTimestamp(r.occurred_at), clock.LocalTimeZone).Date)
            .OrderBy(g => g.Key)
            .Select(g => new
            {
                date = g.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                orders = g.Sum(r => r.order_delta),
                revenue = g.Sum(r => r.spend_delta),
                discount = g.Sum(r => r.discount_delta)
            })
            .ToList();

        // Unlike the summary queries, this list also includes Cancelled sales, but it drops
        // cancellations whose cancel_kind is PaymentFailed; a null cancel_kind is treated as
        // 'User' and kept. The LEFT JOIN keeps discounts whose customer record is missing, with a
        // null unvan. Rows are newest first, with ties ordered by sale_id.
        var sales = (await conn.QueryAsync<SaleRow>(new CommandDefinition($"""
            SELECT d.sale_id, s.document_no, {dialect.TimestampAsText("s.completed_at")} AS completed_at, s.status, s.grand_total,
                   s.sale_channel, d.cari_id, c.unvan, d.rule_name, d.discount_type, d.applied_value, d.discount_amount,
                   d.calculated_amount, d.order_number, d.override_kind, d.override_reason
              FROM sale_pro_cari_discounts d
              JOIN sales s ON s.id = d.sale_id
              LEFT JOIN cari_hesap c ON c.id = d.cari_id AND c.tenant_id = d.tenant_id
             WHERE d.tenant_id=@TenantId AND s.status IN ('Completed','PartiallyRefunded','Refunded','Cancelled')
               -- Tamamlanamayan ödeme denemesi (0523) hiç satış olmadı → indirim de uygulanmadı.
               AND COALESCE(s.cancel_kind,'User') <> 'PaymentFailed'
               AND s.completed_at >= @From AND s.completed_at < @To
             ORDER BY s.completed_at DESC, d.sale_id
             LIMIT {SalesLimit}
            """,
            args, cancellationToken: ct))).Select(s => new
        {
            s.sale_id,
            s.document_no,
            completed_at = ProCariLedger.ParseTimestampOrNull(s.completed_at),
            s.status,
            channel = ProCariChannelMapper.FromSaleChannel(s.sale_channel),
            cari_id = s.cari_id.Trim(),
            s.unvan,
            s.rule_name,
            type = ProCariDiscountEngine.FormatValue(s.discount_type, s.applied_value),
            s.order_number,
            s.grand_total,
            s.discount_amount,
            s.calculated_amount,
            s.override_kind,
            s.override_reason
        }).ToList();

        // Only 'pro_cari.discount_override' actions in the window are read, newest first. Old and
        // new values are cast to text so they can be parsed as JSON in memory, and the LEFT JOIN
        // leaves full_name null when no user row matches.
        var audit = await conn.QueryAsync<AuditRow>(new CommandDefinition($"""
            SELECT {dialect.TimestampAsText("a.created_at")} AS created_at, a.entity_type, a.entity_id, a.user_id, u.full_name,
                   CAST(a.old_value AS TEXT) AS old_value, CAST(a.new_value AS TEXT) AS new_value
              FROM audit_logs a
              LEFT JOIN users u ON u.id = a.user_id
             WHERE a.tenant_id=@TenantId AND a.action='pro_cari.discount_override' AND a.created_at >= @From AND a.created_at < @To
             ORDER BY a.created_at DESC
             LIMIT {AuditLimit}
            """,
            args, cancellationToken: ct));
        // Old and new values are parsed separately, so one missing or malformed JSON value only
        // nulls the fields taken from it instead of failing the request.
        var overrides = audit.Select(a =>
        {
            var old = Parse(a.old_value);
            var @new = Parse(a.new_value);
            // Any entity_type other than "Sale" is labelled CHECK. The actor falls back to the raw
            // user_id when no user name was joined, and kind prefers the "kind" property of the
            // new value over "action".
            return new
            {
                occurred_at = ProCariLedger.ParseTimestampOrNull(a.created_at),
                document_type = a.entity_type == "Sale" ? "SALE" : "CHECK",
                a.entity_id,
                actor = a.full_name ?? a.user_id,
                old_discount = Long(old, "discountAmount"),
                new_discount = Long(@new, "discountAmount"),
                kind = Text(@new, "kind") ?? Text(@new, "action"),
                reason = Text(@new, "reason")
            };
        }).ToList();

        // These are the MANUAL_ADJUSTMENT ledger events that the summary totals and the daily
        // breakdown leave out; here they are listed individually, newest first and capped at
        // AuditLimit.
        var adjustmentRows = await conn.QueryAsync<AdjustmentRow>(new CommandDefinition($"""
            SELECT {dialect.TimestampAsText("l.occurred_at")} AS occurred_at, l.cari_id, c.unvan, l.order_delta, l.spend_delta,
                   l.reason, u.full_name
              FROM pro_cari_ledger l
              LEFT JOIN cari_hesap c ON c.id = l.cari_id AND c.tenant_id = l.tenant_id
              LEFT JOIN users u ON u.id = l.user_id
             WHERE l.tenant_id=@TenantId AND l.event_type='MANUAL_ADJUSTMENT' AND l.occurred_at >= @From AND l.occurred_at < @To
             ORDER BY l.occurred_at DESC
             LIMIT {AuditLimit}
            """,
            args, cancellationToken: ct));
        var adjustments = adjustmentRows.Select(r => new
        {
            occurred_at = ProCariLedger.ParseTimestampOrNull(r.occurred_at),
            cari_id = r.cari_id.Trim(),
            r.unvan,
            r.order_delta,
            r.spend_delta,
            r.reason,
            r.full_name
        }).ToList();

        // salesTruncated tells the client the sales list hit its cap.
        return Results.Ok(new
        {
            summary,
            daily,
            sales,
            salesTruncated = sales.Count >= SalesLimit,
            discountOverrides = overrides,
            adjustments
        });
    }

    /// <summary>Genel özet — dönem için Pro Cari ve genel satış sonuçlarını hesaplar.</summary>
    internal static async Task<object> BuildSummaryAsync(
        IDbConnection conn, SqlDialect dialect, string tenantId, DateTimeOffset periodFrom, DateTimeOffset periodTo,
        CancellationToken ct)
    {
        // The local Query helper binds the same tenant, window and cancellation token into every
        // summary query.
        var args = new { TenantId = tenantId, From = periodFrom, To = periodTo };
        CommandDefinition Query(string sql) => new(sql, args, cancellationToken: ct);

        // Membership counts ignore the window: total_pro counts distinct customers with any
        // membership row, and active_pro counts only those with status ACTIVE, since the CASE
        // yields NULL otherwise and COUNT DISTINCT skips NULLs.
        var counts = await conn.QuerySingleAsync<CountRow>(Query($"""
            SELECT {dialect.AsLong("COUNT(DISTINCT cari_id)")} AS total_pro,
                   {dialect.AsLong("COUNT(DISTINCT CASE WHEN status='ACTIVE' THEN cari_id END)")} AS active_pro
              FROM pro_cari_memberships WHERE tenant_id=@TenantId
            """));
        // Pro totals are sums of ledger deltas, not sales rows. COALESCE turns an empty window
        // into zeros, so QuerySingleAsync still gets one row with usable values.
        var pro = await conn.QuerySingleAsync<TotalsRow>(Query($"""
            SELECT {dialect.AsLong("COALESCE(SUM(order_delta), 0)")} AS orders,
                   {dialect.AsLong("COALESCE(SUM(spend_delta), 0)")} AS revenue,
                   {dialect.AsLong("COALESCE(SUM(discount_delta), 0)")} AS discount
              FROM pro_cari_ledger
             WHERE tenant_id=@TenantId AND event_type <> 'MANUAL_ADJUSTMENT' AND occurred_at >= @From AND occurred_at < @To
            """));
        // Overall totals come from the sales table. Refunds are first summed per original sale in
        // a subquery, so joining them cannot multiply sale rows, and are subtracted from gross: a
        // 1000 sale with 300 returned contributes 700. Refunded sales still count as orders, and
        // returns count whatever their own date.
        var all = await conn.QuerySingleAsync<TotalsRow>(Query($"""
            SELECT {dialect.AsLong("COUNT(*)")} AS orders,
                   {dialect.AsLong("COALESCE(SUM(s.grand_total), 0)")} - {dialect.AsLong("COALESCE(SUM(r.refunded), 0)")} AS revenue,
                   {dialect.AsLong("COALESCE(SUM(s.total_discount), 0)")} AS discount
              FROM sales s
              LEFT JOIN (SELECT original_sale_id, {dialect.AsLong("SUM(total_amount)")} AS refunded FROM returns GROUP BY original_sale_id) r
                ON r.original_sale_id = s.id
             WHERE s.tenant_id=@TenantId AND s.status IN ('Completed','PartiallyRefunded','Refunded')
               AND s.completed_at >= @From AND s.completed_at < @To
            """));

        // Groups discount rows per rule. orders counts discount rows, revenue sums each joined
        // sale's grand_total, and MAX(rule_name) picks one name when rows for a rule carry
        // different names. Rules are sorted by revenue, highest first.
        var byRule = (await conn.QueryAsync<RuleRow>(Query($"""
            SELECT d.rule_id, MAX(d.rule_name) AS rule_name,
                   {dialect.AsLong("COUNT(DISTINCT d.cari_id)")} AS customers,
                   {dialect.AsLong("COUNT(*)")} AS orders,
                   {dialect.AsLong("COALESCE(SUM(s.grand_total), 0)")} AS revenue,
                   {dialect.AsLong("COALESCE(SUM(d.discount_amount), 0)")} AS discount
              FROM sale_pro_cari_discounts d
              JOIN sales s ON s.id = d.sale_id
             WHERE d.tenant_id=@TenantId AND s.status IN ('Completed','PartiallyRefunded','Refunded')
               AND s.completed_at >= @From AND s.completed_at < @To
             GROUP BY d.rule_id
             ORDER BY revenue DESC
            """))).ToList();

        // Per-customer ledger totals feed both top lists below. MAX collapses name and phone to
        // one value per customer, and customers without a cari_hesap row are kept with nulls.
        var customers = (await conn.QueryAsync<CustomerRow>(Query($"""
            SELECT l.cari_id, MAX(c.unvan) AS unvan, MAX(c.telefon) AS telefon,
                   {dialect.AsLong("COALESCE(SUM(l.order_delta), 0)")} AS orders,
                   {dialect.AsLong("COALESCE(SUM(l.spend_delta), 0)")} AS revenue,
                   {dialect.AsLong("COALESCE(SUM(l.discount_delta), 0)")} AS discount
              FROM pro_cari_ledger l
              LEFT JOIN cari_hesap c ON c.id = l.cari_id AND c.tenant_id = l.tenant_id
             WHERE l.tenant_id=@TenantId AND l.event_type <> 'MANUAL_ADJUSTMENT' AND l.occurred_at >= @From AND l.occurred_at < @To
             GROUP BY l.cari_id
            """))).ToList();

        // Non-Pro figures are overall minus Pro, clamped at zero because the two come from
        // different tables and can disagree: overall revenue 5000 against Pro revenue 5200 gives
        // 0, not -200.
        var nonPro = Math.Max(0L, all.revenue - pro.revenue);
        var nonProOrders = Math.Max(0L, all.orders - pro.orders);
        // averageOrder uses integer division and truncates (1000 over 3 orders gives 333), and
        // zero orders give 0. Top lists break ties by ordinal cari_id, and topByDiscount leaves
        // out customers whose discount is zero or negative.
        return new
        {
            from = periodFrom,
            to = periodTo,
            customers = counts.total_pro,
            activeCustomers = counts.active_pro,
            proCustomerSales = new { orders = pro.orders, revenue = pro.revenue, discount = pro.discount, averageOrder = pro.orders > 0 ? pro.revenue / pro.orders : 0 },
            nonProCustomerSales = new { orders = nonProOrders, revenue = nonPro, averageOrder = nonProOrders > 0 ? nonPro / nonProOrders : 0 },
            byRule = byRule.Select(r => new { rule_id = r.rule_id, r.rule_name, r.customers, r.orders, r.revenue, r.discount }),
            topByRevenue = customers.OrderByDescending(c => c.revenue).ThenBy(c => c.cari_id, StringComparer.Ordinal)
                .Take(TopLimit).Select(Customer),
            topByDiscount = customers.Where(c => c.discount > 0).OrderByDescending(c => c.discount).ThenBy(c => c.cari_id, StringComparer.Ordinal)
                .Take(TopLimit).Select(Customer)
        };
    }

    /// <summary>
    /// A missing start defaults to the start of the current month in the clock's local zone. A
    /// missing end defaults to now plus one second, so events in the current second still fall
    /// inside the exclusive upper bound. Both are converted to UTC, and equal or inverted bounds
    /// return false.
    /// </summary>
    private static bool TryPeriod(DateTimeOffset? from, DateTimeOffset? to, TimeProvider clock,
        out DateTimeOffset periodFrom, out DateTimeOffset periodTo)
    {
        var now = clock.GetUtcNow();
        periodFrom = (from ?? ProCariStatsWindow.StartOfMonth(now, clock.LocalTimeZone)).ToUniversalTime();
        periodTo = (to ?? now.AddSeconds(1)).ToUniversalTime();
        return periodTo > periodFrom;
    }

    /// <summary>
    /// The fixed code INVALID_PERIOD lets clients detect this error without reading the Turkish
    /// message.
    /// </summary>
    private static IResult InvalidPeriod() =>
        Results.BadRequest(new { error = "Dönem bitişi başlangıçtan sonra olmalıdır.", code = "INVALID_PERIOD" });

    /// <summary>
    /// Shared shape for both top-customer lists; the id is trimmed as in the sales and adjustment
    /// lists.
    /// </summary>
    private static object Customer(CustomerRow c) => new
    {
        cari_id = c.cari_id.Trim(),
        c.unvan,
        c.telefon,
        c.orders,
        c.revenue,
        c.discount
    };

    /// <summary>
    /// Blank input and invalid JSON both give null. Clone copies the root element so it stays valid
    /// apart from the parsed document.
    /// </summary>
    private static JsonElement? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonDocument.Parse(json).RootElement.Clone(); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns a value only when the element is a JSON object and the named property holds an
    /// integer that fits in a long; a missing property or a value such as 12.5 gives null.
    /// </summary>
    private static long? Long(JsonElement? e, string name)
        => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : null;

    /// <summary>
    /// Only string-valued properties count; a missing property or a value of another kind gives
    /// null.
    /// </summary>
    private static string? Text(JsonElement? e, string name)
        => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Dapper maps result columns to these row types by name, so the snake_case members must match
    /// the SQL aliases exactly, and the records are filled through their constructors.
    /// </summary>
    private sealed record CountRow(long total_pro, long active_pro);
    private sealed record TotalsRow(long orders, long revenue, long discount);
    private sealed class RuleRow { public string rule_id { get; set; } = ""; public string rule_name { get; set; } = ""; public long customers { get; set; } public long orders { get; set; } public long revenue { get; set; } public long discount { get; set; } }
    private sealed class CustomerRow { public string cari_id { get; set; } = ""; public string? unvan { get; set; } public string? telefon { get; set; } public long orders { get; set; } public long revenue { get; set; } public long discount { get; set; } }
    private sealed class LedgerDayRow { public string occurred_at { get; set; } = ""; public long order_delta { get; set; } public long spend_delta { get; set; } public long discount_delta { get; set; } }
    /// <summary>
    /// cari_id, override_kind and the other non-nullable strings default to empty, while unvan and
    /// override_reason can be null because of LEFT JOINs or empty columns.
    /// </summary>
    private sealed class SaleRow { public string sale_id { get; set; } = ""; public string document_no { get; set; } = ""; public string? completed_at { get; set; } public string status { get; set; } = ""; public long grand_total { get; set; } public string sale_channel { get; set; } = ""; public string cari_id { get; set; } = ""; public string? unvan { get; set; } public string rule_name { get; set; } = ""; public string discount_type { get; set; } = ""; public long applied_value { get; set; } public long discount_amount { get; set; } public long calculated_amount { get; set; } public long order_number { get; set; } public string override_kind { get; set; } = ""; public string? override_reason { get; set; } }
    private sealed class AuditRow { public string created_at { get; set; } = ""; public string entity_type { get; set; } = ""; public string entity_id { get; set; } = ""; public string? user_id { get; set; } public string? full_name { get; set; } public string? old_value { get; set; } public string? new_value { get; set; } }
    private sealed class AdjustmentRow { public string occurred_at { get; set; } = ""; public string cari_id { get; set; } = ""; public string? unvan { get; set; } public long order_delta { get; set; } public long spend_delta { get; set; } public string? reason { get; set; } public string? full_name { get; set; } }
}
