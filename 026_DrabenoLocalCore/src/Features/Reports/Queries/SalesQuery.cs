/*
 * Builds the sales report for one tenant: per-product totals with returns subtracted, category
 * totals rolled up from those products, a top-product list, and per-hour totals in the branch's
 * local time. Sales and refunds are read in SQL as signed rows joined with UNION ALL, so each
 * grouped sum nets them. Products are sorted once in memory, and the category and top lists are
 * built from that array.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
namespace Drabeno.LocalCore.Features.Reports.Queries;

public static class SalesQuery
{
    /// <summary>
    /// Scale passed with each product's QuantityMinor; a category carries it only when its quantity
    /// is summed.
    /// </summary>
    private const long QuantityScale=1000L;
    /// <summary>Ürün, kategori ve saatlik satış özetini üretir; iadeler net tutardan düşülür.</summary>
    public static async Task<SalesReadModel>RunAsync(System.Data.IDbConnection conn,System.Data.IDbTransaction? tx,AuthenticatedScope scope,ReportFilterRange filter,ReportsOptions options,SqlDialect dialect,TimeZoneInfo branchTimeZone,CancellationToken ct)
    {
        // Gives one row per returned sale line from both refund sources. Quick refunds are rebuilt
        // from their SALE_RETURN stock movements and priced at the original line's unit share,
        // rounded to nearest when the columns are integers: line_total 1000, quantity 3, returned
        // 1 gives (2000+3)/6 = 333. A zero-quantity line yields 0 instead of dividing by zero.
        const string returnLineUnion = """
        (SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,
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
           JOIN sale_lines qsl ON qsl.id = qm.source_sale_line_id)
        """;
        // Gives one row per refund document with its whole amount; the hourly query needs refund
        // totals, not per-line splits.
        const string refundUnion = """
        (SELECT r.id AS refund_id, 'RECEIPT' AS kind, r.tenant_id AS tenant_id, r.branch_id AS branch_id,
                r.terminal_id AS terminal_id, r.performed_by AS user_id, r.original_sale_id AS original_sale_id,
                r.total_amount AS amount, r.created_at AS created_at
           FROM returns r
         UNION ALL
         SELECT q.id, 'QUICK', q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.amount, q.created_at
           FROM quick_refunds q)
        """;
        // Dapper binds these by property name to the @-parameters in every fragment below.
        var scopeParams=new{scope.TenantId,scope.BranchId,filter.TerminalId,filter.CashierId,filter.ShiftId,filter.FromUtc,filter.ToUtc};
        // Refunded and partially refunded sales stay included, so their lines count in full and
        // separate negative rows subtract the refunds. The window is half-open, so a sale at
        // exactly ToUtc belongs to the next range.
        var saleScope="s.tenant_id=@TenantId AND "+ReportScopeSql.Terminal("s",filter)+"""

   AND (@CashierId IS NULL OR s.user_id=@CashierId)
   AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
   AND s.status IN ('Completed','Refunded','PartiallyRefunded')
""";
        var refundScope=RefundLedger.InWindow("x",filter);
        // The first statement only tests whether any sale line or return line is in scope. The
        // second sums signed rows: a sale line adds gross (net plus discount), discount, ikram,
        // net and VAT. A return line adds negative quantity and net, its amount as Ret, and a
        // truncated VAT share of vat_amount * returned / quantity, e.g. 180 * 1000 / 3000 = 60.
        var rows=await ReportSqlGuard.QueryGroupedAsync<ProductRow>(conn,tx,
            $"""
            SELECT EXISTS(
                SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id WHERE {saleScope}
                UNION ALL
                SELECT 1 FROM {returnLineUnion} x JOIN sale_lines sl ON sl.id = x.original_sale_line_id WHERE {refundScope})
            """,
            $"""
            SELECT u.ProductId, u.ProductName, u.CategoryId, u.CategoryName, u.UnitCode,
                   COALESCE({dialect.AsLong("SUM(u.Qty)")}, 0) AS QuantityMinor,
                   COALESCE({dialect.AsLong("SUM(u.Gross)")}, 0) AS GrossAmountMinor,
                   COALESCE({dialect.AsLong("SUM(u.Discount)")}, 0) AS DiscountAmountMinor,
                   COALESCE({dialect.AsLong("SUM(u.Ikram)")}, 0) AS IkramAmountMinor,
                   COALESCE({dialect.AsLong("SUM(u.Ret)")}, 0) AS ReturnAmountMinor,
                   COALESCE({dialect.AsLong("SUM(u.Net)")}, 0) AS NetAmountMinor,
                   COALESCE({dialect.AsLong("SUM(u.Vat)")}, 0) AS VatAmountMinor
              FROM (
                  SELECT sl.product_id AS ProductId, sl.product_name AS ProductName, p.category_id AS CategoryId,
                         COALESCE(sl.category_name_snapshot, c.name, 'Kategorisiz') AS CategoryName, sl.unit AS UnitCode,
                         sl.quantity AS Qty, sl.line_total + sl.discount_amount AS Gross, sl.discount_amount AS Discount,
                         sl.ikram_amount AS Ikram, 0 AS Ret, sl.line_total AS Net, sl.vat_amount AS Vat
                    FROM sale_lines sl
                    JOIN sales s ON s.id = sl.sale_id
                    LEFT JOIN products p ON p.id = sl.product_id AND p.tenant_id = s.tenant_id
                    LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = s.tenant_id
                   WHERE {saleScope}
                  UNION ALL
                  SELECT sl.product_id, sl.product_name, p.category_id,
                         COALESCE(sl.category_name_snapshot, c.name, 'Kategorisiz'), sl.unit,
                         0 - x.returned_quantity, 0, 0, 0, x.amount, 0 - x.amount,
                         CASE WHEN sl.quantity = 0 THEN 0 ELSE 0 - (sl.vat_amount * x.returned_quantity) / sl.quantity END
                    FROM {returnLineUnion} x
                    JOIN sale_lines sl ON sl.id = x.original_sale_line_id
                    LEFT JOIN products p ON p.id = sl.product_id AND p.tenant_id = x.tenant_id
                    LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = x.tenant_id
                   WHERE {refundScope}
              ) u
             GROUP BY u.ProductId, u.ProductName, u.CategoryId, u.CategoryName, u.UnitCode
            """,scopeParams,options.QueryTimeoutSeconds,ct);
        // Net tutara göre azalan; eşitlikte ürün adı ve kimliği sırası.
        var ordered=rows.OrderByDescending(r=>r.NetAmountMinor).ThenBy(r=>r.ProductName,StringComparer.Ordinal).ThenBy(r=>r.ProductId,StringComparer.Ordinal).ToList();
        var products=ordered.Select(r=>new ProductSalesItem(r.ProductId,r.ProductName,r.CategoryId,r.CategoryName,r.UnitCode,r.QuantityMinor,QuantityScale,r.GrossAmountMinor,r.DiscountAmountMinor,r.IkramAmountMinor,r.ReturnAmountMinor,r.NetAmountMinor,r.VatAmountMinor)).ToArray();
        // Uses the same ordering keys as the full list and keeps the first TopProductCount items.
        var topProducts=products.OrderByDescending(p=>p.NetAmountMinor).ThenBy(p=>p.ProductName,StringComparer.Ordinal).ThenBy(p=>p.ProductId,StringComparer.Ordinal).Take(options.TopProductCount).ToArray();
        var categorySales=BuildCategorySales(products);
        // Satışlar ve iadeler şubenin yerel saatine göre saatlik toplanır.
        var hourlyRows=await SafeListQuery.QueryListSafeAsync<HourlyRawRow>(conn,new CommandDefinition($"SELECT {dialect.TimestampAsText("s.completed_at")} AS CompletedAt, s.grand_total AS GrandTotal, 1 AS IsSale\r\n  FROM sales s\r\n WHERE {saleScope}\r\nUNION ALL\r\nSELECT {dialect.TimestampAsText("x.created_at")}, 0 - x.amount, 0\r\n  FROM {refundUnion} x\r\n WHERE {refundScope}",scopeParams,tx,options.QueryTimeoutSeconds,cancellationToken:ct));
        // Each timestamp is parsed as UTC and converted to the branch zone before the hour is
        // taken. Only sale rows add to the count, but refund rows add their negative amount to the
        // total. For example, an hour with one 500 sale and a 200 refund reports count 1 and total
        // 300. Hours with no rows are absent.
        var hourly=hourlyRows.Select(r=>(LocalHour:TimeZoneInfo.ConvertTime(ReportTimeHelper.ParseUtc(r.CompletedAt),branchTimeZone).Hour,r.GrandTotal,r.IsSale)).GroupBy(r=>r.LocalHour).Select(g=>new HourlySalesItem(g.Key,g.Count(x=>x.IsSale==1),g.Sum(x=>x.GrandTotal))).OrderBy(h=>h.LocalHour).ToArray();
        return new SalesReadModel(products,categorySales,topProducts,hourly);
    }

    /// <summary>
    /// Groups products by category id and name together, so one id seen under two name snapshots
    /// yields two items. Results are sorted by net descending, then by name ordinally.
    /// </summary>
    private static IReadOnlyList<CategorySalesItem> BuildCategorySales(IReadOnlyList<ProductSalesItem> products)
    {
        var groups=products.GroupBy(p=>(p.CategoryId,p.CategoryName));
        var items=new List<CategorySalesItem>();
        foreach(var g in groups)
        {
            var units=g.Select(p=>p.UnitCode).Distinct(StringComparer.Ordinal).ToArray();
            // Kategoride tek birim varsa miktar toplanır; karışık birimlerde miktar ve ölçek null kalır.
            var unit=units.Length==1 ? units[0] : null;
            // A category that mixes unit codes gets a null quantity and a null scale, since
            // summing across units would mix measures. Money columns are always summed.
            items.Add(new CategorySalesItem(g.Key.CategoryId,g.Key.CategoryName,unit,unit is null ? null : g.Sum(p=>p.QuantityMinor),unit is null ? null : QuantityScale,g.Sum(p=>p.GrossAmountMinor),g.Sum(p=>p.DiscountAmountMinor),g.Sum(p=>p.IkramAmountMinor),g.Sum(p=>p.ReturnAmountMinor),g.Sum(p=>p.NetAmountMinor),g.Sum(p=>p.VatAmountMinor)));
        }
        return items.OrderByDescending(c=>c.NetAmountMinor).ThenBy(c=>c.CategoryName,StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Dapper maps the grouped columns onto this constructor by name, so the query aliases must
    /// match these parameter names.
    /// </summary>
    private sealed record ProductRow(string ProductId,string ProductName,string CategoryId,string CategoryName,string UnitCode,long QuantityMinor,long GrossAmountMinor,long DiscountAmountMinor,long IkramAmountMinor,long ReturnAmountMinor,long NetAmountMinor,long VatAmountMinor);

    /// <summary>
    /// CompletedAt holds the dialect's text form of the timestamp; IsSale is 1 for sale rows and 0
    /// for refund rows.
    /// </summary>
    private sealed record HourlyRawRow(string CompletedAt,long GrandTotal,long IsSale);
}
