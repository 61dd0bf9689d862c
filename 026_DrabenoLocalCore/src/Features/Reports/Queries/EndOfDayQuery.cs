/*
 * Builds the end-of-day report for one tenant and filter window by running a series of aggregate
 * SQL queries over sales, sale lines, payments, the refund ledger and shifts, then merging their
 * results in memory into an EndOfDayReadModel. Every query shares the same parameter object,
 * transaction, timeout and cancellation token, and they are awaited one after another on the one
 * connection. Sale-side figures are windowed on completed_at, while refund-side figures use the
 * RefundLedger window, so a refund in the window can belong to an earlier sale. Cash totals come
 * from CashLedgerAggregate unless the caller passes them in.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Features.Reports.Queries;

public static partial class EndOfDayQuery
{
    // T-071: ödeme toplamı yalnız tamamlanmış receipt'ler (Cancelled/Draft hariç).
    private const string CompletedOrRefunded =
        "s.status IN ('Completed','Refunded','PartiallyRefunded')";

    // v0065: ödenmez satırının net tutarı — ödeme − para üstü − bağlı iade toplamı.
    internal const string OdenmezNetAmount = "(sp.amount - sp.change_given - COALESCE(odr.RefundedMinor, 0))";

    // cashLedger parametresi opsiyonel: verilmezse CashLedgerAggregate ile
    // hesaplanır; çağıran önceden hesapladıysa paylaştırabilir.
    public static async Task<EndOfDayReadModel> RunAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, SqlDialect dialect, CancellationToken ct,
        CashLedgerTotals? cashLedger = null)
    {
        // Dapper binds these members by name to the @TenantId, @CashierId and similar parameters
        // in every query below. A null CashierId or ShiftId switches its filter off through the
        // "@X IS NULL OR ..." pattern.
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
        // Shared WHERE fragment for every sale-side query, and it needs the sales alias s. The
        // window is half-open: a sale completed exactly at ToUtc belongs to the next window. The
        // status list leaves out cancelled and draft sales.
        var saleScope =
            "s.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("s", filter) + @"
   AND (@CashierId IS NULL OR s.user_id=@CashierId)
   AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
   AND s.status IN ('Completed','Refunded','PartiallyRefunded')";

        // T-126: iade (returns + quick_refunds) tarihe = created_at (gerçek iade anı).
        var refundScope = RefundLedger.InWindow("x", filter);

        // Gross adds total_discount back onto grand_total. For example, a 900 sale with 100
        // discount counts as 1000 gross. COALESCE turns an empty window into zeros rather than
        // nulls. SaleWithRefundCount counts receipts whose status is Refunded or
        // PartiallyRefunded, and it is later subtracted from ReceiptCount for the average.
        var totals = await conn.QuerySingleAsync<TotalsRow>(new CommandDefinition(
            $@"SELECT
    COALESCE({dialect.AsLong("SUM(s.grand_total + s.total_discount)")}, 0) AS GrossSalesMinor,
    COALESCE({dialect.AsLong("SUM(s.total_discount)")}, 0) AS DiscountTotalMinor,
    COALESCE({dialect.AsLong("SUM(s.ikram_total)")}, 0) AS IkramLineTotalMinor,
    COUNT(*) AS ReceiptCount,
    COALESCE({dialect.AsLong("SUM(CASE WHEN s.status IN ('Refunded','PartiallyRefunded') THEN 1 ELSE 0 END)")}, 0) AS SaleWithRefundCount
  FROM sales s
 WHERE {saleScope}",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // Refunds are summed from the refund ledger in the refund window, not the sale window. The
        // original_sale_id values are counted as DISTINCT, so two refunds against one receipt give
        // a ReturnedReceiptCount of 1.
        var refunds = await conn.QuerySingleAsync<RefundTotalsRow>(new CommandDefinition(
            $@"SELECT COALESCE({dialect.AsLong("SUM(x.amount)")}, 0) AS ReturnTotalMinor,
       COUNT(DISTINCT x.original_sale_id) AS ReturnedReceiptCount
  FROM {RefundLedger.Events} x
 WHERE {refundScope}",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // v0067: cancel_kind sınıfları — "PaymentFailed" (terminal yanıt
        // vermedi) iptal toplamlarından çıkarılır, ayrı satırda görünür.
        var cancelled = await conn.QuerySingleAsync<CancelledRow>(new CommandDefinition(
            $@"SELECT COALESCE({dialect.AsLong("SUM(CASE WHEN COALESCE(s.cancel_kind,'User') <> 'PaymentFailed' THEN 1 ELSE 0 END)")}, 0) AS CancelledSaleCount,
       COALESCE({dialect.AsLong("SUM(CASE WHEN COALESCE(s.cancel_kind,'User') <> 'PaymentFailed' THEN s.grand_total ELSE 0 END)")}, 0) AS CancelledTotalMinor,
       COALESCE({dialect.AsLong("SUM(CASE WHEN s.cancel_kind = 'PaymentFailed' THEN 1 ELSE 0 END)")}, 0) AS PaymentFailedAttemptCount,
       COALESCE({dialect.AsLong("SUM(CASE WHEN s.cancel_kind = 'PaymentFailed' THEN s.grand_total ELSE 0 END)")}, 0) AS PaymentFailedAttemptTotalMinor
  FROM sales s
 WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
   AND (@CashierId IS NULL OR s.user_id=@CashierId)
   AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
   AND s.status='Cancelled'",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // v0071: terminal tarafından gerçekleştirilemeyen kart iadeleri ayrı
        // satırda gösterilir.
        var pendingCardRefund = await conn.QuerySingleAsync<PendingCardRefundRow>(new CommandDefinition(
            $@"SELECT COUNT(*) AS PendingCardRefundCount,
       COALESCE({dialect.AsLong("SUM(r.card_refund_amount)")}, 0) AS PendingCardRefundTotalMinor
  FROM {RefundLedger.Events} x
  JOIN returns r ON r.id = x.refund_id AND x.kind = 'RECEIPT'
 WHERE {refundScope}
   AND r.card_refund_status IN ('SkippedNoDevice','Unreachable','MissingBankReference')",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // Mali belgesi tamamlanmamış satışlar: grand_total − penceredeki iadeleri.
        var unfiscalized = await conn.QuerySingleAsync<UnfiscalizedRow>(new CommandDefinition(
            $@"SELECT (SELECT COUNT(*) FROM sales s
         WHERE {saleScope} AND s.fiscal_status NOT IN ('FiscalCompleted','NotRequired')) AS UnfiscalizedSalesCount,
       COALESCE((SELECT {dialect.AsLong("SUM(s.grand_total)")} FROM sales s
         WHERE {saleScope} AND s.fiscal_status NOT IN ('FiscalCompleted','NotRequired')), 0)
       - COALESCE((SELECT {dialect.AsLong("SUM(x.amount)")} FROM {RefundLedger.Events} x
           JOIN sales os ON os.id = x.original_sale_id
          WHERE {refundScope} AND os.fiscal_status NOT IN ('FiscalCompleted','NotRequired')), 0)
           AS UnfiscalizedSalesTotalMinor",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // Harici kartla alınıp mali belgede nakit olarak geçen ödemeler.
        var externalCardAsCash = await conn.QuerySingleAsync<ExternalCardAsCashRow>(new CommandDefinition(
            $@"SELECT COUNT(DISTINCT s.id) AS ExternalCardAsCashCount,
       COALESCE({dialect.AsLong("SUM(sp.amount - sp.change_given)")}, 0) AS ExternalCardAsCashTotalMinor
  FROM sale_payments sp JOIN sales s ON s.id = sp.sale_id
 WHERE {saleScope} AND sp.fiscal_tender_override = 'CASH' AND sp.okc_disi = 0",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // Considers only payments with okc_disi = 1 and splits them by whether the sale's
        // fiscal_status is NotRequired. Counts are distinct sales, and amounts are net of change
        // given. A sale with two such payments counts once but adds both amounts.
        var okcDisi = await conn.QuerySingleAsync<OkcDisiRow>(new CommandDefinition(
            $@"SELECT COUNT(DISTINCT CASE WHEN s.fiscal_status = 'NotRequired' THEN s.id END) AS NotRequiredCount,
       COALESCE({dialect.AsLong("SUM(CASE WHEN s.fiscal_status = 'NotRequired' THEN sp.amount - sp.change_given ELSE 0 END)")}, 0) AS NotRequiredTotalMinor,
       COUNT(DISTINCT CASE WHEN s.fiscal_status <> 'NotRequired' THEN s.id END) AS IkramCount,
       COALESCE({dialect.AsLong("SUM(CASE WHEN s.fiscal_status <> 'NotRequired' THEN sp.amount - sp.change_given ELSE 0 END)")}, 0) AS IkramTotalMinor
  FROM sale_payments sp JOIN sales s ON s.id = sp.sale_id
 WHERE {saleScope} AND sp.okc_disi = 1",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // Counts sale lines, not sales, with a positive ikram_amount. A receipt with three such
        // lines adds 3.
        var ikramCountDynamic = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*)
  FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
 WHERE " + saleScope + @"
   AND sl.ikram_amount > 0",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));
        // The UNION ALL has three branches. The first gives one LINE row per discounted line, with
        // an empty reason shown as 'İkram'. The second gives one PAYMENT row per IkramMethod
        // payment whose net (amount − change − joined refunds) is positive. The third gives
        // negative PAYMENT rows with Cnt 0 for refunds matched by OdenmezOrphanRefunds, so they
        // reduce a person's amount without adding to its count. Grouping is left to LINQ below.
        var ikramReasonRawRows = await SafeListQuery.QueryListSafeAsync<IkramReasonRow>(conn, new CommandDefinition(
            $@"SELECT x.Kind, x.Reason, x.AmountMinor, x.Cnt
  FROM (
      SELECT 'LINE' AS Kind, COALESCE(NULLIF(sl.ikram_reason, ''), 'İkram') AS Reason,
             sl.ikram_amount AS AmountMinor, 1 AS Cnt
        FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
       WHERE {saleScope} AND sl.ikram_amount > 0
      UNION ALL
      -- Ödenmez: kırılım KİŞİYE göre (0183 ad snapshot'ı); eski kayıtlar (kişisiz) 'Tanımsız'.
      SELECT 'PAYMENT' AS Kind, COALESCE(NULLIF(sp.odenmez_kisi_adi, ''), 'Tanımsız') AS Reason,
             {OdenmezNetAmount} AS AmountMinor, 1 AS Cnt
        FROM sale_payments sp JOIN sales s ON s.id = sp.sale_id
        {OdenmezRefundsInWindowJoin(dialect, refundScope)}
       WHERE {saleScope} AND sp.method = '{IkramMethod}' AND {OdenmezNetAmount} > 0
      UNION ALL
      SELECT 'PAYMENT' AS Kind, COALESCE(NULLIF(osp.odenmez_kisi_adi, ''), 'Tanımsız') AS Reason,
             0 - x.amount AS AmountMinor, 0 AS Cnt
        FROM {RefundLedger.PaymentLegs} x
        LEFT JOIN sale_payments osp ON osp.id = x.sale_payment_id
       WHERE {OdenmezOrphanRefunds(refundScope, saleScope)}
  ) x",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));
        // v0065: yenen/içilen satırı — Kind × Reason gruplama (SQLite/Postgres
        // uyuşmazlığı yok, LINQ'te), tutarı sıfır olanlar atlanır.
        var ikramReasonRows = ikramReasonRawRows
            .GroupBy(r => (r.Kind, r.Reason))
            .Select(g => new IkramReasonRow(g.Key.Kind, g.Key.Reason,
                g.Sum(r => r.AmountMinor), g.Sum(r => r.Cnt)))
            .Where(r => r.AmountMinor != 0)
            .OrderByDescending(r => r.AmountMinor).ThenBy(r => r.Kind, StringComparer.Ordinal)
            .ThenBy(r => r.Reason, StringComparer.Ordinal)
            .ToList();

        // VAT: satış yönü sale_lines üzerinden; iade yönü iade edilen satırın
        // oranıyla, iade edilen miktar kadar düşülür.
        var vatSaleExistsSql = @"SELECT EXISTS(
    SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
     WHERE " + saleScope + ")";
        // Sale-side VAT is grouped by rate in basis points, taken straight from the stored
        // line_net, vat_amount and line_total. The EXISTS probe and the grouped query are both
        // passed to ReportSqlGuard.
        var vatSaleRows = await ReportSqlGuard.QueryGroupedAsync<VatRow>(conn, tx, vatSaleExistsSql, $@"SELECT sl.vat_rate_bp AS VatRateBp,
       COALESCE({dialect.AsLong("SUM(sl.line_net)")}, 0) AS TaxableAmountMinor,
       COALESCE({dialect.AsLong("SUM(sl.vat_amount)")}, 0) AS VatAmountMinor,
       COALESCE({dialect.AsLong("SUM(sl.line_total)")}, 0) AS GrossAmountMinor
  FROM sale_lines sl
  JOIN sales s ON s.id = sl.sale_id
 WHERE {saleScope}
 GROUP BY sl.vat_rate_bp", scopeParams, options.QueryTimeoutSeconds, ct);

        // The probe joins refund lines to their original sale lines, the same join the grouped
        // refund VAT query relies on for the rate.
        var vatRefundExistsSql = $@"SELECT EXISTS(
    SELECT 1 FROM {RefundLedger.Lines} x JOIN sale_lines sl ON sl.id = x.original_sale_line_id
     WHERE {refundScope})";
        // Each refunded line is valued in proportion to the share of the line returned. For
        // example, line_net 1000 on quantity 4 with 1 returned gives 1000·1/4 = 250. A zero
        // quantity yields 0 instead of dividing by zero.
        var vatRefundRows = await ReportSqlGuard.QueryGroupedAsync<VatRow>(conn, tx, vatRefundExistsSql, $@"SELECT sl.vat_rate_bp AS VatRateBp,
       COALESCE({dialect.AsLong("SUM(CASE WHEN sl.quantity = 0 THEN 0 ELSE (sl.line_net * x.returned_quantity) / sl.quantity END)")}, 0) AS TaxableAmountMinor,
       COALESCE({dialect.AsLong("SUM(CASE WHEN sl.quantity = 0 THEN 0 ELSE (sl.vat_amount * x.returned_quantity) / sl.quantity END)")}, 0) AS VatAmountMinor,
       COALESCE({dialect.AsLong("SUM(CASE WHEN sl.quantity = 0 THEN 0 ELSE (sl.line_total * x.returned_quantity) / sl.quantity END)")}, 0) AS GrossAmountMinor
  FROM {RefundLedger.Lines} x
  JOIN sale_lines sl ON sl.id = x.original_sale_line_id
 WHERE {refundScope}
 GROUP BY sl.vat_rate_bp", scopeParams, options.QueryTimeoutSeconds, ct);

        // Takes the union of rates from both sides, so a rate seen only in refunds still gets a
        // row, with negative amounts. Rows are ordered by ascending rate.
        var vatRows = vatSaleRows.Select(r => r.VatRateBp)
            .Union(vatRefundRows.Select(r => r.VatRateBp))
            .OrderBy(rate => rate)
            .Select(rate =>
            {
                // Both source lists were grouped by vat_rate_bp in SQL, so each lookup finds at
                // most one row per rate.
                var sale = vatSaleRows.FirstOrDefault(r => r.VatRateBp == rate);
                var refund = vatRefundRows.FirstOrDefault(r => r.VatRateBp == rate);
                // A missing side counts as 0. For example, sale taxable 5000 and refund 250 at the
                // same rate give 4750.
                return new VatRow(rate,
                    (sale?.TaxableAmountMinor ?? 0) - (refund?.TaxableAmountMinor ?? 0),
                    (sale?.VatAmountMinor ?? 0) - (refund?.VatAmountMinor ?? 0),
                    (sale?.GrossAmountMinor ?? 0) - (refund?.GrossAmountMinor ?? 0));
            })
            .ToList();

        // Ödeme kırılımı: yöntem × yöntem kodu gruplanır, iade ayrı düşülür.
        var paymentExistsSql = @"SELECT EXISTS(
    SELECT 1 FROM sale_payments sp JOIN sales s ON s.id = sp.sale_id
     WHERE " + saleScope + ")";
        // Payments are grouped by method and method code, and each amount subtracts change_given,
        // so a 200 cash payment with 50 change counts as 150.
        var grossPaymentLegRows = await ReportSqlGuard.QueryGroupedAsync<PaymentKodRow>(conn, tx, paymentExistsSql, $@"SELECT sp.method AS PaymentTypeCode,
       sp.payment_method_kod AS PaymentMethodKod,
       COALESCE({dialect.AsLong("SUM(sp.amount - sp.change_given)")}, 0) AS AmountMinor,
       COUNT(*) AS TransactionCount
  FROM sale_payments sp
  JOIN sales s ON s.id = sp.sale_id
 WHERE {saleScope}
 GROUP BY sp.method, sp.payment_method_kod", scopeParams, options.QueryTimeoutSeconds, ct);
        // Rolls the per-code rows up to one row per method by summing amounts and transaction
        // counts, ordered ordinally by method. Refunds are not yet subtracted here.
        var grossPaymentRows = grossPaymentLegRows
            .GroupBy(r => r.PaymentTypeCode, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new PaymentRow(g.Key,
                g.Sum(r => r.AmountMinor), g.Sum(r => r.TransactionCount)))
            .ToList();

        // A null sale_channel is reported as 'pos'. FiscalizedAmountMinor includes only payments
        // on FiscalCompleted sales whose okc_disi is 0. The GROUP BY repeats the same expressions
        // as the SELECT so both group identically.
        var channelPaymentLegRows = await ReportSqlGuard.QueryGroupedAsync<ChannelPaymentKodRow>(conn, tx, paymentExistsSql, $@"SELECT COALESCE(s.sale_channel, 'pos') AS ChannelCode,
       {RestaurantSubtypeSql.Expr} AS ChannelSubtype,
       sp.method AS PaymentTypeCode,
       sp.payment_method_kod AS PaymentMethodKod,
       COALESCE({dialect.AsLong("SUM(sp.amount - sp.change_given)")}, 0) AS AmountMinor,
       COUNT(*) AS TransactionCount,
       COALESCE({dialect.AsLong("SUM(CASE WHEN s.fiscal_status='FiscalCompleted' AND sp.okc_disi = 0 THEN sp.amount - sp.change_given ELSE 0 END)")}, 0)
           AS FiscalizedAmountMinor
  FROM sale_payments sp
  JOIN sales s ON s.id = sp.sale_id
  {RestaurantSubtypeSql.Joins("s")}
 WHERE {saleScope}
 GROUP BY COALESCE(s.sale_channel, 'pos'), {RestaurantSubtypeSql.Expr}, sp.method, sp.payment_method_kod", scopeParams, options.QueryTimeoutSeconds, ct);

        // Iade satırları sp.method + sp.payment_method_kod (FK üzerinden); orphan iade atlanır (alt sınır).
        var payExistsSql = $"SELECT EXISTS(SELECT 1 FROM {RefundLedger.PaymentLegs} x WHERE {refundScope})";
        // Refund legs are grouped by the refund leg's own method and by the original payment's
        // method and code. The LEFT JOIN keeps legs with no matching original payment, leaving
        // OriginalMethod and OriginalMethodKod null.
        var refundPaymentLegRows = await ReportSqlGuard.QueryGroupedAsync<RefundPaymentKodRow>(conn, tx, payExistsSql, $@"SELECT x.method AS PaymentTypeCode,
       osp.method AS OriginalMethod,
       osp.payment_method_kod AS OriginalMethodKod,
       COALESCE({dialect.AsLong("SUM(x.amount)")}, 0) AS AmountMinor
  FROM {RefundLedger.PaymentLegs} x
  LEFT JOIN sale_payments osp ON osp.id = x.sale_payment_id
 WHERE {refundScope}
 GROUP BY x.method, osp.method, osp.payment_method_kod", scopeParams, options.QueryTimeoutSeconds, ct);
        // Totals refunds per refund-leg method, so one method's refunds are netted together
        // whatever the original payment was.
        var refundByMethod = refundPaymentLegRows
            .GroupBy(r => r.PaymentTypeCode, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.AmountMinor), StringComparer.Ordinal);
        // A `with` copy keeps the transaction count unchanged and subtracts only the amount; a
        // method with no refunds subtracts 0. For example, CASH gross 5000 with 300 refunded gives
        // 4700.
        var paymentRows = grossPaymentRows
            .Select(r => r with { AmountMinor = r.AmountMinor - refundByMethod.GetValueOrDefault(r.PaymentTypeCode) })
            .ToList();
        // Runs in ordinal key order, so methods that appear only in refunds are appended after the
        // gross rows in a stable order.
        foreach (var (method, pm) in refundByMethod.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // Adds a refund-only method as a negative row with 0 transactions. For example, a 300
            // refund to CARD with no card sales in the window gives CARD −300.
            if (paymentRows.All(r => r.PaymentTypeCode != method))
                paymentRows.Add(new PaymentRow(method, -pm, 0));
        }

        // The tenant's method names are loaded once and reused by both the per-method and
        // per-channel class breakdowns.
        var methodNames = await PaymentMethodBreakdown.LoadNamesAsync(conn, tx, scope.TenantId, options.QueryTimeoutSeconds, ct);
        // Sale legs keep their amounts and counts, while refund legs are negated with a count of
        // 0. Feeding both into ByClass nets refunds inside each class; the codes come from SaleKod
        // or RefundKod respectively.
        var paymentMethodsByClass = PaymentMethodBreakdown.ByClass(
            grossPaymentLegRows.Select(r => new PaymentMethodBreakdown.Leg(
                r.PaymentTypeCode, PaymentMethodBreakdown.SaleKod(r.PaymentTypeCode, r.PaymentMethodKod),
                r.AmountMinor, r.TransactionCount))
            .Concat(refundPaymentLegRows.Select(r => new PaymentMethodBreakdown.Leg(
                r.PaymentTypeCode, PaymentMethodBreakdown.RefundKod(r.PaymentTypeCode,
                    r.OriginalMethod, r.OriginalMethodKod), -r.AmountMinor, 0))),
            methodNames);
        // v0067+ kanal kırılımı: satış kanalı × alt tip × ödeme yöntemi.
        var channelPaymentRows = channelPaymentLegRows
            .GroupBy(r => (r.ChannelCode, Subtype: RestaurantSubtypeSql.Normalize(r.ChannelCode, r.ChannelSubtype), r.PaymentTypeCode))
            .OrderBy(g => g.Key.ChannelCode, StringComparer.Ordinal)
            .ThenBy(g => RestaurantSubtypeSql.Order(g.Key.Subtype))
            .ThenBy(g => g.Key.Subtype ?? "", StringComparer.Ordinal)
            .ThenBy(g => g.Key.PaymentTypeCode, StringComparer.Ordinal)
            .Select(g => new ChannelPaymentRow(g.Key.ChannelCode, g.Key.Subtype, g.Key.PaymentTypeCode,
                g.Sum(r => r.AmountMinor), g.Sum(r => r.TransactionCount), g.Sum(r => r.FiscalizedAmountMinor),
                PaymentMethodBreakdown.ByClass(
                    g.Select(r => new PaymentMethodBreakdown.Leg(
                        r.PaymentTypeCode, PaymentMethodBreakdown.SaleKod(r.PaymentTypeCode, r.PaymentMethodKod),
                        r.AmountMinor, r.TransactionCount)),
                    methodNames)[g.Key.PaymentTypeCode]))
            .ToList();

        // Vardiya kasası: pencereyle kesişen vardiyaların açılış ve sayım tutarları.
        var shiftRows = (await conn.QueryAsync<ShiftCashRow>(new CommandDefinition(
            @"SELECT sh.opening_cash AS OpeningCashMinor, sh.counted_cash AS CountedCashMinor, sh.status AS Status
  FROM shifts sh
 WHERE sh.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("sh", filter) + @"
   AND (@CashierId IS NULL OR sh.user_id=@CashierId)
   AND (@ShiftId IS NULL OR sh.id=@ShiftId)
   AND sh.opened_at < @ToUtc AND (sh.closed_at IS NULL OR sh.closed_at >= @FromUtc)",
            scopeParams,
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct))).AsList();

        // Nakit hareketleri tek kaynaktan (CashLedgerAggregate); çağıran verdiyse o kullanılır.
        var cash = cashLedger ?? await CashLedgerAggregate.ComputeAsync(conn, tx, scope, filter, options, dialect, ct);

        // The refund total comes from the refund-window query, so it may include refunds of sales
        // completed before FromUtc.
        var totalRefund = refunds.ReturnTotalMinor;
        // Net sales is gross minus refunds minus discount. For example, gross 1000, refunds 200
        // and discount 100 give 700.
        var ttYalı = totals.GrossSalesMinor - totalRefund - totals.DiscountTotalMinor;
        // Receipts that carry any refund are left out of the divisor. For example, 10 receipts
        // with 2 refunded give 8.
        var toYalı = totals.ReceiptCount - totals.SaleWithRefundCount;
        // A zero divisor yields 0 and avoids dividing by zero. Otherwise the division uses
        // RoundingMode.Floor; for example, 700 over 8 is 87.5 before rounding.
        var avgS = toYalı > 0 ? MoneyMath.DivideRounded(ttYalı, toYalı, RoundingMode.Floor) : 0L;
        // Opening cash is summed over every shift overlapping the window. That includes shifts
        // opened before FromUtc and open shifts, whose closed_at is null.
        var openingSum = shiftRows.Sum(r => r.OpeningCashMinor);
        // Only shifts whose status equals the exact string "Open" are counted.
        var openCount = shiftRows.Count(r => r.Status == "Open");
        // A counted total exists only when there is at least one shift and every shift has a
        // counted amount. A single uncounted shift makes the whole value null rather than a
        // partial sum.
        var countedOrNull = shiftRows.Count > 0 && shiftRows.All(r => r.CountedCashMinor.HasValue)
            ? shiftRows.Sum(r => r.CountedCashMinor!.Value) : (long?)null;
        // Expected cash is opening + cash sales − cash refunds − expenses + cash in − cash out.
        // For example, 1000 + 5000 − 300 − 200 + 0 − 500 gives 5000.
        var expectedCash = openingSum + cash.CashSalesMinor - cash.CashRefundsMinor - cash.CashExpensesMinor + cash.CashInMinor - cash.CashOutMinor;
        // The difference is counted minus expected, so a shortfall is negative. For example,
        // counted 4900 against expected 5000 gives −100.
        var dm = countedOrNull.HasValue
            ? countedOrNull.Value - expectedCash
            : (long?)null;
        // The IkramMethod amount and count are read from paymentRows, so the amount is already net
        // of refunds, and both are 0 when the method is absent. A method without a class breakdown
        // gets an empty array. Courier cash is queried only when neither a cashier nor a shift
        // filter is set; otherwise it is null.
        return new EndOfDayReadModel(
            totals.GrossSalesMinor,
            totalRefund,
            totals.DiscountTotalMinor,
            ttYalı,
            totals.ReceiptCount,
            refunds.ReturnedReceiptCount,
            cancelled.CancelledSaleCount, cancelled.CancelledTotalMinor,
            cancelled.PaymentFailedAttemptCount, cancelled.PaymentFailedAttemptTotalMinor,
            paymentRows.FirstOrDefault(r => r.PaymentTypeCode == IkramMethod)?.AmountMinor ?? 0,
            paymentRows.FirstOrDefault(r => r.PaymentTypeCode == IkramMethod)?.TransactionCount ?? 0,
            // v0065: yenen & içilen satır tutarı + satır sayısı
            totals.IkramLineTotalMinor,
            ikramCountDynamic,
            ikramReasonRows.Select(r => new IkramReasonItem(r.Kind, r.Reason, r.AmountMinor, r.Cnt)).ToArray(),
            avgS,
            vatRows.Select(r => new VatBreakdownItem(r.VatRateBp, r.TaxableAmountMinor, r.VatAmountMinor,
                r.GrossAmountMinor)).ToArray(),
            paymentRows.Select(r => new PaymentBreakdownItem(r.PaymentTypeCode,
                PaymentTypeNames.DisplayName(r.PaymentTypeCode), r.AmountMinor, r.TransactionCount,
                paymentMethodsByClass.GetValueOrDefault(r.PaymentTypeCode) ?? Array.Empty<PaymentMethodBreakdownItem>())).ToArray(),
            channelPaymentRows.Select(r => new ChannelPaymentBreakdownItem(r.ChannelCode,
                SaleChannelNames.DisplayName(r.ChannelCode, r.ChannelSubtype), r.PaymentTypeCode,
                PaymentTypeNames.DisplayName(r.PaymentTypeCode), r.AmountMinor, r.TransactionCount,
                r.FiscalizedAmountMinor, r.Methods, r.ChannelSubtype)).ToArray(),
            shiftRows.Count,
            openCount,
            openingSum,
            expectedCash,
            countedOrNull,
            dm, // null = sayım girilmemiş veya hiç vardiya yok
            pendingCardRefund.PendingCardRefundTotalMinor,
            pendingCardRefund.PendingCardRefundCount,
            unfiscalized.UnfiscalizedSalesTotalMinor,
            unfiscalized.UnfiscalizedSalesCount,
            externalCardAsCash.ExternalCardAsCashTotalMinor,
            externalCardAsCash.ExternalCardAsCashCount,
            okcDisi.NotRequiredTotalMinor,
            okcDisi.NotRequiredCount,
            okcDisi.IkramTotalMinor,
            okcDisi.IkramCount,
            filter.CashierId == null && filter.ShiftId == null
                ? await CourierCashQuery.ForWindowAsync(conn, tx, dialect, filter.TerminalId,
                    scopeParams, options.QueryTimeoutSeconds, ct)
                : null);
    }

    /// <summary>
    /// The count is of distinct sales with a CASH fiscal tender override; the total is those
    /// payments' amount minus change.
    /// </summary>
    private sealed record ExternalCardAsCashRow(
        long ExternalCardAsCashCount,
        long ExternalCardAsCashTotalMinor);
    /// <summary>
    /// Dapper fills these parameters by matching the column aliases of the totals query.
    /// </summary>
    private sealed record TotalsRow(
        long GrossSalesMinor,
        long DiscountTotalMinor,
        long IkramLineTotalMinor,
        long ReceiptCount,
        long SaleWithRefundCount);
    /// <summary>
    /// Filled by the refund-ledger totals query; both values are 0 or a count when the window has
    /// no refunds.
    /// </summary>
    private sealed record RefundTotalsRow(
        long ReturnTotalMinor,
        long ReturnedReceiptCount);
    // v0065: yenen-içilen satır grubu (kind: LINE|PAYMENT, reason: sebep / kişi).
    private sealed record IkramReasonRow(string Kind, string Reason, long AmountMinor, long Cnt);
    /// <summary>
    /// Rows whose cancel_kind is null are treated as 'User', so they land in the cancelled pair
    /// rather than the PaymentFailed pair.
    /// </summary>
    private sealed record CancelledRow(
        long CancelledSaleCount,
        long CancelledTotalMinor,
        long PaymentFailedAttemptCount,
        long PaymentFailedAttemptTotalMinor);
    /// <summary>
    /// Counts refund events of kind RECEIPT whose card refund status is one of the three listed
    /// statuses, with their card_refund_amount total.
    /// </summary>
    private sealed record PendingCardRefundRow(
        long PendingCardRefundCount,
        long PendingCardRefundTotalMinor);
    /// <summary>
    /// The total can go below the summed grand_total, because it subtracts windowed refunds of
    /// unfiscalized sales.
    /// </summary>
    private sealed record UnfiscalizedRow(
        long UnfiscalizedSalesCount,
        long UnfiscalizedSalesTotalMinor);
    /// <summary>
    /// The split matches the okc_disi = 1 query: the NotRequired fiscal status versus every other
    /// status.
    /// </summary>
    private sealed record OkcDisiRow(
        long NotRequiredCount, long NotRequiredTotalMinor, long IkramCount, long IkramTotalMinor);
    /// <summary>
    /// Used for the sale side, the refund side and the merged net rows alike; after merging, the
    /// amounts can be negative.
    /// </summary>
    private sealed record VatRow(long VatRateBp, long TaxableAmountMinor, long VatAmountMinor,
        long GrossAmountMinor);
    /// <summary>
    /// One row per method; AmountMinor is net of refunds once adjusted, and can be negative for
    /// refund-only methods.
    /// </summary>
    private sealed record PaymentRow(string PaymentTypeCode, long AmountMinor, long TransactionCount);
    /// <summary>
    /// Methods holds the class breakdown picked out for this row's method from ByClass over the
    /// group's legs.
    /// </summary>
    private sealed record ChannelPaymentRow(string ChannelCode, string? ChannelSubtype, string PaymentTypeCode,
        long AmountMinor, long TransactionCount, long FiscalizedAmountMinor,
        IReadOnlyList<PaymentMethodBreakdownItem> Methods);
    /// <summary>
    /// Holds the per-code rows; PaymentMethodKod is nullable as read from sale_payments.
    /// </summary>
    private sealed record PaymentKodRow(string PaymentTypeCode, string? PaymentMethodKod,
        long AmountMinor, long TransactionCount);
    /// <summary>
    /// The subtype is stored raw here and normalised with RestaurantSubtypeSql.Normalize only when
    /// grouping.
    /// </summary>
    private sealed record ChannelPaymentKodRow(
        string ChannelCode, string? ChannelSubtype, string PaymentTypeCode,
        string? PaymentMethodKod, long AmountMinor, long TransactionCount,
        long FiscalizedAmountMinor);
    /// <summary>
    /// The original method and code are null for refund legs that matched no sale_payments row
    /// through the LEFT JOIN.
    /// </summary>
    private sealed record RefundPaymentKodRow(string PaymentTypeCode, string? OriginalMethod,
        string? OriginalMethodKod, long AmountMinor);

    /// <summary>
    /// A null CountedCashMinor marks a shift without a count and makes the report's counted total
    /// and difference null.
    /// </summary>
    internal sealed record ShiftCashRow(long OpeningCashMinor, long? CountedCashMinor, string Status);
}
