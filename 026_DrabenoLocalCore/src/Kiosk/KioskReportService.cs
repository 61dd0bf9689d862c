/*
 * Builds a kiosk sales and session report for one tenant and branch over an inclusive range of
 * calendar days, optionally narrowed to one terminal. SummaryAsync turns the day range into UTC
 * bounds using a fixed +03:00 offset. It reads kiosk sessions by start time, completed
 * kiosk-channel sales by completion time, and the lines of those sales with their modifier prices.
 * It then combines them in memory into totals, rates in basis points, average durations,
 * breakdowns and fixed explanatory notes. Timestamps come back as dialect-formatted text and are
 * parsed by the static helpers at the end.
 */
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>Kiosk raporu — yalnız kiosk terminalleri; kioskersa izinli ürün/maliyet YOK, Notes ile açıklanır.</summary>
public sealed class KioskReportService
{
    /// <summary>
    /// Both are set only by the constructor; the dialect supplies the SQL fragments for timestamp
    /// text conversion and long casts so the same queries run on each supported database.
    /// </summary>
    private readonly IDbConnectionFactory _factory; private readonly SqlDialect _dialect;
    public KioskReportService(IDbConnectionFactory factory, SqlDialect dialect) { _factory = factory; _dialect = dialect; }

    /// <summary>
    /// Money fields ending in Minor are integer minor units, and fields ending in Bp are basis
    /// points, so 10000 means 100%. From and To are echoed back as yyyy-MM-dd after defaulting and
    /// swapping.
    /// </summary>
    public sealed record Summary(string From, string To, string? TerminalId,
        long SessionsStarted, long SessionsWithCart, long OrdersCompleted, long OrdersCancelled, long OrdersExpired,
        long AbandonedCarts, long AbandonedCartTotalMinor, long PaymentAttempts, long Declines, long ErrorSessions,
        long RevenueMinor, long AverageBasketMinor,
        long ConversionBp, long DeclineRateBp, long AverageSessionSeconds, long AverageCheckoutSeconds,
        long ModifierRevenueMinor, long BundleOrders, long BundleDiscountMinor,
        IReadOnlyList<ServiceModeRow> ByServiceMode,
        IReadOnlyList<HourRow> ByHour, IReadOnlyList<TerminalRow> ByTerminal, IReadOnlyList<ProductRow> TopProducts,
        IReadOnlyList<string> Notes);
    public sealed record ServiceModeRow(string ServiceMode, long Orders, long RevenueMinor);
    public sealed record HourRow(int Hour, long Sessions, long Orders, long RevenueMinor);
    public sealed record TerminalRow(string TerminalId, string TerminalName, long Sessions, long Orders, long RevenueMinor);
    public sealed record ProductRow(string ProductId, string ProductName, long Quantity, long RevenueMinor);

    /// <summary>
    /// Dapper mapping target for kiosk_sessions; the column aliases in the query must match these
    /// property names exactly. The three timestamp columns arrive as text and are parsed later with
    /// Parse.
    /// </summary>
    private sealed class SessionRow
    {
        public string Id { get; set; } = ""; public string TerminalId { get; set; } = "";
        public string State { get; set; } = ""; public string? ServiceMode { get; set; }
        public long CartTotalMinor { get; set; }
        public long ItemCount { get; set; }
        public long PaymentAttemptCount { get; set; }
        public long DeclineCount { get; set; }
        public string? LastErrorCode { get; set; }
        public string? StartedAtText { get; set; }
        public string? CheckoutStartedAtText { get; set; }
        public string? EndedAtText { get; set; }
    }
    /// <summary>
    /// One completed kiosk sale. GrandTotal feeds revenue, and CompletedAtText feeds the hourly
    /// breakdown.
    /// </summary>
    private sealed class SaleRow
    {
        public string Id { get; set; } = ""; public string TerminalId { get; set; } = "";
        public string? ServiceMode { get; set; }
        public long GrandTotal { get; set; }
        public string? CompletedAtText { get; set; }
    }
    /// <summary>
    /// One sale line. ModifierMinor is the per-line sum of modifier count times price delta,
    /// computed in SQL, and is 0 when the line has no modifiers.
    /// </summary>
    private sealed class LineRow
    {
        public string SaleId { get; set; } = "";
        public string ProductId { get; set; } = ""; public string ProductName { get; set; } = "";
        public long Quantity { get; set; }
        public long LineTotal { get; set; }
        public long DiscountAmount { get; set; }
        public string? BundleGroupId { get; set; }
        public long ModifierMinor { get; set; }
    }

    /// <summary>
    /// Runs four queries on one open connection: sessions, sales, lines and terminal names.
    /// Everything else is computed from those lists. Sessions and sales are filtered independently,
    /// so a sale may count while its session started outside the range.
    /// </summary>
    public async Task<Summary> SummaryAsync(AuthenticatedScope scope, string? from, string? to, string? terminalId, CancellationToken ct)
    {
        // Takvim günleri Ana saat dilimi (Europe/Istanbul, UTC+3, DST yok). Yerel SQLite saatine güvenilmez
        // — raporun ana günü sunucunun sistem saatine kayardı; sınırlar açık hesaplanır.
        var today = DateTimeOffset.UtcNow.ToOffset(Istanbul).Date;
        // An absent or malformed date falls back to today, and a missing end falls back to the
        // start, giving a single-day report.
        var fromDate = ParseDate(from) ?? today; var toDate = ParseDate(to) ?? fromDate;
        if (toDate < fromDate) (fromDate, toDate) = (toDate, fromDate);
        // The range is inclusive, so a difference of 92 days (93 calendar days) still passes,
        // while 93 days is rejected with HTTP 400.
        if ((toDate - fromDate).TotalDays > 92) throw new KioskValidationException("KIOSK_REPORT_RANGE", "En fazla 92 günlük aralık.", 400);
        // Example: a single day starts at local midnight, 00:00+03:00, which is 21:00 UTC of the
        // previous day. It ends 24 hours later because end uses the following day's midnight as an
        // exclusive bound.
        var start = new DateTimeOffset(fromDate, Istanbul).ToUniversalTime();
        var end = new DateTimeOffset(toDate.AddDays(1), Istanbul).ToUniversalTime();   // bitiş dahil
        // A blank terminal id means all terminals. Otherwise it is trimmed and echoed in the
        // result.
        var tid = string.IsNullOrWhiteSpace(terminalId) ? null : terminalId.Trim();
        using var conn = _factory.Create();
        conn.Open();
        var bindings = new
        {
            TenantId = scope.TenantId, BranchId = scope.BranchId, TerminalId = tid,
            Start = start, End = end, Channel = "kiosk"
        };
        // The terminal filter is spliced in only when an id is given, so @TerminalId is unused
        // otherwise. The same fragment serves both the sessions and sales queries.
        var tf = tid is null ? "" : "AND terminal_id=@TerminalId";

        var sessions = (await conn.QueryAsync<SessionRow>(new CommandDefinition(
            $"SELECT id AS \"Id\", terminal_id AS \"TerminalId\", state AS \"State\", service_mode AS \"ServiceMode\",\r\n" +
            $"       cart_total_minor AS \"CartTotalMinor\", item_count AS \"ItemCount\", payment_attempt_count AS \"PaymentAttemptCount\",\r\n" +
            $"       decline_count AS \"DeclineCount\", last_error_code AS \"LastErrorCode\",\r\n" +
            $"       {_dialect.TimestampAsText("started_at")} AS \"StartedAtText\",\r\n" +
            $"       {_dialect.TimestampAsText("checkout_started_at")} AS \"CheckoutStartedAtText\",\r\n" +
            $"       {_dialect.TimestampAsText("ended_at")} AS \"EndedAtText\"\r\n" +
            $"  FROM kiosk_sessions\r\n" +
            $" WHERE tenant_id=@TenantId AND branch_id=@BranchId {tf}\r\n" +
            $"   AND started_at >= {_dialect.TimestampFromText("@Start")} AND started_at < {_dialect.TimestampFromText("@End")}", bindings, cancellationToken: ct))).ToList();

        // Satışlar tamamlanma tarihine göre (iade düşülmez — kiosk iadesi kasadan yapılır, Gün Sonu'nda görünür).
        var sales = (await conn.QueryAsync<SaleRow>(new CommandDefinition(
            $"SELECT id AS \"Id\", terminal_id AS \"TerminalId\", service_mode AS \"ServiceMode\", grand_total AS \"GrandTotal\",\r\n" +
            $"       {_dialect.TimestampAsText("completed_at")} AS \"CompletedAtText\"\r\n" +
            $"  FROM sales\r\n" +
            $" WHERE tenant_id=@TenantId AND branch_id=@BranchId {tf} AND sale_channel=@Channel AND status='Completed'\r\n" +
            $"   AND completed_at >= {_dialect.TimestampFromText("@Start")} AND completed_at < {_dialect.TimestampFromText("@End")}", bindings, cancellationToken: ct))).ToList();

        // The lines query is skipped when there are no sales, avoiding an empty IN list. Dapper
        // expands @SaleIds into one parameter per sale id.
        var lines = sales.Count == 0 ? new List<LineRow>() : (await conn.QueryAsync<LineRow>(new CommandDefinition(
            "SELECT sl.sale_id AS \"SaleId\", sl.product_id AS \"ProductId\", sl.product_name AS \"ProductName\", sl.quantity AS \"Quantity\",\r\n" +
            "       sl.line_total AS \"LineTotal\", sl.discount_amount AS \"DiscountAmount\", sl.bundle_group_id AS \"BundleGroupId\",\r\n" +
            "       " + _dialect.AsLong("COALESCE((SELECT SUM(slm.count * COALESCE(o.price_delta, 0)) FROM sale_line_modifiers slm LEFT JOIN restaurant_modifier_options o ON o.id = slm.option_id WHERE slm.sale_line_id = sl.id), 0)") + " AS \"ModifierMinor\"\r\n" +
            "  FROM sale_lines sl\r\n" +
            " WHERE sl.sale_id IN @SaleIds", new { SaleIds = sales.Select(s => s.Id).ToArray() }, cancellationToken: ct))).ToList();

        // Terminal adları (dağılımda terminal adını göstermek için).
        var terminalNames = (await conn.QueryAsync<(string Id, string Name)>(new CommandDefinition(
            "SELECT id, name FROM terminals WHERE tenant_id=@TenantId AND terminal_kind=@Kind", new { TenantId = scope.TenantId, Kind = "KIOSK" }, cancellationToken: ct)))
            .ToDictionary(t => t.Id, t => t.Name, StringComparer.Ordinal);

        // --- Özet ---
        var completedStates = new HashSet<string>(StringComparer.Ordinal) { "COMPLETED", "ORDER_CREATED", "PAYMENT_SUCCESS" };
        // Orders come from completed sales, not from session states. Conversion can therefore
        // exceed 100% when sales outnumber sessions started in the range.
        var ordersReal = sales.Count;                                 // gerçek sipariş = tamamlanan satış
        var revenue = sales.Sum(s => s.GrandTotal);
        var started = sessions.Count;
        var withCart = sessions.Count(s => s.ItemCount > 0);
        var cancelled = sessions.Count(s => s.State == "CANCELLED");
        var expired = sessions.Count(s => s.State == "EXPIRED");
        // An abandoned cart is a cancelled or expired session that held at least one item. Its
        // cart totals give AbandonedCartTotalMinor.
        var abandoned = sessions.Where(s => s.State == "CANCELLED" || s.State == "EXPIRED").Where(s => s.ItemCount > 0).ToList();
        var attempts = sessions.Sum(s => s.PaymentAttemptCount);
        var declines = sessions.Sum(s => s.DeclineCount);
        // Any non-empty last error code marks the session, whatever its final state.
        var errorSessions = sessions.Count(s => !string.IsNullOrEmpty(s.LastErrorCode));
        // Durations are only taken from sessions in a completed state. Pairs with a missing
        // timestamp or a negative span are dropped before averaging.
        var sessionDurations = sessions.Where(s => completedStates.Contains(s.State))
            .Select(s => Seconds(s.StartedAtText, s.EndedAtText))
            .Where(x => x.HasValue && x.Value >= 0).Select(x => x!.Value).ToList();
        // Checkout time runs from checkout start to session end, under the same filters as session
        // duration.
        var checkoutDurations = sessions.Where(s => completedStates.Contains(s.State))
            .Select(s => Seconds(s.CheckoutStartedAtText, s.EndedAtText))
            .Where(x => x.HasValue && x.Value >= 0).Select(x => x!.Value).ToList();
        // Paket grup satırları: aynı grubun çok satırı tek sayılır; indirim grup başına tek kez.
        var bundleGroups = lines.Where(l => l.BundleGroupId is not null).Select(l => l.SaleId + "|" + l.BundleGroupId).Distinct().Count();
        // Sums the discount on every line that belongs to a bundle group.
        var bundleDiscount = lines.Where(l => l.BundleGroupId is not null).Sum(l => l.DiscountAmount);
        // The modifier amount is multiplied by Quantity / 1000 using integer division, with a
        // floor of 1. A Quantity of 3000 gives ×3, while 500 or 1500 gives ×1.
        var modifierRevenue = lines.Sum(l => l.ModifierMinor * Math.Max(1L, l.Quantity / 1000L));

        // These notes travel with every summary so the consumer can explain what the figures
        // include.
        var notes = new List<string>
        {
            "Ciro: kiosk kanalı, tamamlanmış satışlar (iade düşülmez — kiosk iadesi kasadan yapılır, Gün Sonu'nda görünür).",
            "Dönüşüm = tamamlanan sipariş / başlatılan oturum. Terk edilen sepet = iptal/süresi dolan ve ürünlü oturum.",
            "Menü indirimi satır indirimidir; aynı satırda Happy Hour varsa ikisi birlikte sayılır. Upsell geliri v1'de izlenmez."
        };

        // --- Dağılımlar ---
        var byMode = sales.GroupBy(s => s.ServiceMode ?? "UNKNOWN", StringComparer.Ordinal)
            .Select(g => new ServiceModeRow(g.Key, g.Count(), g.Sum(x => x.GrandTotal))).OrderByDescending(x => x.RevenueMinor).ToList();
        // Produces 24 hour slots in +03:00 and keeps only those with a session or an order. Rows
        // whose timestamp is missing get hour -1 and fall in no slot.
        var byHour = Enumerable.Range(0, 24).Select(h => new HourRow(h,
            sessions.Count(s => HourOf(s.StartedAtText) == h),
            sales.Count(s => HourOf(s.CompletedAtText) == h),
            sales.Where(s => HourOf(s.CompletedAtText) == h).Sum(s => s.GrandTotal))).Where(r => r.Sessions > 0 || r.Orders > 0).ToList();
        // Covers terminals seen in either sessions or sales. A terminal with no name in the KIOSK
        // lookup shows its id as its name.
        var byTerminal = sessions.Select(s => s.TerminalId).Concat(sales.Select(s => s.TerminalId)).Distinct().Select(tid2 => new TerminalRow(
            tid2, terminalNames.GetValueOrDefault(tid2, tid2),
            sessions.Count(s => s.TerminalId == tid2), sales.Count(s => s.TerminalId == tid2),
            sales.Where(s => s.TerminalId == tid2).Sum(s => s.GrandTotal))).OrderByDescending(t => t.RevenueMinor).ToList();
        // Groups by id and name together, so a product recorded under two names forms two rows.
        // Only the 10 with the highest line totals are kept.
        var topProducts = lines.GroupBy(l => (l.ProductId, l.ProductName))
            .Select(g => new ProductRow(g.Key.ProductId, g.Key.ProductName, g.Sum(x => x.Quantity), g.Sum(x => x.LineTotal)))
            .OrderByDescending(x => x.RevenueMinor).Take(10).ToList();

        // Averages and rates return 0 on a zero denominator. Example: 12 orders from 40 sessions
        // gives ConversionBp 3000, and 3 declines in 8 attempts gives 3750. Integer division
        // truncates both.
        return new Summary(
            fromDate.ToString("yyyy-MM-dd"), toDate.ToString("yyyy-MM-dd"), tid,
            sessions.Count, withCart, ordersReal, cancelled, expired, abandoned.Count, abandoned.Sum(s => s.CartTotalMinor),
            attempts, declines, errorSessions, revenue,
            ordersReal == 0 ? 0 : revenue / ordersReal,
            sessions.Count == 0 ? 0 : ordersReal * 10000 / sessions.Count,
            attempts == 0 ? 0 : declines * 10000L / attempts,
            sessionDurations.Count == 0 ? 0 : (long)sessionDurations.Average(),
            checkoutDurations.Count == 0 ? 0 : (long)checkoutDurations.Average(),
            modifierRevenue, bundleGroups, bundleDiscount,
            byMode, byHour, byTerminal, topProducts, notes);
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form, and returns null for null or malformed input so the
    /// caller's defaults apply.
    /// </summary>
    private static DateTime? ParseDate(string? s) => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    /// <summary>
    /// Empty text gives null, while non-empty text that cannot be parsed throws. Text with no
    /// offset takes the machine's local offset, per DateTimeOffset.Parse.
    /// </summary>
    private static DateTimeOffset? Parse(string? s) => string.IsNullOrEmpty(s) ? null : DateTimeOffset.Parse(s, CultureInfo.InvariantCulture).ToUniversalTime();
    /// <summary>
    /// Returns null if either end is missing. Fractional seconds are truncated toward zero.
    /// </summary>
    private static long? Seconds(string? from, string? to) { var a = Parse(from); var b = Parse(to); return a.HasValue && b.HasValue ? (long)(b.Value - a.Value).TotalSeconds : null; }
    // Saatlik dağılım takvim günüyle hizalı: zaman damgası UTC tutulur, günün saati Ana saat diliminden okunur.
    private static readonly TimeSpan Istanbul = TimeSpan.FromHours(3);
    /// <summary>
    /// Returns -1 for a missing timestamp, which matches no slot in byHour.
    /// </summary>
    private static int HourOf(string? text) { var d = Parse(text); return d is null ? -1 : d.Value.ToOffset(Istanbul).Hour; }
}
