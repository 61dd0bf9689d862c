/*
 * Builds a profitability report from completed or refunded sale lines that match the tenant,
 * terminal scope, optional cashier and shift, and a time window. Each line's quantity and revenue
 * are reduced by the amount already returned. Cost comes from the line's cost snapshot when that
 * snapshot is usable, otherwise from the product's current purchase price. Lines are grouped per
 * product, given a gross profit and a margin, sorted, and then summed into report-wide totals and
 * counts of missing costs.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Features.Reports.Queries;

public static class ProfitabilityQuery
{
    public static async Task<ProfitabilityReadModel> RunAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, SqlDialect dialect, CancellationToken ct)
    {
        // Both SQL texts apply the same filters. A null cashier or shift means any. The window is
        // half-open, so a sale completed exactly at ToUtc falls into the next range.
        var rows = await ReportSqlGuard.QueryGroupedAsync<ProfitLineRow>(conn, tx, $"""
            SELECT EXISTS(
                SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
                 WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
                   AND (@CashierId IS NULL OR s.user_id=@CashierId)
                   AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
                   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
                   AND s.status IN ('Completed','Refunded','PartiallyRefunded'))
            """, $"""
            SELECT sl.product_id AS ProductId, sl.product_name AS ProductName,
                   p.category_id AS CategoryId, COALESCE(c.name, 'Kategorisiz') AS CategoryName,
                   sl.quantity AS SoldQuantityMinor,
                   {dialect.AsLong(Drabeno.LocalCore.Sales.ReturnedQuantityLedger.Sql(dialect, "sl.id"))} AS ReturnedQuantityMinor,
                   sl.line_total AS LineTotalMinor,
                   sl.ikram_amount AS IkramAmountMinor,
                   COALESCE(p.purchase_price, 0) AS PurchasePriceMinor,
                   {dialect.AsLong("CASE WHEN p.purchase_price IS NULL THEN 1 ELSE 0 END")} AS MissingCost,
                   {dialect.AsLong("COALESCE(slc.unit_cost_minor, 0)")} AS SnapshotUnitCostMinor,
                   COALESCE(slc.cost_source, '') AS SnapshotSource
              FROM sale_lines sl
              JOIN sales s ON s.id = sl.sale_id
              LEFT JOIN sale_line_costs slc ON slc.sale_line_id = sl.id
              LEFT JOIN products p ON p.id = sl.product_id AND p.tenant_id = s.tenant_id
              LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = s.tenant_id
             WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
               AND (@CashierId IS NULL OR s.user_id=@CashierId)
               AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
               AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
               AND s.status IN ('Completed','Refunded','PartiallyRefunded')
            """, new
            {
                scope.TenantId,
                scope.BranchId,
                filter.TerminalId,
                filter.CashierId,
                filter.ShiftId,
                filter.FromUtc,
                filter.ToUtc
            }, options.QueryTimeoutSeconds, ct);
        var products = rows
            .Select(r =>
            {
                // Quantities stay in minor units, so selling 3000 and returning 1000 leaves 2000.
                var netQuantity = r.SoldQuantityMinor - r.ReturnedQuantityMinor;
                // The refunded share of revenue is prorated by quantity. For a line total of 1000
                // with 3 sold and 1 returned, 1000×1/3 = 333.33 rounds to 333. A line with no
                // returns skips the division.
                var refundedLineTotal = r.ReturnedQuantityMinor == 0 ? 0 : MoneyMath.DivideRounded(r.LineTotalMinor * r.ReturnedQuantityMinor, r.SoldQuantityMinor, RoundingMode.HalfUp);
                var netRevenue = r.LineTotalMinor - refundedLineTotal;
                // Cost is charged only on the quantity kept, using the snapshot unit cost or the
                // fallback purchase price. The purchase price reads as 0 when the product has
                // none.
                var netCost = MoneyMath.MultiplyByQuantity(new MoneyMinor(r.UnitCostMinor), new QuantityScaled(netQuantity), RoundingMode.HalfUp).Minor;
                return (r.ProductId, r.ProductName, r.CategoryId, r.CategoryName, r.MissingCost, NetQuantityMinor: netQuantity, NetRevenueMinor: netRevenue, NetCostMinor: netCost, r.IkramAmountMinor);
            })
            .GroupBy(r => (r.ProductId, r.ProductName, r.CategoryId, r.CategoryName))
            .Select(g =>
            {
                // Lines that share product id, name, category id and category name are merged
                // here. A product sold under two names therefore yields two items.
                var revenue = g.Sum(x => x.NetRevenueMinor);
                var cost = g.Sum(x => x.NetCostMinor);
                var gross = revenue - cost;
                // The margin is in basis points. Revenue 2000 with gross 500 gives 500×10000/2000
                // = 2500, meaning 25.00%. Zero or negative revenue yields 0.
                var margin = revenue > 0 ? MoneyMath.DivideRounded(gross * 10000, revenue, RoundingMode.HalfUp) : 0;
                // Items sort by revenue descending, with ordinal name and then id as tie-breakers,
                // so the output order is repeatable.
                return new ProfitabilityItem(g.Key.ProductId, g.Key.ProductName, g.Key.CategoryId, g.Key.CategoryName, g.Sum(x => x.NetQuantityMinor), 1000, revenue, cost, gross, margin, g.Sum(x => x.IkramAmountMinor));
            }).OrderByDescending(i => i.RevenueMinor).ThenBy(i => i.ProductName, StringComparer.Ordinal).ThenBy(i => i.ProductId, StringComparer.Ordinal).ToArray();
        // Totals are summed from the already rounded per-product figures, and the overall margin
        // uses the same basis-point formula.
        var revenueTotal = products.Sum(i => i.RevenueMinor); var cogs = products.Sum(i => i.CostMinor); var gross2 = revenueTotal - cogs; var margin2 = revenueTotal > 0 ? MoneyMath.DivideRounded(gross2 * 10000, revenueTotal, RoundingMode.HalfUp) : 0;
        // A product counts once if any of its lines lacks both a purchase price and a usable
        // snapshot.
        var missingCostProducts = rows
            .Where(r => r.MissingCost == 1 && !r.HasSnapshotCost)
            .Select(r => r.ProductId)
            .Distinct(StringComparer.Ordinal)
            .Count();
        // The last two values count rows, not products: rows with a positive ikram amount, and
        // rows that fell back to the purchase price.
        return new(products, revenueTotal, cogs, gross2, margin2, missingCostProducts, products.Sum(i => i.IkramAmountMinor), rows.Count(r => r.IkramAmountMinor > 0), (long)rows.Count(r => !r.HasSnapshotCost));
    }
    private sealed record ProfitLineRow(string ProductId, string ProductName, string CategoryId, string CategoryName, long SoldQuantityMinor, long ReturnedQuantityMinor, long LineTotalMinor, long IkramAmountMinor, long PurchasePriceMinor, long MissingCost, long SnapshotUnitCostMinor, string SnapshotSource)
    {
        /// <summary>
        /// A snapshot is trusted only with a non-empty source other than "UNKNOWN" and a positive
        /// cost. Anything else falls back to the purchase price.
        /// </summary>
        public bool HasSnapshotCost => SnapshotSource.Length > 0 && SnapshotSource != "UNKNOWN" && SnapshotUnitCostMinor > 0;
        public long UnitCostMinor => HasSnapshotCost ? SnapshotUnitCostMinor : PurchasePriceMinor;
    }
}
