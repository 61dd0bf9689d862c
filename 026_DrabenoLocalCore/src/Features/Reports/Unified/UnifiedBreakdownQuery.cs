/*
 * Collects the raw rows for a unified sales breakdown report using Dapper. Every query is limited
 * to one tenant, the terminal and cashier filters, and a UTC window. RunAsync builds one parameter
 * object and two window predicates: one on sales aliased s and one on refunds aliased x. It then
 * runs a fixed series of queries and packs the lists into a Result for a caller to aggregate.
 * Refunds come from receipt-backed returns and quick refunds, merged through shared UNION ALL
 * subqueries. Refunds with no linked sale become a synthetic sale row and one synthetic product
 * row. ItemQuantitiesByUnitAsync and CheckDiscountsAsync reuse the same sale window and population
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Features.Reports.Queries;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// The SQL fragments are constants spliced into query text, while every filter value travels as a
/// named Dapper parameter. Any change to a fragment therefore affects every query that embeds it.
/// </summary>
internal static class UnifiedBreakdownQuery
{
    /// <summary>
    /// A sale counts for the report only in one of these three statuses, and only together with the
    /// sale window predicate. Sales in any other status are left out of sale, payment, product and
    /// discount rows.
    /// </summary>
    private const string Population = "s.status IN ('Completed','Refunded','PartiallyRefunded')";

    /// <summary>
    /// Marks the single synthetic product row that holds the total of refunds not linked to any
    /// sale. It is internal so other report code can recognise that row by id.
    /// </summary>
    internal const string ReceiptlessRefundProductId = "RECEIPTLESS_REFUND";

    // İade başlıkları: fişli iadeler + hızlı (fişsiz) iadeler.
    private const string RefundHeaders = @"(SELECT r.id AS refund_id, 'RECEIPT' AS kind, r.tenant_id AS tenant_id, r.branch_id AS branch_id,
        r.terminal_id AS terminal_id, r.performed_by AS user_id, r.original_sale_id AS original_sale_id,
        r.total_amount AS amount, r.created_at AS created_at
   FROM returns r
 UNION ALL
 SELECT q.id, 'QUICK', q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.amount, q.created_at
   FROM quick_refunds q)";

    // İade ödemeleri: fişli iadelerin ödeme satırları + hızlı iadeler.
    private const string RefundPayments = @"(SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,
        r.performed_by AS user_id, r.original_sale_id AS original_sale_id, rp.method AS method, rp.amount AS amount,
        rp.sale_payment_id AS sale_payment_id, r.created_at AS created_at
   FROM return_payments rp
   JOIN returns r ON r.id = rp.return_id
 UNION ALL
 SELECT q.id, q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.method, q.amount, NULL, q.created_at
   FROM quick_refunds q)";

    // İade satırları: fişli iade satırları + hızlı iadelerin stok hareketinden türetilen satırları.
    private const string RefundLines = @"(SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,
        r.performed_by AS user_id, r.original_sale_id AS original_sale_id, rl.original_sale_line_id AS original_sale_line_id,
        rl.returned_quantity AS returned_quantity, rl.total_amount AS amount, r.created_at AS created_at
   FROM return_lines rl
   JOIN returns r ON r.id = rl.return_id
 UNION ALL
 SELECT q.id, q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, qm.source_sale_line_id, qm.quantity,
        CASE WHEN qsl.quantity = 0 THEN 0
             ELSE (2 * qsl.line_total * qm.quantity + qsl.quantity) / (2 * qsl.quantity) END,
        q.created_at
   FROM quick_refunds q
   JOIN stock_movements qm ON qm.document_id = q.document_id AND qm.source_sale_id = q.original_sale_id
                          AND qm.movement_type = 'SALE_RETURN' AND qm.source_sale_line_id IS NOT NULL
   JOIN sale_lines qsl ON qsl.id = qm.source_sale_line_id)";

    /// <summary>
    /// The LEFT join keeps refund payments that have no original sale payment. Quick refunds select
    /// NULL for sale_payment_id, so their OriginalMethod and OriginalMethodKod come back null.
    /// </summary>
    private const string OriginalPaymentJoin = "LEFT JOIN sale_payments osp ON osp.id = x.sale_payment_id";

    public static async Task<Result> RunAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, SqlDialect dialect,
        bool includeCourierCash, CancellationToken ct)
    {
        // One anonymous object serves every query, and Dapper binds its properties by name to
        // @TenantId, @BranchId, @CashierId, @FromUtc, @ToUtc and the other placeholders.
        var p = Params(scope, filter);
        // The refund predicate is built for alias x. Each refund subquery (headers, payments,
        // lines) must be aliased x wherever this predicate is used.
        var refundWhere = RefundLedger.InWindow("x", filter);
        // The sale predicate references alias s, so every query that embeds it must join or select
        // sales as s.
        var where = SaleWindow(filter);
        // The command timeout in seconds, passed unchanged to every query in this method.
        var t = options.QueryTimeoutSeconds;

        // Satış satırları: pencere içindeki satışlar ya da iadesi pencerede olan satışlar
        var salesWhere = $"(({where} AND {Population}) OR s.id IN (SELECT x.original_sale_id FROM {RefundHeaders} x WHERE {refundWhere}))";
        // The existence probe uses the same salesWhere as the main query, so the probe and the
        // query consider the same set of sales.
        var checkSql = $"SELECT EXISTS(SELECT 1 FROM sales s WHERE {salesWhere})";
        // The result includes in-window sales plus out-of-window sales that have a refund inside
        // the window. InWindow flags which case applies. ReturnedMinor sums only refunds inside
        // the window, so a sale from last week refunded today appears with InWindow 0 and only its
        // refund amount. DispatchCount counts courier dispatches whose source is the sale's
        // restaurant check.
        var sales = await ReportSqlGuard.QueryGroupedAsync<SaleRow>(conn, tx, checkSql,
            $@"SELECT s.id AS SaleId,
       s.user_id AS UserId,
       s.cashier_name_snapshot AS CashierNameSnapshot,
       u.full_name AS UserFullName,
       s.terminal_id AS TerminalId,
       s.terminal_name_snapshot AS TerminalNameSnapshot,
       t.name AS TerminalNameLive,
       s.sale_channel AS SaleChannel,
       s.grand_total AS GrandTotal,
       {dialect.TimestampAsText("s.completed_at")} AS CompletedAt,
       COALESCE(ret.ReturnedMinor, 0) AS ReturnedMinor,
       c.id AS CheckId,
       c.check_type AS CheckType,
       c.order_source AS OrderSource,
       c.guest_count AS GuestCount,
       c.waiter_user_id AS WaiterUserId,
       c.opened_by_user_id AS OpenerUserId,
       wu.full_name AS WaiterName,
       ou.full_name AS OpenerName,
       c.tip_amount AS TipAmount,
       c.courier_user_id AS CourierUserId,
       cu.full_name AS CourierName,
       (SELECT COUNT(*) FROM courier_dispatches d
         WHERE d.tenant_id = s.tenant_id AND d.source_type = 'RestaurantCheck' AND d.source_id = c.id) AS DispatchCount,
       s.service_mode AS ServiceMode,
       CASE WHEN {where} AND {Population} THEN 1 ELSE 0 END AS InWindow,
       s.status AS Status
  FROM sales s
  LEFT JOIN users u ON u.id = s.user_id AND u.tenant_id = s.tenant_id
  LEFT JOIN terminals t ON t.id = s.terminal_id AND t.tenant_id = s.tenant_id
  LEFT JOIN (
      SELECT x.original_sale_id AS SaleId, {dialect.AsLong("SUM(x.amount)")} AS ReturnedMinor
        FROM {RefundHeaders} x
       WHERE {refundWhere} AND x.original_sale_id IS NOT NULL
       GROUP BY x.original_sale_id
  ) ret ON ret.SaleId = s.id
  LEFT JOIN restaurant_checks c ON c.sale_id = s.id AND c.tenant_id = s.tenant_id
  LEFT JOIN users wu ON wu.id = c.waiter_user_id AND wu.tenant_id = s.tenant_id
  LEFT JOIN users ou ON ou.id = c.opened_by_user_id AND ou.tenant_id = s.tenant_id
  LEFT JOIN users cu ON cu.id = c.courier_user_id AND cu.tenant_id = s.tenant_id
 WHERE {salesWhere}
 ORDER BY s.completed_at, s.id", p, t, ct);

        // Pencere içindeki iade olayları; satışa bağlanmayanlar fişsiz iade satırı olarak eklenir.
        var refundEvents = await SafeListQuery.QueryListSafeAsync<RefundEventRow>(conn, new CommandDefinition(
            $@"SELECT x.refund_id AS RefundId, x.original_sale_id AS SaleId, x.user_id AS UserId, u.full_name AS UserName,
       x.terminal_id AS TerminalId, t.name AS TerminalName,
       {dialect.TimestampAsText("x.created_at")} AS CreatedAt, x.amount AS Amount
  FROM {RefundHeaders} x
  LEFT JOIN users u ON u.id = x.user_id AND u.tenant_id = x.tenant_id
  LEFT JOIN terminals t ON t.id = x.terminal_id AND t.tenant_id = x.tenant_id
 WHERE {refundWhere}
 ORDER BY x.created_at, x.refund_id", p, tx, t, cancellationToken: ct));
        // Each refund event without a sale becomes a SaleRow keyed by the refund id, with
        // GrandTotal 0, InWindow 0, ReturnedMinor equal to the refund amount and status Refunded.
        // For a 500 quick refund, NetMinor is 0 - 500 = -500 and CountsForAverage is false. The
        // positional arguments must follow the SaleRow parameter order exactly.
        var receiptless = refundEvents.Where(r => r.SaleId == null)
            .Select(r => new SaleRow(r.RefundId, r.UserId, null, r.UserName, r.TerminalId, null, r.TerminalName,
                null, 0L, r.CreatedAt, r.Amount, null, null, null, null, null, null, null, null, null, null, null, 0L, null, 0L, "Refunded"))
            .ToList();
        // Receiptless rows are appended after the ordered sales, so the combined list is no longer
        // sorted purely by completion time.
        if (receiptless.Count > 0)
        {
            // Concat builds a new list, and the earlier sales list is replaced rather than
            // mutated.
            sales = sales.Concat(receiptless).ToList();
        }

        // Pazaryeri siparişlerinin ödeme durumu satışa işlenir.
        var onlineOrderRows = (await conn.QueryAsync<OnlineOrderRow>(new CommandDefinition(
            @"SELECT o.sale_id AS SaleId, o.payment_status AS PaymentStatus
  FROM online_marketplace_orders o
  JOIN sales s ON s.id = o.sale_id
 WHERE o.tenant_id=@TenantId AND " + where + @" AND s.status IN ('Completed','Refunded','PartiallyRefunded')", p, tx, t, cancellationToken: ct))).AsList();
        // Marketplace statuses are applied only to sales found by the sale window and population
        // filter, so out-of-window sales keep a null OnlinePaymentStatus.
        if (onlineOrderRows.Count > 0)
        {
            // One sale may match several marketplace orders. The status kept is the ordinal
            // maximum string, so between "Paid" and "Pending" the value "Pending" wins because 'e'
            // sorts after 'a'.
            var bySale = onlineOrderRows.GroupBy(r => r.SaleId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(r => r.PaymentStatus).Max(StringComparer.Ordinal), StringComparer.Ordinal);
            // The with expression copies the record and sets only the init property, and rows with
            // no matching order pass through unchanged.
            sales = sales.Select(x => bySale.TryGetValue(x.SaleId, out var status) ? x with { OnlinePaymentStatus = status } : x).ToList();
        }

        // Payment rows cover only in-window sales in the population. Payments of out-of-window
        // sales refunded in the window are not included, and BoolAsInt turns the collected flag
        // into a 0 or 1 column.
        var paymentRows = await ReportSqlGuard.QueryGroupedAsync<PaymentRow>(conn, tx,
            $"SELECT EXISTS(SELECT 1 FROM sale_payments sp JOIN sales s ON s.id = sp.sale_id WHERE {where} AND {Population})",
            $@"SELECT sp.sale_id AS SaleId, sp.method AS Method, sp.amount AS Amount, sp.change_given AS ChangeGiven,
       {dialect.BoolAsInt("sp.externally_collected")} AS ExternallyCollected,
       sp.payment_method_kod AS PaymentMethodKod
  FROM sale_payments sp
  JOIN sales s ON s.id = sp.sale_id
 WHERE {where} AND {Population}
 ORDER BY sp.sale_id, sp.id", p, t, ct);

        // Restoran fişi ödemeleri: yalnız kayda geçmiş ya da satışa aktarılmış ödeme satırları.
        var checkPaymentRows = await ReportSqlGuard.QueryGroupedAsync<CheckPaymentRow>(conn, tx,
            $@"SELECT EXISTS(SELECT 1 FROM restaurant_check_payments rp
                JOIN restaurant_checks c ON c.id = rp.check_id
                JOIN sales s ON s.id = c.sale_id
               WHERE {where} AND {Population})",
            $@"SELECT c.sale_id AS SaleId, rp.method AS Method, rp.applied_amount AS AppliedAmount,
       rp.received_by_user_id AS UserId, u.full_name AS UserName
  FROM restaurant_check_payments rp
  JOIN restaurant_checks c ON c.id = rp.check_id
  JOIN sales s ON s.id = c.sale_id
  LEFT JOIN users u ON u.id = rp.received_by_user_id AND u.tenant_id = s.tenant_id
 WHERE {where} AND {Population}
   AND rp.payment_kind = 'Payment' AND rp.status IN ('Posted','TransferredToSale')
 ORDER BY c.sale_id, rp.id", p, t, ct);

        // İade ödemeleri, bağlı oldukları orijinal satış ödemesiyle birlikte.
        var refundRows = await ReportSqlGuard.QueryGroupedAsync<RefundPaymentRow>(conn, tx,
            $@"SELECT EXISTS(SELECT 1 FROM {RefundPayments} x WHERE {refundWhere})",
            $@"SELECT x.original_sale_id AS SaleId, x.user_id AS UserId, u.full_name AS UserName,
       x.method AS Method, x.amount AS Amount, x.terminal_id AS TerminalId, t.name AS TerminalName,
       osp.method AS OriginalMethod, osp.payment_method_kod AS OriginalMethodKod
  FROM {RefundPayments} x
  LEFT JOIN users u ON u.id = x.user_id AND u.tenant_id = x.tenant_id
  LEFT JOIN terminals t ON t.id = x.terminal_id AND t.tenant_id = x.tenant_id
  {OriginalPaymentJoin}
 WHERE {refundWhere}
 ORDER BY x.created_at, x.refund_id", p, t, ct);

        // Ürün kırılımı: satılan hatlar ve pencere içindeki iade hatları.
        var productRows = await ReportSqlGuard.QueryGroupedAsync<ProductRow>(conn, tx,
            $@"SELECT EXISTS(
    SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id WHERE {where} AND {Population}
    UNION ALL
    SELECT 1 FROM {RefundLines} x JOIN sale_lines sl ON sl.id = x.original_sale_line_id WHERE {refundWhere})",
            $@"SELECT u.ProductId, u.VariantId, u.Unit,
       MAX(u.ProductName) AS ProductName,
       COALESCE(MAX(u.VariantName), '') AS VariantName,
       COALESCE(MAX(u.CategoryId), '') AS CategoryId,
       MAX(u.CategoryName) AS CategoryName,
       COALESCE({dialect.AsLong("SUM(u.Qty)")}, 0) AS QuantityMinor,
       COALESCE({dialect.AsLong("SUM(u.Gross)")}, 0) AS GrossMinor,
       COALESCE({dialect.AsLong("SUM(u.Discount)")}, 0) AS DiscountMinor,
       COALESCE({dialect.AsLong("SUM(u.Ikram)")}, 0) AS IkramMinor,
       COALESCE({dialect.AsLong("SUM(u.Ret)")}, 0) AS ReturnMinor,
       COALESCE({dialect.AsLong("SUM(u.Net)")}, 0) AS NetMinor
  FROM (
      SELECT sl.product_id AS ProductId, {dialect.Coalesce}(sl.variant_id, '') AS VariantId, sl.unit AS Unit,
             sl.product_name AS ProductName, sl.variant_name AS VariantName, p.category_id AS CategoryId,
             COALESCE(sl.category_name_snapshot, c.name, 'Kategorisiz') AS CategoryName,
             sl.quantity AS Qty, sl.line_total + sl.discount_amount AS Gross, sl.discount_amount AS Discount,
             sl.ikram_amount AS Ikram, 0 AS Ret, sl.line_total AS Net, sl.external_item_ref AS OnlineRef
        FROM sale_lines sl
        JOIN sales s ON s.id = sl.sale_id
        LEFT JOIN products p ON p.id = sl.product_id AND p.tenant_id = s.tenant_id
        LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = s.tenant_id
       WHERE {where} AND {Population}
      UNION ALL
      SELECT sl.product_id, {dialect.Coalesce}(sl.variant_id, ''), sl.unit,
             sl.product_name, sl.variant_name, p.category_id,
             COALESCE(sl.category_name_snapshot, c.name, 'Kategorisiz'),
             0 - x.returned_quantity, 0, 0, 0, x.amount, 0 - x.amount, sl.external_item_ref
        FROM {RefundLines} x
        JOIN sale_lines sl ON sl.id = x.original_sale_line_id
        LEFT JOIN products p ON p.id = sl.product_id AND p.tenant_id = x.tenant_id
        LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = x.tenant_id
       WHERE {refundWhere}
  ) u
 GROUP BY u.ProductId, u.VariantId, u.Unit, u.OnlineRef", p, t, ct);
        // Each product row groups sale lines and in-window refund lines by product, variant, unit
        // and external item reference. The same product with two different references yields two
        // rows. Sold lines add Gross as line_total plus discount. Refund lines subtract quantity
        // and net and add the amount to ReturnMinor. Quick refund lines take a line share rounded
        // with integer arithmetic: line_total 1000, quantity 3, refunded 2 gives (4000 + 3) / 6 =
        // 667. The list is copied so the synthetic row below can be added.
        var products = productRows.ToList();
        // Fişsiz iadelerin toplamı tek bir ürün satırı olarak eklenir.
        var receiptlessReturnedMinor = receiptless.Sum(r => r.ReturnedMinor);
        // The synthetic product row is added only when receiptless refunds sum to a non-zero
        // amount. Refunds of 300 and 200 give ReturnMinor 500 and NetMinor -500, with zero
        // quantity and gross.
        if (receiptlessReturnedMinor != 0)
        {
            // Argument order follows the ProductRow parameters. Quantity, gross, discount and
            // ikram are zero because these refunds carry no product lines.
            products.Add(new ProductRow(ReceiptlessRefundProductId, "", "ADET", "Fişsiz iade (ürüne bağlanmadı)", "",
                "", "Fişsiz iade", 0L, 0L, 0L, 0L, receiptlessReturnedMinor, -receiptlessReturnedMinor));
        }

        // İptal edilmiş restoran hatları (iptal anı pencere içinde).
        var voided = await ReportSqlGuard.QueryGroupedAsync<VoidLineRow>(conn, tx,
            "SELECT EXISTS(SELECT 1 FROM restaurant_check_lines l JOIN restaurant_checks c ON c.id = l.check_id\r\n               WHERE c.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("c", filter) + "\r\n                 AND l.is_voided=1 AND l.voided_at >= @FromUtc AND l.voided_at < @ToUtc)",
            @"SELECT c.id AS CheckId, c.lifecycle_status AS LifecycleStatus, l.line_total AS LineTotal
  FROM restaurant_check_lines l
  JOIN restaurant_checks c ON c.id = l.check_id
 WHERE c.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("c", filter) + @"
   AND l.is_voided=1 AND l.voided_at >= @FromUtc AND l.voided_at < @ToUtc", p, t, ct);

        // Açık (Open) fişler.
        var openCheckRows = (await conn.QueryAsync<OpenCheckRow>(new CommandDefinition(
            @"SELECT c.grand_total AS GrandTotal, c.paid_total AS PaidTotal
  FROM restaurant_checks c
 WHERE c.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("c", filter) + " AND c.lifecycle_status='Open'",
            p, tx, t, cancellationToken: ct))).AsList();

        // Pencere içindeki kurye gönderimleri.
        var dispatches = (await conn.QueryAsync<DispatchRow>(new CommandDefinition(
            @"SELECT d.courier_id AS CourierId, co.name AS CourierName, d.delivery_status AS DeliveryStatus, d.amount_due AS AmountDue
  FROM courier_dispatches d
  JOIN couriers co ON co.id = d.courier_id AND co.tenant_id = d.tenant_id
 WHERE d.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("d", filter) + @"
   AND d.dispatched_at >= @FromUtc AND d.dispatched_at < @ToUtc
 ORDER BY co.name, d.id", p, tx, t, cancellationToken: ct))).AsList();

        // Kurye nakit tahsilatları (CASH_COLLECTED); ters kaydı olanlar dışlanır.
        IReadOnlyList<CourierCashRow> courierCash = System.Array.Empty<CourierCashRow>();
        // Courier cash runs only when requested; otherwise the result holds an empty array.
        // Entries are scoped by @BranchId rather than the terminal filter. Any entry that another
        // entry reverses is dropped entirely.
        if (includeCourierCash)
            courierCash = (await conn.QueryAsync<CourierCashRow>(new CommandDefinition(
                @"SELECT e.courier_id AS CourierId, e.direction AS Direction, e.amount AS Amount
  FROM courier_account_entries e
 WHERE e.tenant_id=@TenantId AND e.branch_id=@BranchId AND e.entry_type='CASH_COLLECTED'
   AND e.created_at >= @FromUtc AND e.created_at < @ToUtc
   AND NOT EXISTS (SELECT 1 FROM courier_account_entries r
                    WHERE r.tenant_id = e.tenant_id AND r.reversal_of_entry_id = e.id)", p, tx, t, cancellationToken: ct))).AsList();

        // Payment method display names are loaded for the tenant and passed through as
        // MethodNames.
        var methodNames = await PaymentMethodBreakdown.LoadNamesAsync(conn, tx, scope.TenantId, t, ct);

        // Voided lines and dispatches use their own timestamps rather than sale completion time.
        // Open checks carry no time filter at all, so they reflect the current state of the
        // checks.
        return new Result(sales, paymentRows, checkPaymentRows, refundRows, refundEvents, products,
            voided, openCheckRows, dispatches, courierCash, methodNames);
    }

    /// <summary>
    /// TerminalId, CashierId and ShiftId may be null. SaleWindow treats a null CashierId as no
    /// cashier filter.
    /// </summary>
    private static object Params(AuthenticatedScope scope, ReportFilterRange filter) =>
        new { scope.TenantId, scope.BranchId, filter.TerminalId, filter.CashierId, filter.ShiftId, filter.FromUtc, filter.ToUtc };

    /// <summary>
    /// The window is half-open, so a sale completed exactly at ToUtc belongs to the next window.
    /// The predicate expects sales aliased as s.
    /// </summary>
    private static string SaleWindow(ReportFilterRange filter) =>
        "s.tenant_id=@TenantId AND " + ReportScopeSql.Terminal("s", filter) + @"
   AND (@CashierId IS NULL OR s.user_id=@CashierId)
   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc";

    // Birim bazlı miktar toplamları: satılan hatlar eksi pencere içindeki iade hatları
    // (servis, kuver ve teslimat ücreti ürünleri hariç).
    public static async Task<IReadOnlyList<UnitQuantityRow>> ItemQuantitiesByUnitAsync(
        IDbConnection conn, IDbTransaction? tx, ReportFilterRange filter, AuthenticatedScope scope,
        ReportsOptions options, SqlDialect dialect, CancellationToken ct)
    {
        // The same sale window and population filter as RunAsync, so unit totals line up with the
        // product breakdown except for excluded charge products.
        var where = SaleWindow(filter);
        // Refund lines are filtered by refund time, so refunds of older sales still reduce these
        // totals.
        var refundWhere = RefundLedger.InWindow("x", filter);
        // The probe mirrors both halves of the main query, including the charge-product exclusion.
        // NotChargeLine refers to alias sl, so both halves must alias sale_lines as sl.
        var sql = $@"SELECT EXISTS(
    SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id WHERE {where} AND {Population} AND {NotChargeLine("s.branch_id")}
    UNION ALL
    SELECT 1 FROM {RefundLines} x JOIN sale_lines sl ON sl.id = x.original_sale_line_id
     WHERE {refundWhere} AND {NotChargeLine("x.branch_id")})";
        // Each sold line counts 1000 line units, and a refund subtracts its share rounded half up.
        // Sold quantity 3000 with 1000 refunded gives (2000000 + 3000) / 6000 = 333 removed. A
        // sale line with zero quantity subtracts nothing. QuantityMinor and NetMinor are likewise
        // reduced by the refunded quantity and amount.
        var rows = await ReportSqlGuard.QueryGroupedAsync<UnitQuantityRow>(conn, tx, sql,
            $@"SELECT u.Unit AS Unit,
       COALESCE({dialect.AsLong("SUM(u.Qty)")}, 0) AS QuantityMinor,
       COALESCE({dialect.AsLong("SUM(u.LineUnits)")}, 0) AS LineUnitsMinor,
       COALESCE({dialect.AsLong("SUM(u.Net)")}, 0) AS NetMinor
  FROM (
      SELECT sl.unit AS Unit, sl.quantity AS Qty, 1000 AS LineUnits, sl.line_total AS Net
        FROM sale_lines sl
        JOIN sales s ON s.id = sl.sale_id
       WHERE {where} AND {Population} AND {NotChargeLine("s.branch_id")}
      UNION ALL
      SELECT sl.unit, 0 - x.returned_quantity,
             CASE WHEN sl.quantity = 0 THEN 0
                  ELSE 0 - ((2000 * x.returned_quantity + sl.quantity) / (2 * sl.quantity)) END,
             0 - x.amount
        FROM {RefundLines} x
        JOIN sale_lines sl ON sl.id = x.original_sale_line_id
       WHERE {refundWhere} AND {NotChargeLine("x.branch_id")}
  ) u
 GROUP BY u.Unit", Params(scope, filter), options.QueryTimeoutSeconds, ct);
        // Rows come back one per unit value, and units with no lines are absent rather than zero.
        return rows;
    }

    // Şubenin servis, kuver ve teslimat ücreti ürünlerine ait hatları dışlar.
    private static string NotChargeLine(string branchExpr) =>
        "NOT EXISTS (SELECT 1 FROM branch_restaurant_settings brs\r\n             WHERE brs.branch_id = " + branchExpr + "\r\n               AND sl.product_id IN (brs.service_charge_product_id, brs.cover_charge_product_id, brs.default_delivery_fee_product_id))";

    // Fiş düzeyindeki indirim ve ikram düzeltmeleri (iptal edilmemiş olanlar).
    public static async Task<IReadOnlyList<CheckDiscountRow>> CheckDiscountsAsync(
        IDbConnection conn, IDbTransaction? tx, ReportFilterRange filter, AuthenticatedScope scope,
        ReportsOptions options, CancellationToken ct)
    {
        // Reuses the sale window, so adjustments are picked by the sale's completion time, not by
        // when they were applied.
        var where = SaleWindow(filter);
        // Only sales with a restaurant check and at least one uncancelled Discount or
        // Complimentary adjustment appear. SaleDiscount repeats on every adjustment row of the
        // same sale, so callers must not add it once per row.
        var rows = await conn.QueryAsync<CheckDiscountRow>(
            new CommandDefinition(
                @"SELECT s.id AS SaleId, s.total_discount AS SaleDiscount, a.adjustment_type AS AdjustmentType,
       a.percent_bp AS PercentBp, a.amount AS Amount
  FROM sales s
  JOIN restaurant_checks c ON c.sale_id = s.id AND c.tenant_id = s.tenant_id
  JOIN restaurant_check_adjustments a ON a.check_id = c.id
 WHERE " + where + @" AND " + Population + @"
   AND a.cancelled_at IS NULL AND a.adjustment_type IN ('Discount','Complimentary')
 ORDER BY s.id, a.id", Params(scope, filter), tx,
                options.QueryTimeoutSeconds, cancellationToken: ct));
        // The enumerable is turned into a list so the caller gets an IReadOnlyList.
        return rows.AsList();
    }

    /// <summary>
    /// Dapper fills this positional record from columns named like its parameters. The
    /// receiptless-refund construction in RunAsync passes all 26 values by position, so any change
    /// here must be matched there and in the sales query.
    /// </summary>
    internal sealed record SaleRow(
        string SaleId, string? UserId, string? CashierNameSnapshot, string? UserFullName,
        string TerminalId, string? TerminalNameSnapshot, string? TerminalNameLive, string SaleChannel,
        long GrandTotal, string CompletedAt, long ReturnedMinor,
        string? CheckId, string? CheckType, string? OrderSource, long? GuestCount,
        string? WaiterUserId, string? OpenerUserId, string? WaiterName, string? OpenerName,
        long? TipAmount,
        string? CourierUserId, string? CourierName, long DispatchCount,
        string ServiceMode, long InWindow, string Status)
    {
        // Pencere dışındaki satışlar yalnız pencere içindeki iadeleriyle katkı verir.
        public long NetMinor => (InWindow == 1L ? GrandTotal : 0L) - ReturnedMinor;
        /// <summary>
        /// Only in-window sales still in Completed status count toward averages. Refunded, partly
        /// refunded, out-of-window and receiptless rows are excluded.
        /// </summary>
        public bool CountsForAverage => InWindow == 1L && Status == "Completed";
        /// <summary>
        /// The cashier name saved on the sale wins over the user's current full name.
        /// </summary>
        public string? UserName => CashierNameSnapshot ?? UserFullName;
        /// <summary>
        /// The terminal name saved on the sale wins over the terminal's current name.
        /// </summary>
        public string? TerminalName => TerminalNameSnapshot ?? TerminalNameLive;
        /// <summary>
        /// The waiter is the staff member when set; otherwise the user who opened the check.
        /// </summary>
        public string? StaffUserId => WaiterUserId ?? OpenerUserId;
        /// <summary>
        /// The choice follows whether a waiter id is set, not whether a name was found. A waiter id
        /// with no matching user gives a null name instead of the opener's name.
        /// </summary>
        public string? StaffName => WaiterUserId != null ? WaiterName : OpenerName;
        /// <summary>
        /// Set only through the with expression in RunAsync, and null for sales without a
        /// marketplace order.
        /// </summary>
        public string? OnlinePaymentStatus { get; init; }
    }

    /// <summary>
    /// Used only to group marketplace statuses by sale before they are copied onto SaleRow.
    /// </summary>
    private sealed record OnlineOrderRow(string SaleId, string PaymentStatus);

    /// <summary>
    /// ExternallyCollected arrives as a 0 or 1 value produced by BoolAsInt.
    /// </summary>
    internal sealed record PaymentRow(string SaleId, string Method, long Amount, long ChangeGiven, long ExternallyCollected, string? PaymentMethodKod = null)
    {
        /// <summary>
        /// Amount tendered minus change returned: 20000 paid with 3500 change gives 16500.
        /// </summary>
        public long NetAmount => Amount - ChangeGiven;
        /// <summary>
        /// The effective code is worked out by PaymentMethodBreakdown from the method and the
        /// stored code.
        /// </summary>
        public string EffectiveKod => PaymentMethodBreakdown.SaleKod(Method, PaymentMethodKod);
    }

    /// <summary>
    /// AppliedAmount is the part of a posted or transferred payment applied to the check.
    /// </summary>
    internal sealed record CheckPaymentRow(string SaleId, string Method, long AppliedAmount, string UserId, string? UserName);

    /// <summary>
    /// OriginalMethod and OriginalMethodKod are null whenever the refund has no linked sale
    /// payment, as with quick refunds.
    /// </summary>
    internal sealed record RefundPaymentRow(string SaleId, string UserId, string? UserName, string Method, long Amount,
        string TerminalId, string? TerminalName,
        string? OriginalMethod = null,
        string? OriginalMethodKod = null)
    {
        /// <summary>
        /// The refund code is worked out from the refund method together with the original
        /// payment's method and code.
        /// </summary>
        public string EffectiveKod => PaymentMethodBreakdown.RefundKod(Method, OriginalMethod, OriginalMethodKod);
    }

    /// <summary>
    /// A null SaleId marks a refund not linked to any sale, which RunAsync turns into a receiptless
    /// sale row.
    /// </summary>
    internal sealed record RefundEventRow(string RefundId, string? SaleId, string? UserId, string? UserName, string? TerminalId, string? TerminalName, string CreatedAt, long Amount);

    /// <summary>
    /// For sold lines, GrossMinor equals NetMinor plus DiscountMinor. Refund lines enter with
    /// negative quantity and net and a positive ReturnMinor.
    /// </summary>
    internal sealed record ProductRow(string ProductId, string VariantId, string Unit, string ProductName,
        string VariantName, string CategoryId, string CategoryName, long QuantityMinor, long GrossMinor,
        long DiscountMinor, long IkramMinor, long ReturnMinor, long NetMinor);

    /// <summary>
    /// One voided restaurant line with its check's current lifecycle status.
    /// </summary>
    internal sealed record VoidLineRow(string CheckId, string LifecycleStatus, long LineTotal);

    /// <summary>
    /// Totals of a check still in Open status; the two together show how much is left unpaid.
    /// </summary>
    internal sealed record OpenCheckRow(long GrandTotal, long PaidTotal);

    /// <summary>
    /// One courier dispatch inside the window, ordered by courier name.
    /// </summary>
    internal sealed record DispatchRow(string CourierId, string CourierName, string DeliveryStatus, long AmountDue);

    /// <summary>
    /// One unreversed cash collection entry for a courier.
    /// </summary>
    internal sealed record CourierCashRow(string CourierId, string Direction, long Amount);

    /// <summary>
    /// Bundles every list from RunAsync for the caller. MethodNames defaults to null when not
    /// supplied.
    /// </summary>
    internal sealed record Result(
        IReadOnlyList<SaleRow> Sales, IReadOnlyList<PaymentRow> Payments, IReadOnlyList<CheckPaymentRow> CheckPayments,
        IReadOnlyList<RefundPaymentRow> RefundPayments,
        IReadOnlyList<RefundEventRow> Refunds, IReadOnlyList<ProductRow> Products, IReadOnlyList<VoidLineRow> VoidedLines,
        IReadOnlyList<OpenCheckRow> OpenChecks,
        IReadOnlyList<DispatchRow> Dispatches,
        IReadOnlyList<CourierCashRow> CourierCash,
        IReadOnlyDictionary<string, string>? MethodNames = null);

    /// <summary>
    /// A mutable class with setters that Dapper fills by property name. LineUnitsMinor is 1000 per
    /// sold line, minus refund shares.
    /// </summary>
    internal sealed class UnitQuantityRow
    {
        /// <summary>
        /// Defaults to an empty string until Dapper assigns the unit column.
        /// </summary>
        public string Unit { get; set; } = string.Empty;
        /// <summary>
        /// Sold quantity minus refunded quantity for the unit.
        /// </summary>
        public long QuantityMinor { get; set; }
        /// <summary>
        /// 1000 per sold line minus the rounded share of each refund line.
        /// </summary>
        public long LineUnitsMinor { get; set; }
        /// <summary>
        /// Net line totals minus refund amounts for the unit.
        /// </summary>
        public long NetMinor { get; set; }
    }

    /// <summary>
    /// One uncancelled Discount or Complimentary adjustment, joined with its sale's total discount.
    /// </summary>
    internal sealed class CheckDiscountRow
    {
        /// <summary>
        /// Defaults to an empty string until Dapper assigns the sale id.
        /// </summary>
        public string SaleId { get; set; } = string.Empty;
        /// <summary>
        /// The sale's total discount, repeated on every adjustment row of that sale.
        /// </summary>
        public long SaleDiscount { get; set; }
        /// <summary>
        /// Either Discount or Complimentary, because of the query filter.
        /// </summary>
        public string AdjustmentType { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so an adjustment may carry a fixed amount and no PercentBp value.
        /// </summary>
        public long? PercentBp { get; set; }
        /// <summary>
        /// The adjustment amount column as stored.
        /// </summary>
        public long Amount { get; set; }
    }
}
