/*
 * Builds a reconciliation summary for one report window by running a series of scalar queries, one
 * after another, on the same connection and optional transaction. Each query is narrowed by
 * tenant, the terminal filter, an optional cashier and shift, and a half-open UTC range. Completed
 * sales are compared with net payments, and the cash-ledger totals supplied by the caller are
 * compared with summed NAKIT_KASA movements linked to sales and refunds. The differences, counts
 * and a severity flag are packed into a ReportReconciliation. A separate guard helper runs a count
 * query first and runs the full select only when that count is nonzero.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
namespace Drabeno.LocalCore.Features.Reports.Queries;
public static class ReportReconciliationQuery
{
    /// <summary>
    /// Holds payment method codes with ordinal, case-sensitive comparison. The same six codes are
    /// written literally in the unknown-payment-type subquery below, so the two lists must be kept
    /// in step by hand.
    /// </summary>
    private static readonly HashSet<string> KnownPaymentMethods = new HashSet<string>(new[]
    {
        "CASH",
        "CARD",
        "CREDIT",
        "GIFT",
        "MEAL_CARD",
        "IKRAM"
    }, StringComparer.Ordinal);
    /// <summary>
    /// Every query is awaited before the next starts, so they all share one connection without
    /// overlapping. All money values are long minor units. cashLedger supplies the CashSalesMinor
    /// and CashRefundsMinor figures that the ledger queries are checked against.
    /// </summary>
    public static async Task<ReportReconciliation> RunAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        SqlDialect dialect,
        CashLedgerTotals cashLedger,
        CancellationToken ct)
    {
        // One parameter object is shared by every query, and Dapper binds its properties by name.
        // A null CashierId or ShiftId turns its filter off through the "@X IS NULL OR" pattern. Of
        // the SQL written here, only the outbox query names @BranchId.
        var scopeParams = new
        {
            TenantId = scope.TenantId,
            BranchId = scope.BranchId,
            TerminalId = filter.TerminalId,
            CashierId = filter.CashierId,
            ShiftId = filter.ShiftId,
            FromUtc = filter.FromUtc,
            ToUtc = filter.ToUtc
        };
        // Returns one row of five subqueries, each wrapped in COALESCE so an empty window yields 0
        // rather than null. Payments are netted of change_given, so a 1000 sale paid with 1500 and
        // given 500 change counts as 1000. The sales sum covers only 'Completed' sales, while the
        // unknown-method count also covers 'Refunded' ones.
        var salesVsPayments = await conn.QuerySingleAsync<SalesVsPaymentsRow>(new CommandDefinition($@"SELECT
    COALESCE((SELECT {dialect.AsLong("SUM(s.grand_total)")} FROM sales s
               WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
                 AND (@CashierId IS NULL OR s.user_id=@CashierId)
                 AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
                 AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
                 AND s.status = 'Completed'), 0) AS SalesTotalMinor,
    COALESCE((SELECT {dialect.AsLong("SUM(sp.amount - sp.change_given)")} FROM sale_payments sp
               JOIN sales s ON s.id = sp.sale_id
              WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
                AND (@CashierId IS NULL OR s.user_id=@CashierId)
                AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
                AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
                AND s.status = 'Completed'), 0) AS PaymentsTotalMinor,
    COALESCE((SELECT {dialect.AsLong("SUM(s.grand_total)")} FROM sales s
               WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
                 AND (@CashierId IS NULL OR s.user_id=@CashierId)
                 AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
                 AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
                 AND s.status = 'Refunded'), 0) AS ReturnTotalMinor,
    COALESCE((SELECT COUNT(*) FROM sale_payments sp
               JOIN sales s ON s.id = sp.sale_id
              WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
                AND (@CashierId IS NULL OR s.user_id=@CashierId)
                AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
                AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
                AND s.status IN ('Completed','Refunded')
                AND sp.method NOT IN ('CASH','CARD','CREDIT','GIFT','MEAL_CARD','IKRAM')), 0) AS UnknownPaymentTypeCount,
    COALESCE((SELECT COUNT(*) FROM sales s
               WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
                 AND (@CashierId IS NULL OR s.user_id=@CashierId)
                 AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
                 AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
                 AND s.status = 'PartiallyRefunded'), 0) AS PartiallyRefundedCount",
            scopeParams, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        // Sums SATIS movements on NAKIT_KASA accounts that reference a Sale, across all three sale
        // statuses. This is a wider status set than the 'Completed'-only sales total above.
        var cashMovementSale = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COALESCE(SUM(kh.tutar_kurus), 0)
  FROM kasa_hareket kh
  JOIN kasa_hesap ka ON ka.id = kh.kasa_hesap_id
  JOIN sales s ON s.id = kh.reference_id AND kh.reference_type = 'Sale'
 WHERE s.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("s", filter) + @"
   AND (@CashierId IS NULL OR s.user_id=@CashierId)
   AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
   AND s.status IN ('Completed','Refunded','PartiallyRefunded')
   AND ka.tip = 'NAKIT_KASA' AND kh.hareket_tipi = 'SATIS'",
            scopeParams, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        // Movements linked through SaleAlternativeCompletion are signed by yon: GIRIS adds and any
        // other value subtracts. For example, GIRIS 500 and a TRANSFER_CIKIS of 200 net to 300.
        var cashMovementAltSale = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $@"SELECT COALESCE({dialect.AsLong("SUM(CASE WHEN kh.yon = 'GIRIS' THEN kh.tutar_kurus ELSE -kh.tutar_kurus END)")}, 0)
  FROM kasa_hareket kh
  JOIN kasa_hesap ka ON ka.id = kh.kasa_hesap_id
  JOIN sales s ON s.id = kh.reference_id AND kh.reference_type = 'SaleAlternativeCompletion'
 WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
   AND (@CashierId IS NULL OR s.user_id=@CashierId)
   AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
   AND s.status IN ('Completed','Refunded','PartiallyRefunded')
   AND ka.tip = 'NAKIT_KASA' AND kh.hareket_tipi IN ('TRANSFER_GIRIS','TRANSFER_CIKIS')",
            scopeParams, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        // This combined figure is compared with cashLedger.CashSalesMinor further down.
        var cashMovementSaleTotal = cashMovementSale + cashMovementAltSale;
        // The derived table puts two sources together. It has one row per return, keyed by the
        // original sale, plus quick_refunds collapsed to one row per document_id using MIN on each
        // column. Return rows match only movements whose hareket_rolu starts with 'IADE-<refund
        // id>-', so two returns of the same sale each pick up their own movements.
        // InventoryDocument rows match on the reference alone. RefundLedger.InWindow applies the
        // window to the x columns.
        var cashMovementRefund = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $@"SELECT COALESCE({dialect.AsLong("SUM(kh.tutar_kurus)")}, 0)
  FROM kasa_hareket kh
  JOIN kasa_hesap ka ON ka.id = kh.kasa_hesap_id
  JOIN (SELECT r.id AS refund_id, 'Sale' AS ref_type, r.original_sale_id AS ref_id, r.tenant_id AS tenant_id,
               r.branch_id AS branch_id, r.terminal_id AS terminal_id, r.performed_by AS user_id, r.created_at AS created_at
          FROM returns r
        UNION ALL
        SELECT MIN(q.id), 'InventoryDocument', q.document_id, MIN(q.tenant_id), MIN(q.branch_id), MIN(q.terminal_id),
               MIN(q.user_id), MIN(q.created_at)
          FROM quick_refunds q
         GROUP BY q.document_id) x
    ON kh.reference_type = x.ref_type AND kh.reference_id = x.ref_id
   AND (x.ref_type = 'InventoryDocument' OR kh.hareket_rolu LIKE 'IADE-' || x.refund_id || '-%')
 WHERE {RefundLedger.InWindow("x", filter)}
   AND ka.tip = 'NAKIT_KASA' AND kh.hareket_tipi = 'IADE'",
            scopeParams, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        // Grouping by document_id makes the outer COUNT a count of documents, not of movement
        // lines. A SALE_RETURN document counts only when it has neither an InventoryDocument
        // kasa_hareket row nor a 'manuel' cari_hareket row pointing at it.
        var inventoryReturnOrphanCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*) FROM (
    SELECT sm.document_id AS DocumentId
      FROM stock_movements sm
     WHERE sm.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("sm", filter) + @"
       AND sm.movement_type = 'SALE_RETURN' AND sm.document_type = 'SALE_RETURN'
       AND sm.source_sale_line_id IS NOT NULL
       AND sm.occurred_at >= @FromUtc AND sm.occurred_at < @ToUtc
     GROUP BY sm.document_id
    HAVING NOT EXISTS (
        SELECT 1 FROM kasa_hareket kh
         WHERE kh.tenant_id=@TenantId AND kh.reference_type = 'InventoryDocument'
           AND kh.reference_id = sm.document_id
    ) AND NOT EXISTS (
        SELECT 1 FROM cari_hareket ch
         WHERE ch.tenant_id=@TenantId AND ch.kaynak = 'manuel' AND ch.kaynak_id = sm.document_id
    )
) orphans",
            scopeParams, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        // Shifts are placed in the window by opened_at, not by close time. Only 'Closed' shifts
        // with a non-null difference add to the sum.
        var shiftDifference = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COALESCE(SUM(sh.difference), 0)
  FROM shifts sh
 WHERE sh.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("sh", filter) + @"
   AND (@CashierId IS NULL OR sh.user_id=@CashierId)
   AND (@ShiftId IS NULL OR sh.id=@ShiftId)
   AND sh.opened_at >= @FromUtc AND sh.opened_at < @ToUtc
   AND sh.status = 'Closed' AND sh.difference IS NOT NULL",
            scopeParams, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        // Counts 'Pending' outbox events for the tenant and branch that were created in the
        // window. The terminal, cashier and shift filters are not applied here.
        var failedOutboxCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*) FROM outbox_events
 WHERE tenant_id=@TenantId AND branch_id=@BranchId
   AND created_at >= @FromUtc AND created_at < @ToUtc
   AND status = 'Pending'",
            scopeParams, tx, options.QueryTimeoutSeconds, cancellationToken: ct));
        // Positive when net payments exceed completed sales. For example, payments of 10500
        // against sales of 10000 gives 500.
        var cashDiscrepancy = salesVsPayments.PaymentsTotalMinor - salesVsPayments.SalesTotalMinor;
        // Ledger cash sales minus the combined sale movements. A nonzero value means the two
        // sources disagree.
        var paymentSaleMismatch = cashLedger.CashSalesMinor - cashMovementSaleTotal;
        // Ledger cash refunds minus the refund movements matched above.
        var cashMovementMismatch = cashLedger.CashRefundsMinor - cashMovementRefund;
        // Any nonzero difference or positive count here marks the result severe. failedOutboxCount
        // and PartiallyRefundedCount are reported but never set the flag.
        var hasSevereIssue = cashDiscrepancy != 0 || paymentSaleMismatch != 0 || cashMovementMismatch != 0
            || shiftDifference != 0 || salesVsPayments.UnknownPaymentTypeCount > 0
            || inventoryReturnOrphanCount > 0;
        return new ReportReconciliation(cashDiscrepancy, paymentSaleMismatch, cashMovementMismatch,
            shiftDifference, salesVsPayments.UnknownPaymentTypeCount, failedOutboxCount,
            salesVsPayments.PartiallyRefundedCount, inventoryReturnOrphanCount, hasSevereIssue);
    }
    /// <summary>
    /// Dapper maps columns to these parameters by the AS aliases in the query, so renaming one side
    /// without the other breaks the mapping.
    /// </summary>
    private sealed record SalesVsPaymentsRow(
        long SalesTotalMinor,
        long PaymentsTotalMinor,
        long ReturnTotalMinor,
        long UnknownPaymentTypeCount,
        long PartiallyRefundedCount);
}
internal static class ReportSqlGuard
{
    /// <summary>Runs the count query, returning an empty list without executing the
    /// select query when the count is zero.</summary>
    public static async Task<IReadOnlyList<T>> QueryGroupedAsync<T>(IDbConnection conn, IDbTransaction? tx,
        string existsSql, string querySql, object param, int timeoutSeconds, CancellationToken ct)
    {
        // existsSql must return a single number. Any nonzero result, including a negative one,
        // counts as having rows.
        var hasRows = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            existsSql, param, tx, timeoutSeconds, cancellationToken: ct)) != 0;
        if (!hasRows)
        {
            // Returns the shared empty array and skips the second round trip entirely.
            return Array.Empty<T>();
        }
        // AsList materializes the Dapper result so callers receive a concrete list.
        return (await conn.QueryAsync<T>(new CommandDefinition(
            querySql, param, tx, timeoutSeconds, cancellationToken: ct))).AsList();
    }
}
