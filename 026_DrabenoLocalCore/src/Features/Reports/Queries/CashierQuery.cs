/*
 * Builds the per-cashier performance report by running a grouped sales query, a grouped refund
 * query over a unified refund ledger, and an open-shift lookup, all under the same tenant,
 * terminal and cashier filters. Sales and refund rows are keyed by cashier id and merged in memory
 * into one item per cashier, so a cashier with only refunds still appears. Net sales, average
 * sale, net IKRAM and open-shift details are derived there, and the list is sorted by gross sales.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// Kasiyer performans listesi: satışlar <c>sales.user_id</c> üzerinden GROUP BY edilir.
/// İadeler iade defterinden (<c>returns.performed_by</c> / <c>quick_refunds.user_id</c>)
/// aynı kasiyer anahtarıyla gruplanır.
///
/// İkramlı satışta verilen brüt = Σ sale_payments IKRAM (iade tarafındaki IKRAM düşülür);
/// "satılan stok değeri" = Σ sales.ikram_total.
/// </summary>
public static class CashierQuery
{
    /// <summary>
    /// Derived table that puts receipt returns and quick refunds under one set of column names,
    /// tagged 'RECEIPT' or 'QUICK', so the refund query and its window filter on alias x treat both
    /// kinds alike.
    /// </summary>
    private const string RefundLedgerSource = """
        (SELECT r.id AS refund_id, 'RECEIPT' AS kind, r.tenant_id AS tenant_id, r.branch_id AS branch_id,
                r.terminal_id AS terminal_id, r.performed_by AS user_id, r.original_sale_id AS original_sale_id,
                r.total_amount AS amount, r.created_at AS created_at
           FROM returns r
         UNION ALL
         SELECT q.id, 'QUICK', q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.amount, q.created_at
           FROM quick_refunds q)
        """;

    /// <summary>
    /// Per-payment-method refund rows: receipt returns give one row per return_payments entry,
    /// while each quick refund gives a single row with its own method and a NULL sale_payment_id.
    /// </summary>
    private const string RefundPaymentSource = """
        (SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,
                r.performed_by AS user_id, r.original_sale_id AS original_sale_id, rp.method AS method, rp.amount AS amount,
                rp.sale_payment_id AS sale_payment_id, r.created_at AS created_at
           FROM return_payments rp
           JOIN returns r ON r.id = rp.return_id
         UNION ALL
         SELECT q.id, q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.method, q.amount, NULL, q.created_at
           FROM quick_refunds q)
        """;

    /// <summary>
    /// Returns one CashierReadModel; the shared scopeParams object supplies the @-parameters of all
    /// three queries.
    /// </summary>
    public static async Task<CashierReadModel> RunAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scopeParams = new
        {
            scope.TenantId,
            scope.BranchId,
            filter.TerminalId,
            filter.CashierId,
            filter.ShiftId,
            filter.FromUtc,
            filter.ToUtc,
        };
        // Refunded and PartiallyRefunded sales stay in scope, so their amounts remain in gross and
        // their refunds are taken off later from the refund side; the window is half-open, so a
        // sale completed exactly at ToUtc is excluded.
        var scopeWhere = "s.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("s", filter)
            + """

               AND (@CashierId IS NULL OR s.user_id=@CashierId)
               AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
               AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
               AND s.status IN ('Completed','Refunded','PartiallyRefunded')
            """;

        // Filter for the refund ledger under alias x, used both in the existence probe and in the
        // grouped refund query.
        var refundScope = RefundLedger.InWindow("x", filter);

        // ReceiptCount = kasiyerin satış fişi sayısıdır (iade fişi değil).
        // AvgSale = net / (fiş - iadesi olan fiş).
        var salesRows = await ReportSqlGuard.QueryGroupedAsync<CashierSalesRow>(
            conn,
            tx,
            existsSql: $"SELECT EXISTS(SELECT 1 FROM sales s WHERE {scopeWhere})",
            querySql: $"""
                SELECT s.user_id AS CashierId, COALESCE(MAX(s.cashier_name_snapshot), u.full_name) AS CashierName,
                       COALESCE({dialect.AsLong("SUM(s.grand_total + s.total_discount)")}, 0) AS GrossSalesMinor,
                       COALESCE({dialect.AsLong("SUM(s.total_discount)")}, 0) AS DiscountTotalMinor,
                       COALESCE({dialect.AsLong("SUM(COALESCE(ik.IkramMinor, 0))")}, 0) AS IkramPaymentGrossMinor,
                       COALESCE({dialect.AsLong("SUM(s.ikram_total)")}, 0) AS IkramLineTotalMinor,
                       COUNT(*) AS ReceiptCount,
                       COALESCE({dialect.AsLong("SUM(CASE WHEN s.status IN ('Refunded','PartiallyRefunded') THEN 1 ELSE 0 END)")}, 0) AS SaleWithRefundCount
                  FROM sales s
                  LEFT JOIN users u ON u.id = s.user_id AND u.tenant_id = s.tenant_id
                  -- İkram / Ödenmez bacağı (bkz. EndOfDayQuery): satış başı gross ikram; iadesi aşağıda iade tarafında düşer.
                  -- netSales'e DAHİLDİR, ayrıca gösterilir (yönetici kararı 2026-09-04).
                  LEFT JOIN (
                      SELECT sp.sale_id, SUM(sp.amount) AS IkramMinor
                        FROM sale_payments sp
                       WHERE sp.method = 'IKRAM'
                       GROUP BY sp.sale_id
                  ) ik ON ik.sale_id = s.id
                 WHERE {scopeWhere}
                 GROUP BY s.user_id, u.full_name
                """,
            param: scopeParams,
            timeoutSeconds: options.QueryTimeoutSeconds,
            ct);

        // Refunds are grouped by the refunding user, not the seller of the original sale;
        // COUNT(DISTINCT original_sale_id) counts a sale refunded twice once and skips NULL ids,
        // and IKRAM refunds are summed per refund before the join so ledger rows are not
        // multiplied.
        var refundRows = await ReportSqlGuard.QueryGroupedAsync<CashierRefundRow>(
            conn,
            tx,
            existsSql: $"SELECT EXISTS(SELECT 1 FROM {RefundLedgerSource} x WHERE {refundScope})",
            querySql: $"""
                SELECT x.user_id AS CashierId, u.full_name AS CashierName,
                       COALESCE({dialect.AsLong("SUM(x.amount)")}, 0) AS ReturnTotalMinor,
                       COUNT(DISTINCT x.original_sale_id) AS ReturnedReceiptCount,
                       COALESCE({dialect.AsLong("SUM(COALESCE(ikr.IkramMinor, 0))")}, 0) AS IkramRefundMinor
                  FROM {RefundLedgerSource} x
                  LEFT JOIN users u ON u.id = x.user_id AND u.tenant_id = x.tenant_id
                  LEFT JOIN (
                      SELECT ix.refund_id AS RefundId, SUM(ix.amount) AS IkramMinor
                        FROM {RefundPaymentSource} ix
                       WHERE ix.method = 'IKRAM'
                       GROUP BY ix.refund_id
                  ) ikr ON ikr.RefundId = x.refund_id
                 WHERE {refundScope}
                 GROUP BY x.user_id, u.full_name
                """,
            param: scopeParams,
            timeoutSeconds: options.QueryTimeoutSeconds,
            ct);

        // Open shifts come back ordered by opened_at, and the grouping below keeps that order, so
        // each cashier's first element is their earliest open shift.
        var openShifts = (await conn.QueryAsync<OpenShiftRow>(
            new CommandDefinition(
                $"""
                SELECT sh.user_id AS CashierId, sh.id AS ShiftId, {dialect.TimestampAsText("sh.opened_at")} AS OpenedAt
                  FROM shifts sh
                 WHERE sh.tenant_id=@TenantId AND {ReportScopeSql.Terminal("sh", filter)} AND sh.status='Open'
                   AND (@CashierId IS NULL OR sh.user_id=@CashierId)
                 ORDER BY sh.opened_at
                """,
                scopeParams,
                tx,
                options.QueryTimeoutSeconds,
                cancellationToken: ct))).AsList();

        var openShiftsByCashier = openShifts
            .GroupBy(r => r.CashierId)
            .ToDictionary(g => g.Key, g => g.ToArray());

        // ToDictionary needs each CashierId to appear at most once in a result; ordinal comparison
        // makes ids match only on exact characters.
        var salesById = salesRows.ToDictionary(r => r.CashierId, StringComparer.Ordinal);
        var refundsById = refundRows.ToDictionary(r => r.CashierId, StringComparer.Ordinal);

        // SaleWithRefundCount: net / (fiş - iade'si olan fiş) — AvgSale politikası.
        var items = salesById.Keys
            .Union(refundsById.Keys, StringComparer.Ordinal)
            .Select(cashierId =>
            {
                // Either lookup may miss, since the key set is the union of both sides; the null
                // row then falls back to zero below.
                salesById.TryGetValue(cashierId, out var s);
                refundsById.TryGetValue(cashierId, out var r);
                // Gross adds the discount back onto grand_total, e.g. grand_total 900 with
                // discount 100 gives 1000.
                var gross = s?.GrossSalesMinor ?? 0L;
                var discount = s?.DiscountTotalMinor ?? 0L;
                var refund = r?.ReturnTotalMinor ?? 0L;
                // With gross 1000, refund 200 and discount 100, net is 700.
                var net = gross - refund - discount;
                var receipts = s?.ReceiptCount ?? 0L;
                // ReceiptCount minus sales in a refunded status leaves the count of sales in
                // Completed status, which is the divisor for the average.
                var refunded = receipts - (s?.SaleWithRefundCount ?? 0L);
                // For example, net 700 over 10 receipts with 3 refunded divides by 7, rounded with
                // the Floor mode, giving 100; a divisor of zero or less yields 0 instead of
                // dividing.
                var avg = refunded > 0 ? MoneyMath.DivideRounded(net, refunded, RoundingMode.Floor) : 0L;
                openShiftsByCashier.TryGetValue(cashierId, out var cshifts);
                // The earliest open shift supplies the ShiftId and opened time; with no open shift
                // both stay null.
                var cshift = cshifts?.FirstOrDefault();
                // The name falls back from the sales row to the refund row and then to a fixed
                // placeholder label; net IKRAM is the sales-side IKRAM payments minus the
                // refund-side IKRAM, and the open-shift flag is false when no shift array exists,
                // because a lifted comparison on null gives false.
                return new CashierReportItem(
                    cashierId,
                    s?.CashierName ?? r?.CashierName ?? "(silinmiş kullanıcı)",
                    receipts,
                    r?.ReturnedReceiptCount ?? 0L,
                    gross,
                    refund,
                    discount,
                    (s?.IkramPaymentGrossMinor ?? 0L) - (r?.IkramRefundMinor ?? 0L),
                    s?.IkramLineTotalMinor ?? 0L,
                    net,
                    avg,
                    cshifts?.Length ?? 0,
                    cshifts?.Length > 0,
                    cshift?.ShiftId,
                    cshift is null ? null : ReportTimeHelper.ParseUtc(cshift.OpenedAt));
            })
            .OrderByDescending(c => c.GrossSalesMinor)
            .ThenBy(c => c.CashierName, StringComparer.Ordinal)
            .ToArray();

        // The item count is passed with the items and equals the number of distinct cashier ids
        // from both queries.
        return new CashierReadModel(items.Length, items);
    }

    /// <summary>
    /// Dapper fills these records from the column aliases of the sales query; SaleWithRefundCount
    /// counts sales whose status marks a refund.
    /// </summary>
    private sealed record CashierSalesRow(
        string CashierId,
        string CashierName,
        long GrossSalesMinor,
        long DiscountTotalMinor,
        long IkramPaymentGrossMinor,
        long IkramLineTotalMinor,
        long ReceiptCount,
        long SaleWithRefundCount);

    /// <summary>
    /// One row per refunding user; amounts are minor units summed over both refund kinds.
    /// </summary>
    private sealed record CashierRefundRow(
        string CashierId,
        string CashierName,
        long ReturnTotalMinor,
        long ReturnedReceiptCount,
        long IkramRefundMinor);

    /// <summary>
    /// OpenedAt arrives as text from the dialect's timestamp conversion and is parsed to UTC only
    /// for the shift that is shown.
    /// </summary>
    private sealed record OpenShiftRow(
        string CashierId,
        string ShiftId,
        string OpenedAt);
}
