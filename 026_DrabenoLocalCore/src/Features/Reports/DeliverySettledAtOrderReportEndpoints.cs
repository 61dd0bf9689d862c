/*
 * Serves two read-only GET endpoints over restaurant checks flagged settled_at_order=1 within the
 * caller's tenant and branch. The full report parses and narrows date and terminal filters, then
 * runs one query per request. That query joins each check to its sale, its most recent courier
 * dispatch and that dispatch's courier, and aggregates the rows in memory. The pending-cash
 * endpoint and the report's summary both go through LoadPendingCashAsync, and every pending figure
 * comes from the shared PendingCashExpression fragment. SqlDialect supplies the engine-specific
 * casts and timestamp formatting that the SQL is built with.
 */
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Licensing.Modules;

namespace Drabeno.LocalCore.Features.Reports;

/// <summary>
/// Paket teslimatta-ödeme raporu: <c>settled_at_order</c> imzalı siparişlerde beyan
/// edilen (sale_payments) ve gerçek tahsilat tipi, düzeltme sayısı, iadeler, kurye
/// durumu ve bekleyen kasa tutarı. Yalnız okur; tarih/kasa filtresi
/// ReportFilterParser + ReportTerminalScope ile uygulanır.
/// </summary>
public static class DeliverySettledAtOrderReportEndpoints
{
    public static IEndpointRouteBuilder MapDeliverySettledAtOrderReportEndpoints(this IEndpointRouteBuilder app)
    {
        // The full report also needs the rapor_gelismis module, while the pending-cash route below
        // checks only report.view.
        app.MapGet("/api/reports/delivery-settled-at-order", GetReportAsync)
            .RequireAuthorization("report.view")
            .RequireModule("rapor_gelismis");
        app.MapGet("/api/reports/delivery-settled-at-order/pending-cash", GetPendingCashAsync)
            .RequireAuthorization("report.view");
        return app;
    }

    private static async Task<IResult> GetReportAsync(
        string? from, string? to, string? branchId, string? terminalId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IConfiguration configuration,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var options = ReportsOptions.FromConfiguration(configuration);
        // TryParse returns a ready error result when the filter is invalid, and null otherwise.
        // The branch-view permission is passed in so the parser can decide what the caller may ask
        // for.
        if (ReportFilterParser.TryParse(from, to, branchId, terminalId, null, null, scope, options,
                Permissions.Has(user, "report.branch.view"), out var parsedFilter) is { } error)
        {
            return error;
        }

        // The query below must use the returned filter, not parsedFilter, because the terminal
        // scope step may replace it.
        var (scopeError, filter) = await ReportTerminalScope.ApplyAsync(factory, scope, parsedFilter, ct);
        if (scopeError is not null)
        {
            return scopeError;
        }

        using var conn = factory.Create();
        conn.Open();

        // Each row gets its values from correlated subqueries. RefundedTotal sums all returns
        // against the sale. DeclaredMethod is only the earliest sale_payments row, ordered by
        // created_at and then id, so a split payment reports one method. The dispatch join takes
        // only the latest dispatch by dispatched_at, which keeps it to one row per check. The date
        // range is half-open: from inclusive, to exclusive.
        var rows = (await conn.QueryListSafeAsync<ReportRow>(new CommandDefinition($"""
            SELECT c.id AS CheckId, c.check_no AS CheckNo, c.customer_name_snapshot AS CustomerName,
                   {dialect.TimestampAsText("s.completed_at")} AS CompletedAt, s.document_no AS ReceiptNumber, s.terminal_id AS TerminalId,
                   s.grand_total AS GrandTotal, s.status AS SaleStatus,
                   COALESCE((SELECT {dialect.AsLong("SUM(r.total_amount)")} FROM returns r WHERE r.original_sale_id=s.id), 0) AS RefundedTotal,
                   (SELECT sp.method FROM sale_payments sp WHERE sp.sale_id=s.id ORDER BY sp.created_at, sp.id LIMIT 1) AS DeclaredMethod,
                   c.collection_method AS ActualMethod,
                   COALESCE((SELECT {dialect.AsLong("COUNT(*)")} FROM delivery_payment_corrections dc WHERE dc.check_id=c.id), 0) AS CorrectionCount,
                   c.fulfillment_status AS FulfillmentStatus,
                   cd.delivery_status AS DispatchStatus, cd.settlement_status AS DispatchSettlementStatus, co.name AS CourierName,
                   {PendingCashExpression(dialect)} AS PendingCash
              FROM restaurant_checks c
              JOIN sales s ON s.id = c.sale_id
              LEFT JOIN courier_dispatches cd ON cd.id = (SELECT x.id FROM courier_dispatches x WHERE x.source_type='RestaurantCheck' AND x.source_id=c.id
                                                           ORDER BY x.dispatched_at DESC LIMIT 1)
              LEFT JOIN couriers co ON co.id = cd.courier_id
             WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.settled_at_order=1
               AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
               AND (@TerminalId IS NULL OR s.terminal_id=@TerminalId)
             ORDER BY s.completed_at DESC, c.check_no DESC
            """,
            new { scope.TenantId, scope.BranchId, filter.FromUtc, filter.ToUtc, filter.TerminalId },
            cancellationToken: ct))).ToList();

        // A null method is grouped under "-". Amount is net of refunds, for example a grand total
        // of 1000 with 250 refunded adds 750.
        var byDeclared = rows.GroupBy(r => r.DeclaredMethod ?? "-")
            .ToDictionary(g => g.Key, g => new { Count = g.Count(), Amount = g.Sum(r => r.GrandTotal - r.RefundedTotal) });
        // Unlike byDeclared, this excludes fully refunded sales, so the counts of the two
        // groupings can differ by the number of Refunded rows.
        var byActual = rows.Where(r => r.SaleStatus is not "Refunded").GroupBy(r => r.ActualMethod ?? "-")
            .ToDictionary(g => g.Key, g => new { Count = g.Count(), Amount = g.Sum(r => r.GrandTotal - r.RefundedTotal) });
        // A row counts as changed only when a correction exists and the methods still differ. If
        // the method was corrected back to the declared one, the row is not counted. Two null
        // methods compare equal here.
        var mismatched = rows.Where(r => r.CorrectionCount > 0 && r.ActualMethod != r.DeclaredMethod).ToList();
        // Any row with a refund is included. The summary then splits these by status into full
        // refunds (Refunded) and partial refunds (everything else).
        var refunded = rows.Where(r => r.RefundedTotal > 0).ToList();
        // Bekleyen kasa özeti tarih filtresinden bağımsız okunur; kasa filtresi uygulanır.
        var pending = await LoadPendingCashAsync(conn, dialect, scope, filter.TerminalId, ct);

        // TotalAmount is gross, and NetAmount subtracts refunds. Each row's changed flag uses the
        // same rule as the mismatched list.
        return Results.Ok(new
        {
            summary = new
            {
                TotalOrders = rows.Count,
                TotalAmount = rows.Sum(r => r.GrandTotal),
                RefundedAmount = rows.Sum(r => r.RefundedTotal),
                NetAmount = rows.Sum(r => r.GrandTotal - r.RefundedTotal),
                byDeclared,
                byActual,
                SettledMismatched = mismatched.Count,
                MismatchedAmount = mismatched.Sum(r => r.GrandTotal - r.RefundedTotal),
                RefundedCount = refunded.Count(r => r.SaleStatus == "Refunded"),
                PartialRefundCount = refunded.Count(r => r.SaleStatus != "Refunded"),
                PendingCashAmount = pending.Amount,
                PendingCashCount = pending.Count
            },
            rows = rows.Select(r => new
            {
                r.CheckId, r.CheckNo, r.CustomerName, r.CompletedAt, r.ReceiptNumber, r.TerminalId,
                r.GrandTotal, r.SaleStatus, r.RefundedTotal, r.DeclaredMethod, r.ActualMethod,
                changed = r.CorrectionCount > 0 && r.ActualMethod != r.DeclaredMethod,
                r.FulfillmentStatus, r.DispatchStatus, r.DispatchSettlementStatus, r.CourierName,
                PendingCash = Math.Max(0, r.PendingCash)
            })
        });
    }

    /// <summary>Yalnız bekleyen kasa özeti (tarih filtresi yok). report.branch.view
    /// yoksa istenen terminalId kullanıcının kendi kasasıyla eşleşmeli; aksi halde 403.</summary>
    private static async Task<IResult> GetPendingCashAsync(
        string? terminalId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // A blank value or "all", in any letter case, becomes null, which the SQL treats as all
        // terminals.
        var normalized = string.IsNullOrWhiteSpace(terminalId) || terminalId.Trim().Equals("all", StringComparison.OrdinalIgnoreCase)
            ? null : terminalId.Trim();
        // Without report.branch.view, a specific terminal must equal the caller's own terminal.
        if (normalized != null && !Permissions.Has(user, "report.branch.view") && normalized != scope.TerminalId)
        {
            return Results.Json(new { error = "Bu kasanın raporunu görüntüleme yetkiniz yok.", errorCode = "REPORT_SCOPE_FORBIDDEN" }, statusCode: 403);
        }

        using var conn = factory.Create();
        conn.Open();
        var result = await LoadPendingCashAsync(conn, dialect, scope, normalized, ct);
        return Results.Ok(new { result.Amount, result.Count });
    }

    /// <summary>Bekleyen nakit ifadesi: nakit dışı veya tamamen iade edilmiş satışta 0;
    /// kuryeye verilmiş siparişte beklenen nakitten mutabakatı yapılmış tutar düşülür;
    /// kuryesiz ve teslim edilmemiş siparişte iade sonrası net tutar.</summary>
    private static string PendingCashExpression(SqlDialect dialect) => $"""
        CASE WHEN c.collection_method <> 'CASH' OR s.status = 'Refunded' THEN 0
             WHEN cd.id IS NOT NULL THEN CASE WHEN cd.delivery_status IN ('Assigned','Out','Delivered') AND cd.settlement_status <> 'Settled' AND cd.financial_tracking = 1 THEN COALESCE((SELECT xe.expected_amount FROM courier_dispatch_payment_expectations xe WHERE xe.dispatch_id=cd.id AND xe.payment_method='CASH'), 0) - COALESCE((SELECT {dialect.AsLong("SUM(a.settled_cash)")} FROM courier_settlement_allocations a JOIN courier_settlements st ON st.id=a.settlement_id WHERE a.dispatch_id=cd.id AND st.status IN ('PARTIAL','CLOSED')), 0) ELSE 0 END
             WHEN c.fulfillment_status NOT IN ('Delivered','Completed','Cancelled') THEN s.grand_total - COALESCE((SELECT {dialect.AsLong("SUM(r2.total_amount)")} FROM returns r2 WHERE r2.original_sale_id=s.id), 0)
             ELSE 0 END
        """;

    /// <summary>
    /// Only cash checks whose sale status is Completed or PartiallyRefunded are read. For a
    /// dispatch that is Assigned, Out or Delivered, not Settled and financially tracked, the
    /// expression gives expected CASH minus settled cash from PARTIAL or CLOSED settlements, for
    /// example 1000 − 400 = 600. Only positive values are kept, so amounts 600, 0 and −200 give
    /// Amount 600 and Count 1.
    /// </summary>
    private static async Task<PendingRow> LoadPendingCashAsync(System.Data.IDbConnection conn, SqlDialect dialect, AuthenticatedScope scope, string? terminalId, CancellationToken ct)
    {
        // The dispatch join repeats the report query's latest-dispatch subquery so both compute
        // pending cash against the same dispatch.
        var sql = "SELECT " + PendingCashExpression(dialect) + " AS PendingCash\r\n  FROM restaurant_checks c\r\n  JOIN sales s ON s.id = c.sale_id\r\n  LEFT JOIN courier_dispatches cd ON cd.id = (SELECT x.id FROM courier_dispatches x WHERE x.source_type='RestaurantCheck' AND x.source_id=c.id\r\n                                               ORDER BY x.dispatched_at DESC LIMIT 1)\r\n WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.settled_at_order=1 AND c.collection_method='CASH'\r\n   AND s.status IN ('Completed','PartiallyRefunded')\r\n   AND (@TerminalId IS NULL OR s.terminal_id=@TerminalId)";
        var amounts = (await conn.QueryAsync<long>(new CommandDefinition(sql,
            new { scope.TenantId, scope.BranchId, TerminalId = terminalId },
            cancellationToken: ct))).Where(a => a > 0).ToList();
        return new PendingRow(amounts.Sum(), amounts.Count);
    }

    /// <summary>
    /// Count is the number of checks with positive pending cash, not the number of checks scanned.
    /// </summary>
    private sealed record PendingRow(long Amount, long Count);

    /// <summary>
    /// Dapper maps the query's column aliases to these constructor parameters by name, so a renamed
    /// alias or parameter must change on both sides. CompletedAt arrives as text produced by the
    /// dialect.
    /// </summary>
    public sealed record ReportRow(
        string CheckId, string CheckNo, string CustomerName, string CompletedAt, string? ReceiptNumber, string TerminalId,
        long GrandTotal, string SaleStatus, long RefundedTotal, string? DeclaredMethod, string? ActualMethod,
        long CorrectionCount, string FulfillmentStatus, string? DispatchStatus, string? DispatchSettlementStatus, string? CourierName,
        long PendingCash);
}
