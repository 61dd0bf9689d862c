/*
 * Builds the cash report for a tenant branch and time window. It loads the shifts that overlap the
 * window, then runs separate grouped queries for cash sales, cash refunds and cash drawer
 * movements per shift, and a capped list of individual drawer movements. These results are merged
 * in memory into per-shift summaries with expected cash and variance. Header totals come from a
 * cash ledger aggregate, which the caller may pass in and which is otherwise computed here. All
 * queries share the caller's connection and transaction, and each is awaited before the next one
 * starts.
 */
using Dapper;
using System.Data;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

public static class CashQuery
{
    /// <summary>
    /// Per-shift figures are computed here, but the header totals use the ledger's amounts rather
    /// than summing the shift rows, so the two can legitimately differ. When cashLedger is null,
    /// CashLedgerAggregate.ComputeAsync is run with the same scope, filter and transaction.
    /// </summary>
    public static async Task<CashReadModel> RunAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        Data.SqlDialect dialect,
        CancellationToken ct,
        CashLedgerTotals? cashLedger = null)
    {
        // Parameter set for the shift, sales and refund queries. It carries TerminalId because
        // those queries apply ReportScopeSql.Terminal.
        var scopeParams = new
        {
            scope.TenantId,
            scope.BranchId,
            filter.TerminalId,
            filter.CashierId,
            filter.ShiftId,
            FromUtc = filter.FromUtc,
            ToUtc = filter.ToUtc
        };

        // Parameter set for the drawer movement queries. It omits TerminalId because drawer
        // accounts are selected by branch and the NAKIT_KASA type, not by terminal.
        var kasaScopeParams = new
        {
            scope.TenantId,
            scope.BranchId,
            filter.CashierId,
            filter.ShiftId,
            FromUtc = filter.FromUtc,
            ToUtc = filter.ToUtc
        };

        // A shift overlaps the window when it opened before ToUtc and is either still open or
        // closed at or after FromUtc. For a 10:00–12:00 window, a shift from 08:00 to 10:30 is
        // included and one that closed at 09:59 is not. Timestamps come back as text via the
        // dialect and are parsed later with ReportTimeHelper.ParseUtc.
        var shiftBaseRows = (await conn.QueryAsync<ShiftBaseRow>(new CommandDefinition(
            $"""
            SELECT sh.id AS ShiftId, sh.user_id AS CashierId, u.full_name AS CashierName,
                   sh.terminal_id AS TerminalId, t.name AS TerminalName,
                   {dialect.TimestampAsText("sh.opened_at")} AS OpenedAt, {dialect.TimestampAsText("sh.closed_at")} AS ClosedAt,
                   sh.status AS Status, sh.opening_cash AS OpeningCashMinor, sh.counted_cash AS CountedCashMinor,
                   sh.row_version AS RowVersion
              FROM shifts sh
              JOIN users u ON u.id = sh.user_id AND u.tenant_id = sh.tenant_id
              JOIN terminals t ON t.id = sh.terminal_id AND t.tenant_id = sh.tenant_id
             WHERE sh.tenant_id=@TenantId AND {ReportScopeSql.Terminal("sh", filter)}
               AND (@CashierId IS NULL OR sh.user_id=@CashierId)
               AND (@ShiftId IS NULL OR sh.id=@ShiftId)
               AND sh.opened_at < @ToUtc AND (sh.closed_at IS NULL OR sh.closed_at >= @FromUtc)
             ORDER BY sh.opened_at, sh.id
            """,
            scopeParams,
            transaction: tx,
            commandTimeout: options.QueryTimeoutSeconds,
            cancellationToken: ct))).AsList();

        // Repeats the shift list's filters inside the sales and refund joins, so totals are only
        // grouped under shifts that also appear in shiftBaseRows.
        var shiftCondition = ReportScopeSql.Terminal("sh", filter) +
                             " AND (@CashierId IS NULL OR sh.user_id=@CashierId) AND (@ShiftId IS NULL OR sh.id=@ShiftId) AND sh.opened_at < @ToUtc AND (sh.closed_at IS NULL OR sh.closed_at >= @FromUtc)";
        // Net cash per payment is amount minus change_given. Paying 200 for a 150 bill with 50
        // change counts as 150. Refunded and partially refunded sales still count in full here,
        // because refunds are subtracted separately below. Shifts with no matching sales get no
        // dictionary entry.
        var cashSalesByShift = (await ReportSqlGuard.QueryGroupedAsync<CashSalesByShiftRow>(conn, tx,
            $"SELECT EXISTS(\n    SELECT 1 FROM sales s JOIN sale_payments sp ON sp.sale_id = s.id\n      JOIN shifts sh ON sh.tenant_id = s.tenant_id AND {ShiftCashMath.SaleInShift("s", "sh")} AND {shiftCondition}\n     WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}\n       AND s.status IN ('Completed','Refunded','PartiallyRefunded')\n       AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc)",
            $"SELECT sh.id AS ShiftId,\n       COALESCE({dialect.AsLong("SUM(CASE WHEN sp.method='CASH' THEN sp.amount - sp.change_given ELSE 0 END)")}, 0) AS CashSalesMinor\n  FROM sales s\n  JOIN sale_payments sp ON sp.sale_id = s.id\n  JOIN shifts sh ON sh.tenant_id = s.tenant_id AND {ShiftCashMath.SaleInShift("s", "sh")} AND {shiftCondition}\n WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}\n   AND s.status IN ('Completed','Refunded','PartiallyRefunded')\n   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc\n GROUP BY sh.id",
            scopeParams,
            options.QueryTimeoutSeconds,
            ct)).ToDictionary(r => r.ShiftId);

        // Merges return payments and quick refunds into one row shape so refunds of both kinds can
        // be joined to shifts together. UNION ALL pairs columns by position, so the quick_refunds
        // select must keep this column order. Quick refunds have no sale payment link, so they
        // supply NULL there.
        var refundUnion = $"""
            (SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,
                r.performed_by AS user_id, r.original_sale_id AS original_sale_id, rp.method AS method, rp.amount AS amount,
                rp.sale_payment_id AS sale_payment_id, r.created_at AS created_at
           FROM return_payments rp
           JOIN returns r ON r.id = rp.return_id
         UNION ALL
         SELECT q.id, q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.method, q.amount, NULL, q.created_at
           FROM quick_refunds q)
        """;
        // Shift matching and the time window are delegated to RefundLedger. Only rows whose method
        // is CASH are summed.
        var cashRefundsByShift = (await ReportSqlGuard.QueryGroupedAsync<CashRefundsByShiftRow>(conn, tx,
            $"SELECT EXISTS(\n    SELECT 1 FROM {refundUnion} x\n     JOIN shifts sh ON {RefundLedger.ShiftCovers("sh", "x")}\n     WHERE {RefundLedger.InWindow("x", filter)} AND x.method='CASH')",
            $"SELECT sh.id AS ShiftId,\n       COALESCE({dialect.AsLong("SUM(x.amount)")}, 0) AS CashRefundsMinor\n  FROM {refundUnion} x\n  JOIN shifts sh ON {RefundLedger.ShiftCovers("sh", "x")}\n WHERE {RefundLedger.InWindow("x", filter)} AND x.method='CASH'\n GROUP BY sh.id",
            scopeParams,
            options.QueryTimeoutSeconds,
            ct)).ToDictionary(r => r.ShiftId);

        // Counts only manual movements and the listed courier reference types on cash drawer
        // accounts that carry a shift id. GIRIS amounts are summed as cash in and CIKIS amounts as
        // cash out. The SQL does not filter by shift or cashier, but only ids from shiftBaseRows
        // are ever looked up.
        var movementsByShift = (await ReportSqlGuard.QueryGroupedAsync<MovementByShiftRow>(conn, tx,
            "SELECT EXISTS(\n    SELECT 1 FROM kasa_hareket kh\n     JOIN kasa_hesap ka ON ka.id = kh.kasa_hesap_id\n     WHERE ka.tenant_id=@TenantId AND ka.branch_id=@BranchId AND ka.tip='NAKIT_KASA'\n       AND (kh.hareket_tipi='MANUEL' OR kh.reference_type IN ('CourierSettlement','CourierAdvance','CourierAdvanceReturn','CourierShortagePayment','DeliveryPaymentCorrection')) AND kh.shift_id IS NOT NULL\n       AND kh.created_at >= @FromUtc AND kh.created_at < @ToUtc)",
            $"SELECT kh.shift_id AS ShiftId,\n       COALESCE({dialect.AsLong("SUM(CASE WHEN kh.yon='GIRIS' THEN kh.tutar_kurus ELSE 0 END)")}, 0) AS CashInMinor,\n       COALESCE({dialect.AsLong("SUM(CASE WHEN kh.yon='CIKIS' THEN kh.tutar_kurus ELSE 0 END)")}, 0) AS CashOutMinor\n  FROM kasa_hareket kh\n  JOIN kasa_hesap ka ON ka.id = kh.kasa_hesap_id\n WHERE ka.tenant_id=@TenantId AND ka.branch_id=@BranchId AND ka.tip='NAKIT_KASA'\n   AND (kh.hareket_tipi='MANUEL' OR kh.reference_type IN ('CourierSettlement','CourierAdvance','CourierAdvanceReturn','CourierShortagePayment','DeliveryPaymentCorrection')) AND kh.shift_id IS NOT NULL\n   AND kh.created_at >= @FromUtc AND kh.created_at < @ToUtc\n GROUP BY kh.shift_id",
            kasaScopeParams,
            options.QueryTimeoutSeconds,
            ct)).ToDictionary(r => r.ShiftId);

        // Unlike the per-shift totals, this detail list takes every movement kind on the drawer
        // and applies the shift and cashier filters in SQL. It asks for one row beyond
        // MaxDetailRows so truncation can be detected without a count query.
        var movementRows = (await conn.QueryAsync<MovementItemRow>(new CommandDefinition(
            $"""
            SELECT kh.id AS MovementId, {dialect.TimestampAsText("kh.created_at")} AS OccurredAt,
                   kh.hareket_tipi AS Kind, kh.yon AS Yon, kh.aciklama AS Reason, kh.tutar_kurus AS AmountMinor,
                   kh.actor_user_id AS CashierId, u.full_name AS CashierName, kh.shift_id AS ShiftId,
                   kh.reference_type AS ReferenceType, kh.reference_id AS ReferenceId
              FROM kasa_hareket kh
              JOIN kasa_hesap ka ON ka.id = kh.kasa_hesap_id
              LEFT JOIN users u ON u.id = kh.actor_user_id AND u.tenant_id = ka.tenant_id
             WHERE ka.tenant_id=@TenantId AND ka.branch_id=@BranchId AND ka.tip='NAKIT_KASA'
               AND (@ShiftId IS NULL OR kh.shift_id=@ShiftId)
               AND (@CashierId IS NULL OR kh.actor_user_id=@CashierId)
               AND kh.created_at >= @FromUtc AND kh.created_at < @ToUtc
             ORDER BY kh.created_at, kh.id
             LIMIT @Limit
            """,
            new
            {
                scope.TenantId,
                scope.BranchId,
                filter.CashierId,
                filter.ShiftId,
                FromUtc = filter.FromUtc,
                ToUtc = filter.ToUtc,
                Limit = options.MaxDetailRows + 1
            },
            transaction: tx,
            commandTimeout: options.QueryTimeoutSeconds,
            cancellationToken: ct))).AsList();

        // With MaxDetailRows = 500 the limit is 501. If 501 rows come back, the extra one is
        // dropped and the list is flagged as truncated.
        var movementsTruncated = movementRows.Count > options.MaxDetailRows;
        if (movementsTruncated)
        {
            movementRows.RemoveAt(movementRows.Count - 1);
        }

        var shifts = new List<CashShiftSummary>(shiftBaseRows.Count);
        foreach (var row in shiftBaseRows)
        {
            // A missing entry leaves the out variable null, which the ?? 0L fallbacks below turn
            // into zero.
            cashSalesByShift.TryGetValue(row.ShiftId, out var sales);
            cashRefundsByShift.TryGetValue(row.ShiftId, out var refunds);
            movementsByShift.TryGetValue(row.ShiftId, out var shiftMovements);

            var cashSales = sales?.CashSalesMinor ?? 0L;
            var cashRefundsTotal = refunds?.CashRefundsMinor ?? 0L;
            // On a multi-terminal branch, drawer movements are not attributed to individual
            // shifts, so they are zeroed here.
            var dbCashIn = filter.MultiTerminalBranch ? 0L : shiftMovements?.CashInMinor ?? 0L;
            var dbCashOut = filter.MultiTerminalBranch ? 0L : shiftMovements?.CashOutMinor ?? 0L;
            // Example: opening 1000 + sales 5000 − refunds 300 + in 200 − out 100 gives expected
            // 5800. A count of 5750 then gives a variance of −50. Variance stays null while the
            // shift is uncounted.
            var expected = row.OpeningCashMinor + cashSales - cashRefundsTotal + dbCashIn - dbCashOut;
            var variance = row.CountedCashMinor.HasValue ? row.CountedCashMinor.Value - expected : (long?)null;

            // The two literal 0L arguments fill amounts that the expected value above does not
            // include. IsOpen is true only for the exact status string "Open".
            shifts.Add(new CashShiftSummary(
                row.ShiftId,
                row.CashierId,
                row.CashierName,
                row.TerminalId,
                row.TerminalName,
                ReportTimeHelper.ParseUtc(row.OpenedAt),
                row.ClosedAt is not null ? ReportTimeHelper.ParseUtc(row.ClosedAt) : null,
                row.Status == "Open",
                row.OpeningCashMinor,
                cashSales,
                cashRefundsTotal,
                0L,
                dbCashIn,
                dbCashOut,
                0L,
                expected,
                row.CountedCashMinor,
                variance,
                row.RowVersion));
        }

        // Any direction other than GIRIS is reported as "out".
        var movements = movementRows.Select(r => new CashMovementItem(
            r.MovementId,
            ReportTimeHelper.ParseUtc(r.OccurredAt),
            r.Kind,
            MovementTypeNames.DisplayName(r.Kind),
            r.Reason,
            r.AmountMinor,
            r.Yon == "GIRIS" ? "in" : "out",
            null,
            null,
            r.CashierId,
            r.CashierName,
            r.ShiftId,
            r.ReferenceType,
            r.ReferenceId)).ToArray();

        // Reuses a ledger the caller already computed, avoiding a second pass over the same data.
        var ledger = cashLedger ?? await CashLedgerAggregate.ComputeAsync(conn, tx, scope, filter, options, dialect, ct);
        var cashCount = shifts.Count;
        var openCashCount = shifts.Count(s => s.IsOpen);
        var openingSum = shifts.Sum(s => s.OpeningAmountMinor);
        // The counted total exists only when there is at least one shift and every shift has been
        // counted. An empty list or any uncounted shift yields null, and varianceSum then stays
        // null too.
        var countedSum = cashCount > 0 && shifts.All(s => s.CountedAmountMinor.HasValue)
            ? shifts.Sum(s => s.CountedAmountMinor!.Value)
            : (long?)null;
        // Unlike the per-shift expected value, this subtracts cash expenses and uses branch-level
        // ledger totals. Example: opening 1000 + sales 5000 − refunds 300 − expenses 400 + in 200
        // − out 100 = 5400.
        var expectedSum = openingSum + ledger.CashSalesMinor - ledger.CashRefundsMinor - ledger.CashExpensesMinor + ledger.CashInMinor - ledger.CashOutMinor;
        var varianceSum = countedSum.HasValue ? countedSum.Value - expectedSum : (long?)null;

        return new CashReadModel(
            cashCount,
            openCashCount,
            openingSum,
            ledger.CashSalesMinor,
            ledger.CashRefundsMinor,
            ledger.CashExpensesMinor,
            ledger.CurrentAccountCollectionsMinor,
            ledger.CashInMinor,
            ledger.CashOutMinor,
            expectedSum,
            countedSum,
            varianceSum,
            shifts,
            movements,
            movementsTruncated,
            ledger.CurrentAccountCardCollectionsMinor,
            new BranchCashSummary(
                filter.MultiTerminalBranch,
                filter.IncludesBranchCash,
                ledger.BranchCashInMinor,
                ledger.BranchCashOutMinor));
    }

    /// <summary>
    /// Timestamps are strings because the query renders them with dialect.TimestampAsText.
    /// CountedCashMinor is nullable because a shift may not have been counted yet.
    /// </summary>
    private sealed record ShiftBaseRow(
        string ShiftId,
        string? CashierId,
        string? CashierName,
        string? TerminalId,
        string? TerminalName,
        string OpenedAt,
        string? ClosedAt,
        string Status,
        long OpeningCashMinor,
        long? CountedCashMinor,
        long RowVersion);

    /// <summary>
    /// Grouped rows are keyed by ShiftId in dictionaries, so each shift id must appear at most once
    /// per query, which GROUP BY guarantees.
    /// </summary>
    private sealed record CashSalesByShiftRow(string ShiftId, long CashSalesMinor);
    private sealed record CashRefundsByShiftRow(string ShiftId, long CashRefundsMinor);
    private sealed record MovementByShiftRow(string ShiftId, long CashInMinor, long CashOutMinor);

    /// <summary>
    /// CashierId and CashierName are nullable because users is LEFT JOINed. Yon holds the raw
    /// direction value that is mapped to "in" or "out".
    /// </summary>
    private sealed record MovementItemRow(
        string MovementId,
        string OccurredAt,
        string Kind,
        string Yon,
        string? Reason,
        long AmountMinor,
        string? CashierId,
        string? CashierName,
        string? ShiftId,
        string? ReferenceType,
        string? ReferenceId);
}
