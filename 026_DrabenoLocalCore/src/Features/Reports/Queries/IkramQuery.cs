/*
 * Builds the İkram report by reading the end-of-day totals first and then running three grouped
 * queries over one shared SQL event source: by user, by product, and a capped detail list. The
 * event source is a UNION ALL of three parts: ikram amounts on sale lines, IKRAM payments net of
 * refunds, and orphan refunds, which come in as negative amounts. Every query shares the same
 * parameter object and sale-scope predicate. The rows are then mapped into IkramReadModel, with
 * the summary figures taken unchanged from the end-of-day result.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// İkram ve ödenmez/tanımsız raporu.
/// </summary>
/// <remarks>
/// <para>
/// Satır içi ikram (<c>sale_lines.ikram_amount</c>) ile ödeme olarak gelen ikram
/// (<c>sale_payments.method = 'IKRAM'</c>) <strong>ayrı ayrı</strong> toplanır.
/// Ödeme tarafı iadeler düşülerek net tutarla gelir.
/// </para>
/// <para>
/// <strong>Tanımsız:</strong> <c>odenmez_kisi_adi</c> boş/null olan satırlar
/// <c>"Tanımsız"</c> adıyla döner.
/// </para>
/// <para>
/// <strong>İade tarafı:</strong> orphan iadelerde ad, iadenin bağlı olduğu
/// <em>orijinal</em> ödeme satırından okunur; tutar negatif olarak gelir.
/// </para>
/// </remarks>
public static class IkramQuery
{
    /// <summary>
    /// Cap on detail rows. The SQL asks for one more row than this (501), so a full 501-row result
    /// means more rows exist.
    /// </summary>
    private const int MaxDetailRows = 500;

    /// <summary>
    /// Refunded and partially refunded sales stay in scope, so their payments are netted against
    /// refunds instead of dropping out entirely.
    /// </summary>
    private const string CompletedOrRefunded =
        "s.status IN ('Completed','Refunded','PartiallyRefunded')";

    /// <summary>
    /// Net ikram payment amount. For example, amount 10000, change 2000 and refunded 3000 give
    /// 5000. COALESCE turns a payment with no matching refund into amount minus change. The odr
    /// alias only exists after the OdenmezRefundsInWindowJoin fragment is added to the query.
    /// </summary>
    private const string PaymentNetOfRefunds =
        "(sp.amount - sp.change_given - COALESCE(odr.RefundedMinor, 0))";

    /// <summary>
    /// Puts return payments and quick refunds into one column shape; column names come from the
    /// first branch. Quick refunds carry NULL for sale_payment_id, so their reason later falls back
    /// to 'Tanımsız' through the LEFT JOIN on osp.
    /// </summary>
    private const string RefundCandidates =
        "(SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,\r\n" +
        "        r.performed_by AS user_id, r.original_sale_id AS original_sale_id, rp.method AS method, rp.amount AS amount,\r\n" +
        "        rp.sale_payment_id AS sale_payment_id, r.created_at AS created_at\r\n" +
        "   FROM return_payments rp\r\n" +
        "   JOIN returns r ON r.id = rp.return_id\r\n" +
        " UNION ALL\r\n" +
        " SELECT q.id, q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.method, q.amount, NULL, q.created_at\r\n" +
        "   FROM quick_refunds q)";

    /// <summary>
    /// İkram/ödenmez toplamları, kasiyer ve ürün kırılımları ve detay listesi.
    /// </summary>
    public static async Task<IkramReadModel> RunAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        Data.SqlDialect dialect,
        CancellationToken ct)
    {
        // Supplies the gross, net, discount and ikram summary figures and the by-reason list. The
        // queries below only add the user, product and detail breakdowns.
        var endOfDay = await EndOfDayQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct);

        // Detay listesi için bir fazla satır okunur; fazlası hasMore belirtecidir.
        var scopeParams = new
        {
            scope.TenantId,
            scope.BranchId,
            filter.TerminalId,
            filter.CashierId,
            filter.ShiftId,
            filter.FromUtc,
            filter.ToUtc,
            Limit = MaxDetailRows + 1
        };

        // Satış kapsamı: tenant, terminal, kasiyer, vardiya, zaman penceresi ve durum.
        var saleScope =
            "s.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("s", filter) + "\r\n" +
            "         AND (@CashierId IS NULL OR s.user_id=@CashierId)\r\n" +
            "         AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)\r\n" +
            "         AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc\r\n" +
            "         AND " + CompletedOrRefunded;

        // İade penceresi — ödenmez iade join'inde ve orphan iade filtresinde kullanılır.
        var liveRefundCriteria = RefundLedger.InWindow("x", filter);

        // Each row is tagged LINE or PAYMENT. Payments whose net is zero or less are filtered out,
        // so fully refunded payments disappear. Orphan refunds are emitted as 0 - amount, so
        // summing per group nets them off. OccurredAt is produced as dialect-specific text and
        // parsed back in C#.
        var eventSource =
            $@"SELECT 'LINE' AS Kind, s.id AS SaleId, s.document_no AS DocumentNo,
       {dialect.TimestampAsText("s.completed_at")} AS OccurredAt,
       s.user_id AS UserId, COALESCE(s.cashier_name_snapshot, u.full_name, '(bilinmiyor)') AS UserName,
       sl.product_id AS ProductId, sl.product_name AS ProductName,
       COALESCE(NULLIF(sl.ikram_reason, ''), 'İkram') AS Reason, sl.ikram_amount AS AmountMinor
  FROM sale_lines sl
  JOIN sales s ON s.id = sl.sale_id
  LEFT JOIN users u ON u.id = s.user_id AND u.tenant_id = s.tenant_id
 WHERE {saleScope}
   AND sl.ikram_amount > 0
UNION ALL
SELECT 'PAYMENT' AS Kind, s.id AS SaleId, s.document_no AS DocumentNo,
       {dialect.TimestampAsText("s.completed_at")} AS OccurredAt,
       s.user_id AS UserId, COALESCE(s.cashier_name_snapshot, u.full_name, '(bilinmiyor)') AS UserName,
       NULL AS ProductId, NULL AS ProductName,
       COALESCE(NULLIF(sp.odenmez_kisi_adi, ''), 'Tanımsız') AS Reason, {PaymentNetOfRefunds} AS AmountMinor
  FROM sale_payments sp
  JOIN sales s ON s.id = sp.sale_id
  LEFT JOIN users u ON u.id = s.user_id AND u.tenant_id = s.tenant_id
  {EndOfDayQuery.OdenmezRefundsInWindowJoin(dialect, liveRefundCriteria)}
 WHERE {saleScope}
   AND sp.method = 'IKRAM'
   AND {PaymentNetOfRefunds} > 0
UNION ALL
SELECT 'PAYMENT' AS Kind, x.original_sale_id AS SaleId, os.document_no AS DocumentNo,
       {dialect.TimestampAsText("x.created_at")} AS OccurredAt,
       x.user_id AS UserId, COALESCE(u.full_name, '(bilinmiyor)') AS UserName,
       NULL AS ProductId, NULL AS ProductName,
       COALESCE(NULLIF(osp.odenmez_kisi_adi, ''), 'Tanımsız') AS Reason, 0 - x.amount AS AmountMinor
  FROM {RefundCandidates} x
  LEFT JOIN sale_payments osp ON osp.id = x.sale_payment_id
  LEFT JOIN sales os ON os.id = x.original_sale_id
  LEFT JOIN users u ON u.id = x.user_id AND u.tenant_id = x.tenant_id
 WHERE {EndOfDayQuery.OdenmezOrphanRefunds(liveRefundCriteria, saleScope)}";

        // Üç kaynaktan herhangi birinde satır olup olmadığı.
        var existsSql =
            $@"SELECT EXISTS(
    SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
     WHERE {saleScope} AND sl.ikram_amount > 0
    UNION ALL
    SELECT 1 FROM sale_payments sp JOIN sales s ON s.id = sp.sale_id
      {EndOfDayQuery.OdenmezRefundsInWindowJoin(dialect, liveRefundCriteria)}
     WHERE {saleScope} AND sp.method = 'IKRAM' AND {PaymentNetOfRefunds} > 0
    UNION ALL
    SELECT 1 FROM {RefundCandidates} x WHERE {EndOfDayQuery.OdenmezOrphanRefunds(liveRefundCriteria, saleScope)})";

        // Per-user totals. PaymentCount counts only positive PAYMENT rows, so a refund lowers the
        // total but not the count. For example, a payment of 5000 and a refund of -2000 give a
        // total of 3000 and a count of 1. Users are ordered by combined total, then by name.
        var userRows = await ReportSqlGuard.QueryGroupedAsync<UserRow>(conn, tx,
            existsSql,
            $@"SELECT u.UserId, u.UserName, u.PaymentTotalMinor, u.PaymentCount, u.LineTotalMinor, u.LineCount
  FROM (
    SELECT x.UserId AS UserId, x.UserName AS UserName,
           COALESCE({dialect.AsLong("SUM(CASE WHEN x.Kind = 'PAYMENT' THEN x.AmountMinor ELSE 0 END)")}, 0) AS PaymentTotalMinor,
           COALESCE({dialect.AsLong("SUM(CASE WHEN x.Kind = 'PAYMENT' AND x.AmountMinor > 0 THEN 1 ELSE 0 END)")}, 0) AS PaymentCount,
           COALESCE({dialect.AsLong("SUM(CASE WHEN x.Kind = 'LINE' THEN x.AmountMinor ELSE 0 END)")}, 0) AS LineTotalMinor,
           COALESCE({dialect.AsLong("SUM(CASE WHEN x.Kind = 'LINE' THEN 1 ELSE 0 END)")}, 0) AS LineCount
      FROM ({eventSource}) x
     GROUP BY x.UserId, x.UserName
  ) u
 -- PostgreSQL ORDER BY ifadesinde SELECT takma adını kabul etmez (42703) → alt sorgu sütunu üzerinden sırala.
 ORDER BY u.PaymentTotalMinor + u.LineTotalMinor DESC, u.UserName",
            scopeParams,
            options.QueryTimeoutSeconds,
            ct);

        // Ürün kırılımı yalnız ikram satırlarından üretilir (ödenmez ürün değildir).
        var productExistsSql =
            $@"SELECT EXISTS(
    SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
     WHERE {saleScope} AND sl.ikram_amount > 0)";

        // Reads only LINE rows, and its existence check covers only the sale-line source to match.
        // Rows with the same ProductId and ProductName form one group.
        var productRows = await ReportSqlGuard.QueryGroupedAsync<ProductRow>(conn, tx,
            productExistsSql,
            $@"SELECT x.ProductId, x.ProductName,
       COALESCE({dialect.AsLong("SUM(x.AmountMinor)")}, 0) AS LineTotalMinor,
       COUNT(*) AS LineCount
  FROM ({eventSource}) x
 WHERE x.Kind = 'LINE'
 GROUP BY x.ProductId, x.ProductName
 ORDER BY LineTotalMinor DESC, x.ProductName",
            scopeParams,
            options.QueryTimeoutSeconds,
            ct);

        // LIMIT @Limit = MaxDetailRows + 1; fazla satır hasMore'u belirler.
        var detailRows = await ReportSqlGuard.QueryGroupedAsync<DetailRow>(conn, tx,
            existsSql,
            $@"SELECT x.Kind, x.DocumentNo, x.OccurredAt, x.UserName, x.ProductName, x.Reason, x.AmountMinor
  FROM ({eventSource}) x
 ORDER BY x.OccurredAt DESC, x.DocumentNo, x.Kind
 LIMIT @Limit",
            scopeParams,
            options.QueryTimeoutSeconds,
            ct);

        // Holds up to MaxDetailRows + 1 rows because of LIMIT @Limit.
        var resolved = detailRows;
        // With 501 rows, hasMore is true and 500 are kept. With 500 or fewer, hasMore is false and
        // all are kept.
        var hasMore = resolved.Count > MaxDetailRows;
        // Takes the cap, then turns the text timestamp back into UTC through ParseUtc. Refund rows
        // keep their negative amounts.
        var detail = resolved
            .Take(MaxDetailRows)
            .Select(r => new IkramDetailItem(
                ReportTimeHelper.ParseUtc(r.OccurredAt),
                r.Kind,
                r.DocumentNo,
                r.ProductName,
                r.Reason,
                r.UserName,
                r.AmountMinor))
            .ToArray();

        // The ikram payment totals here come from the end-of-day query, not from the user
        // breakdown. A null product name is shown as "(ürün)".
        return new IkramReadModel(
            endOfDay.GrossSalesMinor,
            endOfDay.NetSalesMinor,
            endOfDay.DiscountTotalMinor,
            endOfDay.IkramPaymentTotalMinor,
            endOfDay.IkramPaymentCount,
            endOfDay.IkramLineTotalMinor,
            endOfDay.IkramLineCount,
            endOfDay.IkramByReason,
            userRows.Select(r => new IkramUserItem(
                    r.UserId, r.UserName, r.PaymentTotalMinor, r.PaymentCount, r.LineTotalMinor, r.LineCount))
                .ToArray(),
            productRows.Select(r => new IkramProductItem(
                    r.ProductId, r.ProductName ?? "(ürün)", r.LineTotalMinor, r.LineCount))
                .ToArray(),
            detail,
            hasMore);
    }

    /// <summary>
    /// Dapper fills these properties by matching the SELECT aliases, so renaming either side breaks
    /// the mapping.
    /// </summary>
    private sealed class UserRow
    {
        public string UserId { get; set; } = null!;
        public string UserName { get; set; } = string.Empty;
        /// <summary>
        /// Can be zero or negative when a user's orphan refund rows outweigh their positive ikram
        /// payments.
        /// </summary>
        public long PaymentTotalMinor { get; set; }
        /// <summary>
        /// Counts only positive payment rows, so refunds never reduce it.
        /// </summary>
        public long PaymentCount { get; set; }
        public long LineTotalMinor { get; set; }
        public long LineCount { get; set; }
    }

    /// <summary>
    /// One row per product group, built from ikram line amounts only.
    /// </summary>
    private sealed class ProductRow
    {
        /// <summary>
        /// Nullable because it is read straight from sale_lines.product_id. A null value forms its
        /// own group.
        /// </summary>
        public string? ProductId { get; set; }
        /// <summary>
        /// Null here becomes "(ürün)" when the row is mapped to IkramProductItem.
        /// </summary>
        public string? ProductName { get; set; }
        public long LineTotalMinor { get; set; }
        public long LineCount { get; set; }
    }

    /// <summary>
    /// One row of the detail list, ordered newest first and then by document number and kind.
    /// </summary>
    private sealed class DetailRow
    {
        /// <summary>
        /// Either LINE or PAYMENT. Refund rows are also tagged PAYMENT and are told apart only by
        /// their negative amount.
        /// </summary>
        public string Kind { get; set; } = string.Empty;
        public string DocumentNo { get; set; } = string.Empty;
        /// <summary>
        /// Dialect-specific timestamp text, parsed into UTC by ReportTimeHelper.ParseUtc.
        /// </summary>
        public string OccurredAt { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        /// <summary>
        /// Always null for PAYMENT rows, since those branches select NULL AS ProductName.
        /// </summary>
        public string? ProductName { get; set; }
        /// <summary>
        /// For LINE rows, the ikram reason or 'İkram'. For PAYMENT rows, the non-paying person's
        /// name or 'Tanımsız'.
        /// </summary>
        public string Reason { get; set; } = string.Empty;
        /// <summary>
        /// Minor currency units, negative for orphan refund rows.
        /// </summary>
        public long AmountMinor { get; set; }
    }
}
