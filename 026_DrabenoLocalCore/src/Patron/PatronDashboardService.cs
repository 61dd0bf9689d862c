/*
 * Builds an owner dashboard summary for one tenant and branch by running a series of aggregate SQL
 * queries over one open connection and combining the results in memory. GetSummaryAsync first
 * reads the branch's business-day window, and ResolveWindow turns the requested range key into a
 * current and a previous UTC window that every time-bounded query then uses. Refunds come from two
 * UNION ALL ledgers, one row per receipt and one row per payment leg, and are subtracted from
 * gross sales and payment totals so the figures come out net. Shift cash figures ignore the date
 * range and cover only currently open shifts. Stock counts and value come from
 * GetStockSummaryAsync, which keeps one row per tenant and branch in a concurrent dictionary that
 * all calls on the instance share.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.DayEnd;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Features.Reports.Queries;

namespace Drabeno.LocalCore.Patron;

public sealed class PatronDashboardService : IPatronDashboardService
{
    /// <summary>
    /// A cached stock row is reused while the time since its stamp is under 60 seconds, so stock
    /// figures can trail the database by up to a minute.
    /// </summary>
    internal static readonly TimeSpan StockSummaryTtl = TimeSpan.FromSeconds(60);

    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;
    private readonly SqlDialect _dialect;

    /// <summary>
    /// Entries are added or overwritten on refresh, and nothing in this class removes them. Two
    /// requests that miss at the same moment both query the database, and the later write wins.
    /// </summary>
    private readonly ConcurrentDictionary<(string TenantId, string BranchId), (DateTimeOffset Stamp, StockSummaryRow Row)> _stockCache = new();

    public PatronDashboardService(IDbConnectionFactory factory, TimeProvider clock, SqlDialect dialect)
    {
        _factory = factory;
        _clock = clock;
        _dialect = dialect;
    }

    internal const string LowStockPredicateSql =
        "(p.critical_stock > 0\r\n" +
        "   AND EXISTS (SELECT 1 FROM stock_snapshots lss\r\n" +
        "                WHERE lss.tenant_id=p.tenant_id AND lss.branch_id=@BranchId AND lss.product_id=p.id)\r\n" +
        "   AND COALESCE((SELECT SUM(lss.quantity) FROM stock_snapshots lss\r\n" +
        "                  WHERE lss.tenant_id=p.tenant_id AND lss.branch_id=@BranchId AND lss.product_id=p.id), 0)\r\n" +
        "       <= p.critical_stock)";

    // Refunds at receipt level: one row per return or quick refund.
    private const string RefundReceiptLedgerSql =
        "(SELECT r.id AS refund_id, 'RECEIPT' AS kind, r.tenant_id AS tenant_id, r.branch_id AS branch_id,\r\n" +
        "        r.terminal_id AS terminal_id, r.performed_by AS user_id, r.original_sale_id AS original_sale_id,\r\n" +
        "        r.total_amount AS amount, r.created_at AS created_at\r\n" +
        "   FROM returns r\r\n" +
        " UNION ALL\r\n" +
        " SELECT q.id, 'QUICK', q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.amount, q.created_at\r\n" +
        "   FROM quick_refunds q)";

    // Refunds at payment level: one row per refunded payment leg.
    private const string RefundPaymentLedgerSql =
        "(SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,\r\n" +
        "        r.performed_by AS user_id, r.original_sale_id AS original_sale_id, rp.method AS method, rp.amount AS amount,\r\n" +
        "        rp.sale_payment_id AS sale_payment_id, r.created_at AS created_at\r\n" +
        "   FROM return_payments rp\r\n" +
        "   JOIN returns r ON r.id = rp.return_id\r\n" +
        " UNION ALL\r\n" +
        " SELECT q.id, q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.method, q.amount, NULL, q.created_at\r\n" +
        "   FROM quick_refunds q)";

    /// <summary>
    /// Net value of a payment leg: tendered amount minus change minus refunds the query has joined
    /// as odr. For example, 10000 - 0 - 2500 gives 7500. The enclosing query must supply both the
    /// sp alias and an odr row source.
    /// </summary>
    private const string OdenmezAmountSql = "(sp.amount - sp.change_given - COALESCE(odr.RefundedMinor, 0))";

    private const string SaleInWindowSql =
        "s.tenant_id=@TenantId AND s.branch_id=@BranchId\r\n" +
        "   AND s.status IN ('Completed','Refunded','PartiallyRefunded')\r\n" +
        "   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc";

    /// <summary>
    /// Every query runs one after another on the same connection with no transaction. The window
    /// must be resolved before any of them runs, because every time-bounded query takes its bounds
    /// from it.
    /// </summary>
    public async Task<PatronDashboardSummary> GetSummaryAsync(AuthenticatedScope scope, PatronRangeRequest range, CancellationToken ct)
    {
        var tz = ResolveIstanbulTimeZone();
        using var conn = _factory.Create();
        conn.Open();

        // The result may be null; ResolveWindow then uses only the civil calendar in the Istanbul
        // zone.
        var dayEnd = await DayEndSettingsStore.ResolveWindowAsync(conn, tx: null, _dialect, scope.BranchId, _clock.GetUtcNow(), ct);
        var (curFrom, curTo, prevFrom, prevTo) = ResolveWindow(range, _clock.GetUtcNow(), tz, dayEnd);

        // ScanFrom is the earlier of the two window starts, so one scan up to CurTo covers both
        // windows and the CASE expressions split them. Current-window sums then only need
        // completed_at >= @CurFrom, because the WHERE clause already caps rows at @CurTo.
        var windowParams = new
        {
            scope.TenantId,
            scope.BranchId,
            CurFrom = curFrom,
            CurTo = curTo,
            PrevFrom = prevFrom,
            PrevTo = prevTo,
            ScanFrom = prevFrom < curFrom ? prevFrom : curFrom,
        };

        // ReturnedTxCount counts only sales with status 'Refunded', not partial refunds. VoidCount
        // counts cancelled sales except those whose cancel_kind is PaymentFailed; a null
        // cancel_kind is treated as 'User' and therefore counted. Cancelled sales are found by
        // completed_at, like every other row here.
        var sales = await conn.QuerySingleAsync<SalesAggRow>(new CommandDefinition($"""
            SELECT COALESCE({_dialect.AsLong("SUM(CASE WHEN s.completed_at >= @CurFrom AND s.status IN ('Completed','Refunded','PartiallyRefunded') THEN s.grand_total ELSE 0 END)")},0) AS CurrentSales,
                   COALESCE({_dialect.AsLong("SUM(CASE WHEN s.completed_at >= @PrevFrom AND s.completed_at < @PrevTo AND s.status IN ('Completed','Refunded','PartiallyRefunded') THEN s.grand_total ELSE 0 END)")},0) AS PreviousSales,
                   COUNT(CASE WHEN s.completed_at >= @CurFrom AND s.status IN ('Completed','Refunded','PartiallyRefunded') THEN 1 END) AS TxCount,
                   COUNT(CASE WHEN s.completed_at >= @CurFrom AND s.status='Refunded' THEN 1 END) AS ReturnedTxCount,
                   COUNT(CASE WHEN s.completed_at >= @CurFrom AND s.status='Cancelled'
                               AND COALESCE(s.cancel_kind,'User') <> 'PaymentFailed' THEN 1 END) AS VoidCount
              FROM sales s
             WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId
               AND s.completed_at >= @ScanFrom AND s.completed_at < @CurTo
            """, windowParams, cancellationToken: ct));

        // Refunds are bucketed by their own created_at, not by the original sale's time. A refund
        // made today against yesterday's sale therefore lowers today's figure.
        var refundTotals = await conn.QuerySingleAsync<RefundAggRow>(new CommandDefinition($"""
            SELECT COALESCE({_dialect.AsLong("SUM(CASE WHEN x.created_at >= @CurFrom THEN x.amount ELSE 0 END)")},0) AS CurrentReturns,
                   COALESCE({_dialect.AsLong("SUM(CASE WHEN x.created_at >= @PrevFrom AND x.created_at < @PrevTo THEN x.amount ELSE 0 END)")},0) AS PreviousReturns
              FROM {RefundReceiptLedgerSql} x
             WHERE x.tenant_id=@TenantId AND x.branch_id=@BranchId
               AND x.created_at >= @ScanFrom AND x.created_at < @CurTo
            """, windowParams, cancellationToken: ct));

        // Net sales, for example 50000 gross minus 5000 refunded gives 45000. The previous window
        // is netted the same way so the two stay comparable.
        var currentSales = sales.CurrentSales - refundTotals.CurrentReturns;
        var previousSales = sales.PreviousSales - refundTotals.PreviousReturns;
        var txCount = sales.TxCount;
        var voidCount = sales.VoidCount;

        // Gross takings per method and kod in the current window, with change handed back already
        // removed.
        var grossPaymentRows = (await conn.QueryAsync<PaymentAggRow>(new CommandDefinition($"""
            SELECT sp.method AS Method, sp.payment_method_kod AS Kod,
                   COALESCE({_dialect.AsLong("SUM(sp.amount - sp.change_given)")},0) AS AmountMinor
              FROM sale_payments sp
              JOIN sales s ON s.id = sp.sale_id
             WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId
               AND s.status IN ('Completed','Refunded','PartiallyRefunded')
               AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
             GROUP BY sp.method, sp.payment_method_kod
            """, new { scope.TenantId, scope.BranchId, FromUtc = curFrom, ToUtc = curTo }, cancellationToken: ct))).AsList();

        // The LEFT JOIN is needed because quick-refund rows carry a NULL sale_payment_id. For
        // those rows OriginalMethod and OriginalKod come back null.
        var refundPaymentRows = (await conn.QueryAsync<RefundPaymentAggRow>(new CommandDefinition($"""
            SELECT x.method AS Method, osp.method AS OriginalMethod, osp.payment_method_kod AS OriginalKod,
                   COALESCE({_dialect.AsLong("SUM(x.amount)")},0) AS AmountMinor
              FROM {RefundPaymentLedgerSql} x
              LEFT JOIN sale_payments osp ON osp.id = x.sale_payment_id
             WHERE x.tenant_id=@TenantId AND x.branch_id=@BranchId
               AND x.created_at >= @FromUtc AND x.created_at < @ToUtc
             GROUP BY x.method, osp.method, osp.payment_method_kod
            """, new { scope.TenantId, scope.BranchId, FromUtc = curFrom, ToUtc = curTo }, cancellationToken: ct))).AsList();

        // Refund legs are negated so that summing a method's legs gives its net amount.
        var paymentLegs = grossPaymentRows
            .Select(r => new PaymentMethodBreakdown.Leg(r.Method, PaymentMethodBreakdown.SaleKod(r.Method, r.Kod), r.AmountMinor, 0))
            .Concat(refundPaymentRows.Select(r => new PaymentMethodBreakdown.Leg(r.Method, PaymentMethodBreakdown.RefundKod(r.Method, r.OriginalMethod, r.OriginalKod), -r.AmountMinor, 0)))
            .ToList();
        // Collapses legs by method alone, using ordinal comparison, which drops the kod split that
        // methodsByClass keeps.
        var paymentRows = paymentLegs.GroupBy(l => l.Method, StringComparer.Ordinal)
            .Select(g => new PaymentAggRow { Method = g.Key, AmountMinor = g.Sum(l => l.AmountMinor) })
            .ToList();
        var methodNames = await PaymentMethodBreakdown.LoadNamesAsync(conn, tx: null, scope.TenantId, timeoutSeconds: null, ct: ct);
        var methodsByClass = PaymentMethodBreakdown.ByClass(paymentLegs, methodNames);

        // Exact ordinal match. Any method other than CASH, CARD and CREDIT shows up only in the
        // breakdown, not in these three totals.
        long Sum(string method) => paymentRows.Where(r => r.Method == method).Sum(r => r.AmountMinor);

        var cash = Sum("CASH");
        var card = Sum("CARD");
        var credit = Sum("CREDIT");

        // Methods that net to zero are dropped. For example, a 2000 card sale fully refunded to
        // card gives 2000 + -2000 = 0. Ordering is by amount descending, then by method name, so
        // ties keep a stable order.
        var paymentBreakdown = paymentRows.Where(r => r.AmountMinor != 0)
            .OrderByDescending(r => r.AmountMinor).ThenBy(r => r.Method, StringComparer.Ordinal)
            .Select(r => new PatronPaymentLine(r.Method, PaymentTypeNames.DisplayName(r.Method), r.AmountMinor,
                methodsByClass[r.Method]
                    .Where(m => m.AmountMinor != 0)
                    .Select(m => new PatronPaymentMethodLine(m.Kod, m.Name, m.AmountMinor))
                    .ToList()))
            .ToList();
        // This is the receipt-level refund total, the same value that was subtracted from
        // currentSales.
        var returns = refundTotals.CurrentReturns;

        // The count covers sales in the window whose fiscal_status is neither FiscalCompleted nor
        // NotRequired, and refunds never reduce it. The amount subtracts in-window receipt refunds
        // whose original sale is itself unfiscalized. For example, 30000 of such sales with one
        // 4000 refund gives 26000. The inner join to sales drops refund rows that have no matching
        // original sale.
        var unfiscalized = await conn.QuerySingleAsync<UnfiscalizedAggRow>(
            new CommandDefinition(
                $"""
                SELECT (SELECT COUNT(*) FROM sales s
                         WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId
                           AND s.status IN ('Completed','Refunded','PartiallyRefunded')
                           AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
                           AND s.fiscal_status NOT IN ('FiscalCompleted','NotRequired')) AS UnfiscalizedCount,
                       COALESCE((SELECT {_dialect.AsLong("SUM(s.grand_total)")} FROM sales s
                         WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId
                           AND s.status IN ('Completed','Refunded','PartiallyRefunded')
                           AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
                           AND s.fiscal_status NOT IN ('FiscalCompleted','NotRequired')), 0)
                       - COALESCE((SELECT {_dialect.AsLong("SUM(x.amount)")} FROM {RefundReceiptLedgerSql} x
                           JOIN sales os ON os.id = x.original_sale_id
                          WHERE x.tenant_id=@TenantId AND x.branch_id=@BranchId
                            AND x.created_at >= @FromUtc AND x.created_at < @ToUtc
                            AND os.fiscal_status NOT IN ('FiscalCompleted','NotRequired')), 0) AS UnfiscalizedMinor
                """,
                new { scope.TenantId, scope.BranchId, FromUtc = curFrom, ToUtc = curTo },
                cancellationToken: ct));

        // The first UNION branch yields one row per IKRAM leg in the window with a positive net
        // amount and Count 1. The second adds refund rows chosen by OdenmezOrphanRefunds as
        // negative amounts with Count 0, so they lower a person's total without adding to the
        // count. An empty or null person name falls back to the fixed label. The command has a
        // 30-second timeout.
        var odenmezParams = new { scope.TenantId, scope.BranchId, FromUtc = curFrom, ToUtc = curTo };
        var odenmezRows = await Data.SafeListQuery.QueryListSafeAsync<OdenmezAggRow>(conn, new CommandDefinition(
            $"""
            SELECT COALESCE(NULLIF(sp.odenmez_kisi_adi, ''), 'Tanımsız') AS Name, {OdenmezAmountSql} AS AmountMinor, 1 AS Count
              FROM sale_payments sp
              JOIN sales s ON s.id = sp.sale_id
              {EndOfDayQuery.OdenmezRefundsInWindowJoin(_dialect, "x.tenant_id=@TenantId AND x.branch_id=@BranchId AND x.created_at >= @FromUtc AND x.created_at < @ToUtc")}
             WHERE {SaleInWindowSql} AND sp.method='IKRAM' AND {OdenmezAmountSql} > 0
            UNION ALL
            SELECT COALESCE(NULLIF(osp.odenmez_kisi_adi, ''), 'Tanımsız'), 0 - x.amount, 0
              FROM {RefundPaymentLedgerSql} x
              LEFT JOIN sale_payments osp ON osp.id = x.sale_payment_id
             WHERE {EndOfDayQuery.OdenmezOrphanRefunds("x.tenant_id=@TenantId AND x.branch_id=@BranchId AND x.created_at >= @FromUtc AND x.created_at < @ToUtc", SaleInWindowSql)}
            """,
            odenmezParams,
            cancellationToken: ct, commandTimeout: 30));

        // Rows are grouped by name with ordinal comparison. A person whose legs and refunds cancel
        // out, such as 5000 and -5000, is left out. The total passed as OdenmezMinor is summed
        // from this same list.
        var odenmezByPerson = odenmezRows
            .GroupBy(r => r.Name, StringComparer.Ordinal)
            .Select(g => new PatronOdenmezPerson(g.Key, g.Sum(r => r.AmountMinor), g.Sum(r => r.Count)))
            .Where(p => p.AmountMinor != 0)
            .OrderByDescending(p => p.AmountMinor).ThenBy(p => p.Name, StringComparer.Ordinal)
            .ToList();

        // Not limited by the date range. It counts every shift in the branch that is currently
        // Open, along with the opening cash of those shifts.
        var openShifts = await conn.QuerySingleAsync<OpenShiftAggRow>(new CommandDefinition($"""
            SELECT COUNT(*) AS OpenShiftCount,
                   COALESCE({_dialect.AsLong("SUM(opening_cash)")},0) AS OpeningCashMinor
              FROM shifts
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND status='Open'
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

        // Cash taken on sales that belong to open shifts, net of change, regardless of when in the
        // range the sale happened.
        var shiftCashSales = await conn.ExecuteScalarAsync<long>(new CommandDefinition($"""
            SELECT COALESCE({_dialect.AsLong("SUM(sp.amount - sp.change_given)")},0)
              FROM sale_payments sp
              JOIN sales s ON s.id = sp.sale_id
              JOIN shifts sh ON sh.id = s.shift_id
             WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId AND sh.status='Open'
               AND sp.method='CASH' AND s.status IN ('Completed','Refunded','PartiallyRefunded')
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

        // Cash refunds that RefundLedger.ShiftCovers assigns to an open shift. They are subtracted
        // from the expected drawer cash.
        var shiftCashRefunds = await conn.ExecuteScalarAsync<long>(new CommandDefinition($"""
            SELECT COALESCE({_dialect.AsLong("SUM(x.amount)")},0)
              FROM {RefundPaymentLedgerSql} x
              JOIN shifts sh ON {RefundLedger.ShiftCovers("sh", "x")}
             WHERE x.tenant_id=@TenantId AND x.branch_id=@BranchId AND sh.status='Open'
               AND x.method='CASH'
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

        // Only MANUEL moves on NAKIT_KASA accounts tied to open shifts count here. GIRIS amounts
        // sum into CashInMinor and CIKIS amounts sum into CashOutMinor.
        var shiftCashMoves = await conn.QuerySingleAsync<CashMoveAggRow>(new CommandDefinition(
            "SELECT COALESCE(" + _dialect.AsLong("SUM(CASE WHEN kh.yon='GIRIS' THEN kh.tutar_kurus ELSE 0 END)") + ",0) AS CashInMinor," +
            "       COALESCE(" + _dialect.AsLong("SUM(CASE WHEN kh.yon='CIKIS' THEN kh.tutar_kurus ELSE 0 END)") + ",0) AS CashOutMinor" +
            "  FROM kasa_hareket kh" +
            "  JOIN kasa_hesap ka ON ka.id = kh.kasa_hesap_id" +
            "  JOIN shifts sh ON sh.id = kh.shift_id" +
            " WHERE ka.tenant_id=@TenantId AND ka.branch_id=@BranchId AND ka.tip='NAKIT_KASA'" +
            "   AND kh.hareket_tipi='MANUEL' AND sh.status='Open'",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

        // Expected drawer cash. For example, opening 10000 + sales 40000 - refunds 3000 + in 2000
        // - out 5000 gives 44000.
        var expectedCash = openShifts.OpeningCashMinor + shiftCashSales - shiftCashRefunds
            + shiftCashMoves.CashInMinor - shiftCashMoves.CashOutMinor;

        // May come from the per-branch cache, so stock figures can be up to StockSummaryTtl older
        // than the sales figures.
        var stock = await GetStockSummaryAsync(conn, scope, ct);
        var lowStockCount = stock.LowStockCount;
        var missingCostCount = stock.MissingCostCount;
        var stockValueMinor = stock.StockValueMinor;
        // A previous total of 0 yields 0 rather than a division by zero. For example, 45000
        // against 40000 gives 5000 / 40000 * 100 = 12.50.
        var deltaPercent = previousSales == 0 ? 0m : Math.Round((decimal)(currentSales - previousSales) / previousSales * 100m, 2);
        // Fully refunded receipts leave the count, matching currentSales, which is already net of
        // refunds; partially refunded receipts stay, as their remainder still counts. With no net
        // receipts the average is 0.
        var netTransactionCount = txCount - sales.ReturnedTxCount;
        var averageReceiptMinor = netTransactionCount > 0 ? Drabeno.Primitives.MoneyMath.DivideRounded(currentSales, netTransactionCount, Drabeno.Primitives.RoundingMode.HalfUp) : 0L;

        // Window bounds are returned as round-trip "O" strings. CostDataAvailable is true only
        // when no stocked product lacks a purchase price. The open shift count is narrowed from
        // long to int.
        return new PatronDashboardSummary(
            currentSales, previousSales, deltaPercent, txCount, averageReceiptMinor,
            cash, card, credit, returns, voidCount,
            lowStockCount, stockValueMinor,
            (int)openShifts.OpenShiftCount, openShifts.OpeningCashMinor,
            shiftCashSales, shiftCashRefunds, shiftCashMoves.CashInMinor, shiftCashMoves.CashOutMinor, expectedCash,
            FromUtc: curFrom.ToString("O"), ToUtc: curTo.ToString("O"),
            CostDataAvailable: missingCostCount == 0,
            RangeKey: range.Key,
            PreviousFromUtc: prevFrom.ToString("O"), PreviousToUtc: prevTo.ToString("O"),
            UnfiscalizedSalesMinor: unfiscalized.UnfiscalizedMinor, UnfiscalizedSalesCount: unfiscalized.UnfiscalizedCount,
            // OdenmezMinor, Odenmez kart + adisyon satırlarının toplamı olarak
            // — Kişi satırlarıyla AYNI anlık görüntü. Bkz. PatronDashboardSummary.OdenmezMinor.
            OdenmezMinor: odenmezByPerson.Sum(x => x.AmountMinor),
            OdenmezByPerson: odenmezByPerson,
            PaymentBreakdown: paymentBreakdown);
    }

    /// <summary>DB read-backed live numbers cached briefly in memory, keyed by
    /// (TenantId, BranchId).</summary>
    private async Task<StockSummaryRow> GetStockSummaryAsync(IDbConnection conn, AuthenticatedScope scope, CancellationToken ct)
    {
        // The cache is keyed on tenant and branch only, so every range request for a branch shares
        // one entry.
        var cacheKey = (scope.TenantId, scope.BranchId);
        var now = _clock.GetUtcNow();
        // The freshness check compares against the injected clock, not the system clock.
        if (_stockCache.TryGetValue(cacheKey, out var cached)
            && now - cached.Stamp < StockSummaryTtl)
        {
            return cached.Row;
        }

        // MissingCostCount counts active, non-deleted products with a null or zero purchase_price
        // and positive stock in the branch. The value query that follows does not filter on
        // is_active.
        var row = await conn.QuerySingleAsync<StockSummaryRow>(new CommandDefinition($"""
            SELECT COUNT(CASE WHEN {LowStockPredicateSql} THEN 1 END) AS LowStockCount,
                   COUNT(CASE WHEN (p.purchase_price IS NULL OR p.purchase_price = 0)
                               AND COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss
                                              WHERE ss.tenant_id=p.tenant_id AND ss.branch_id=@BranchId AND ss.product_id=p.id), 0) > 0
                              THEN 1 END) AS MissingCostCount
              FROM products p
             WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active
            """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

        // Prefer the per-(branch, product) weighted average cost, fall back to
        // purchase_price while the layer has no cost signal.
        row.StockValueMinor = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(" + _dialect.AsLong("SUM((ss.quantity * CASE WHEN COALESCE(ss.avg_unit_cost, 0) > 0 THEN ss.avg_unit_cost ELSE p.purchase_price END) / 1000)") + ", 0)\r\n" +
            "  FROM stock_snapshots ss\r\n" +
            "  JOIN products p ON p.id = ss.product_id AND p.tenant_id = ss.tenant_id\r\n" +
            " WHERE ss.tenant_id=@TenantId AND ss.branch_id=@BranchId AND p.deleted_at IS NULL",
            new { scope.TenantId, scope.BranchId },
            cancellationToken: ct));

        // The stamp is the time read before the two queries ran, so the TTL counts from the start
        // of the refresh.
        _stockCache[cacheKey] = (now, row);
        return row;
    }

    /// <summary>When `dayEnd` is non-null, today (and the default period) and
    /// yesterday are anchored to the business-day window
    /// (`dayEnd.CurrentStartUtc`/`PreviousStartUtc`). today runs from the
    /// current business-day start; its "previous" window is the same elapsed
    /// span of the previous business day. yesterday is the previous business
    /// day and its "previous" window the one before that; without a
    /// PreviousStartUtc it falls back to the civil calendar. week/month/custom
    /// always use the civil calendar in `tz`; their "previous" window is the
    /// trailing equivalent (7 days / 1 month / same span).</summary>
    internal static (DateTimeOffset CurFrom, DateTimeOffset CurTo, DateTimeOffset PrevFrom, DateTimeOffset PrevTo) ResolveWindow(PatronRangeRequest range, DateTimeOffset nowUtc, TimeZoneInfo tz, DayEndWindow? dayEnd = null)
    {
        // Takes the local midnight of a date at tz's offset for that date and converts it to UTC.
        // At an offset of +03:00, local midnight becomes 21:00 UTC on the previous day.
        DateTimeOffset Midnight(DateTime localDate)
            => new DateTimeOffset(localDate.Date, tz.GetUtcOffset(localDate.Date)).ToUniversalTime();
        // Caps the end of a previous window so it never runs past the start of the current one.
        DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

        // Only today, yesterday and an empty or null key use the business-day path. Every other
        // key, and any call without dayEnd, takes the calendar path.
        if (dayEnd is not null && (range.Key == "today" || range.Key == "yesterday" || string.IsNullOrEmpty(range.Key)))
        {
            var curFrom = dayEnd.CurrentStartUtc;
            if (range.Key == "yesterday")
            {
                if (dayEnd.PreviousStartUtc is DateTimeOffset prevFrom)
                {
                    // For yesterday, elapsed is the whole length of the previous business day.
                    // With starts at 06:00 yesterday and 06:00 today, the window runs from
                    // yesterday 06:00 to today 06:00, and the previous window covers the 24 hours
                    // before that.
                    var elapsed = curFrom - prevFrom;
                    return (prevFrom, curFrom, prevFrom - elapsed, prevFrom);
                }

                // no previous business-day window — fall through to the
                // calendar-based logic below.
            }
            else
            {
                // The current end is set a day after now, so anything recorded up to this moment
                // falls inside. With a start of 06:00 and now at 10:30, elapsed is 4.5 hours and
                // the previous window runs from the previous start plus 4.5 hours, capped at
                // curFrom.
                var elapsed = nowUtc - curFrom;
                if (dayEnd.PreviousStartUtc is DateTimeOffset prevStart)
                {
                    return (curFrom, nowUtc.AddDays(1), prevStart, Min(prevStart + elapsed, curFrom));
                }

                // With no previous start known, the previous window is assumed to begin exactly 24
                // hours before curFrom.
                return (curFrom, nowUtc.AddDays(1), curFrom.AddDays(-1), Min(nowUtc.AddDays(-1), curFrom));
            }
        }

        // Local date and time in tz. It drives the day, week and month boundaries below.
        var now = TimeZoneInfo.ConvertTime(nowUtc, tz);
        var today = Midnight(now.Date);
        var tomorrow = today.AddDays(1);
        // The default arm covers today, an empty or null key when dayEnd is null, and any unknown
        // key. Its previous window runs from yesterday's midnight to the same moment one day back.
        return range.Key switch
        {
            "yesterday" => (today.AddDays(-1), today, today.AddDays(-2), today.AddDays(-1)),
            "week" => Week(),
            "month" => Month(),
            "custom" => Custom(),
            _ => (today, tomorrow, today.AddDays(-1), nowUtc.AddDays(-1)),
        };

        (DateTimeOffset, DateTimeOffset, DateTimeOffset, DateTimeOffset) Week()
        {
            // DayOfWeek has Sunday as 0, so (0 + 6) % 7 = 6 steps back six days to Monday, and
            // Wednesday, which is 3, steps back 2. The previous window starts the prior Monday and
            // ends at the same moment seven days back.
            var weekday = (int)now.DayOfWeek;
            var monday = today.AddDays(-((weekday + 6) % 7));
            return (monday, tomorrow, monday.AddDays(-7), nowUtc.AddDays(-7));
        }
        (DateTimeOffset, DateTimeOffset, DateTimeOffset, DateTimeOffset) Month()
        {
            // The previous window ends at the same local time one month earlier, capped at the
            // current month start. AddMonths clamps the day, so the 31st in a 30-day month becomes
            // the 30th.
            var currentStart = Midnight(new DateTime(now.Year, now.Month, 1));
            var previousStart = Midnight(new DateTime(now.Year, now.Month, 1).AddMonths(-1));
            var previousLocal = now.DateTime.AddMonths(-1);
            var previousEquivalent = new DateTimeOffset(previousLocal, tz.GetUtcOffset(previousLocal)).ToUniversalTime();
            return (currentStart, tomorrow, previousStart, Min(previousEquivalent, currentStart));
        }
        (DateTimeOffset, DateTimeOffset, DateTimeOffset, DateTimeOffset) Custom()
        {
            // From and To are inclusive local dates, and both must be set for this key. The end is
            // the midnight after To, so the window is half-open.
            var from = Midnight(range.From!.Value.ToDateTime(TimeOnly.MinValue));
            var to = Midnight(range.To!.Value.ToDateTime(TimeOnly.MinValue)).AddDays(1);
            var span = to - from;
            var previousFrom = from - span;
            // While now lies inside the custom range, the previous window is cut to the same
            // elapsed span. For a one-day range at noon, it runs from the prior day's midnight to
            // the prior day's noon. Otherwise it is the full preceding span ending at from.
            var previousTo = nowUtc > from && nowUtc < to ? previousFrom + (nowUtc - from) : from;
            return (from, to, previousFrom, previousTo);
        }
    }

    /// <summary>
    /// If the host does not know the zone id, every window is computed in UTC instead.
    /// </summary>
    private static TimeZoneInfo ResolveIstanbulTimeZone()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.Utc; }
    }

    /// <summary>
    /// Dapper fills these row classes by matching property names to the column aliases in the
    /// queries, so a renamed property needs its alias renamed too.
    /// </summary>
    private sealed class SalesAggRow
    {
        public long CurrentSales { get; set; }
        public long PreviousSales { get; set; }
        public long TxCount { get; set; }
        public long ReturnedTxCount { get; set; }
        public long VoidCount { get; set; }
    }

    private sealed class PaymentAggRow
    {
        public string Method { get; set; } = string.Empty;
        /// <summary>
        /// Nullable because the query selects payment_method_kod as is, and the value is passed
        /// straight to PaymentMethodBreakdown.SaleKod.
        /// </summary>
        public string? Kod { get; set; }
        public long AmountMinor { get; set; }
    }

    private sealed class RefundPaymentAggRow
    {
        public string Method { get; set; } = string.Empty;
        /// <summary>
        /// These stay null for quick refunds, which have no sale_payment_id for the LEFT JOIN to
        /// match.
        /// </summary>
        public string? OriginalMethod { get; set; }
        public string? OriginalKod { get; set; }
        public long AmountMinor { get; set; }
    }

    private sealed class UnfiscalizedAggRow
    {
        public long UnfiscalizedCount { get; set; }
        public long UnfiscalizedMinor { get; set; }
    }

    private sealed class OdenmezAggRow
    {
        public string Name { get; set; } = string.Empty;
        public long AmountMinor { get; set; }
        /// <summary>
        /// 1 for each payment leg and 0 for each refund row, so summing gives the number of legs
        /// per person.
        /// </summary>
        public long Count { get; set; }
    }

    private sealed class OpenShiftAggRow
    {
        public long OpenShiftCount { get; set; }
        public long OpeningCashMinor { get; set; }
    }

    private sealed class CashMoveAggRow
    {
        public long CashInMinor { get; set; }
        public long CashOutMinor { get; set; }
    }

    private sealed class RefundAggRow
    {
        public long CurrentReturns { get; set; }
        public long PreviousReturns { get; set; }
    }

    private sealed class StockSummaryRow
    {
        public long LowStockCount { get; set; }
        public long MissingCostCount { get; set; }
        /// <summary>
        /// The first stock query does not fill this value; the second query sets it before the row
        /// is cached.
        /// </summary>
        public long StockValueMinor { get; set; }
    }
}
