/*
 * Builds the stock report for one tenant and branch. One grouped query returns each non-deleted
 * product with its summed snapshot quantity and stock thresholds. A second query reads every
 * snapshot line with its average unit cost. The lines are grouped by product so each product's
 * value is summed line by line. Totals, critical and low-stock counts, and counts of products with
 * missing or fallback costs are then derived from the built items.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

public static class StockQuery
{
    public static async Task<StockReadModel> RunAsync(IDbConnection conn, IDbTransaction? tx,
        AuthenticatedScope scope, ReportsOptions options, SqlDialect dialect, DateTimeOffset generatedAtUtc, CancellationToken ct)
    {
        // Both queries bind @TenantId and @BranchId from this object, so they always read the same
        // branch's snapshots.
        var p = new { scope.TenantId, scope.BranchId };
        // The EXISTS query and the grouped query go in together. The grouped query uses the
        // dialect's AsLong cast on SUM, and COALESCE turns a null sum into 0.
        var rows = await ReportSqlGuard.QueryGroupedAsync<StockRow>(conn, tx,
            """
            SELECT EXISTS(
                SELECT 1 FROM stock_snapshots ss
                 WHERE ss.tenant_id=@TenantId AND ss.branch_id=@BranchId)
            """,
            $"""
            SELECT p.id AS ProductId, p.name AS ProductName, p.category_id AS CategoryId,
                   COALESCE(c.name, 'Kategorisiz') AS CategoryName, p.unit AS UnitCode,
                   COALESCE({dialect.AsLong("SUM(ss.quantity)")}, 0) AS QuantityMinor,
                   p.min_stock AS MinStockMinor, p.critical_stock AS CriticalStockMinor,
                   p.purchase_price AS PurchasePriceMinor
              FROM stock_snapshots ss
              JOIN products p ON p.id = ss.product_id AND p.tenant_id = ss.tenant_id
              LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = p.tenant_id
             WHERE ss.tenant_id=@TenantId AND ss.branch_id=@BranchId AND p.deleted_at IS NULL
             GROUP BY p.id, p.name, p.category_id, c.name, p.unit, p.min_stock, p.critical_stock, p.purchase_price
             ORDER BY p.name, p.id
            """, p, options.QueryTimeoutSeconds, ct);
        // Lines are kept individually rather than summed, because each carries its own average
        // cost. The ordinal comparer must match the ordinal TryGetValue lookups below.
        var costLines = (await conn.QueryAsync<CostLineRow>(
            new CommandDefinition("""
                SELECT ss.product_id AS ProductId, ss.quantity AS QuantityMinor, ss.avg_unit_cost AS AvgUnitCost
                  FROM stock_snapshots ss
                 WHERE ss.tenant_id=@TenantId AND ss.branch_id=@BranchId
                """, p, tx, options.QueryTimeoutSeconds, cancellationToken: ct)))
            .GroupBy(c => c.ProductId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        long fallbackProducts = 0;
        // Value is priced per snapshot line, not on the summed quantity. For example, lines of 2
        // and 3 units at different average costs each go through UnitCost and Value before adding.
        var items = rows.Select(r =>
        {
            long value = 0;
            var fallback = false;
            if (costLines.TryGetValue(r.ProductId, out var lines))
                foreach (var l in lines)
                {
                    value += Warehouses.StockCostBasis.Value(
                        Warehouses.StockCostBasis.UnitCost(l.AvgUnitCost, r.PurchasePriceMinor), l.QuantityMinor);
                    // Only lines with nonzero quantity mark the product as using fallback costing.
                    if (l.QuantityMinor != 0 && Warehouses.StockCostBasis.UsesFallback(l.AvgUnitCost))
                        fallback = true;
                }
            // This counts fallback products that have a positive purchase price. Zero-price
            // products are counted in missingProducts instead.
            if (fallback && r.PurchasePriceMinor > 0) fallbackProducts++;
            return new StockItem(r.ProductId, r.ProductName, r.CategoryId, r.CategoryName, r.UnitCode,
                r.QuantityMinor, 1000, r.MinStockMinor, r.CriticalStockMinor,
                r.QuantityMinor <= r.MinStockMinor, r.QuantityMinor <= r.CriticalStockMinor, value);
        }).ToArray();
        // A product counts as missing a cost when its purchase price is 0, it has positive
        // quantity, and it either has no cost lines or has a nonzero line that needs the fallback.
        var missingProducts = rows.Count(r => r.PurchasePriceMinor == 0 && r.QuantityMinor > 0 &&
            (!costLines.TryGetValue(r.ProductId, out var lines) || lines.Any(l =>
                l.QuantityMinor != 0 && Warehouses.StockCostBasis.UsesFallback(l.AvgUnitCost))));
        return new StockReadModel(generatedAtUtc, items, items.Sum(i => i.StockValueMinor),
            items.Count(i => i.IsCritical), items.Count(i => i.IsLowStock), missingProducts, fallbackProducts);
    }

    private sealed record StockRow(string ProductId, string ProductName, string? CategoryId, string CategoryName,
        string UnitCode, long QuantityMinor, long MinStockMinor, long CriticalStockMinor, long PurchasePriceMinor);

    private sealed class CostLineRow
    {
        public string ProductId { get; set; } = "";
        public long QuantityMinor { get; set; }
        public long? AvgUnitCost { get; set; }
    }
}
