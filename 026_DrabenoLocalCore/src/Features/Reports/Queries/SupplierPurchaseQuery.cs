/*
 * Builds a supplier purchase report for a date range. Purchase movements that carry a supplier are
 * summed per supplier and product. Then the completed-sale quantity of each purchased product in
 * the same range is looked up and attached. Both queries use the tenant, the terminal scope
 * fragment and the half-open range [FromUtc, ToUtc). The sales query also narrows by cashier and
 * shift when those are set. The report total is the sum of purchased cost over all rows.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

public static class SupplierPurchaseQuery
{
    /// <summary>
    /// Seçili dönemde satın alınan (stok hareketi PURCHASE + tedarikçi atanmış)
    /// ürünler, tedarikçi + ürün grain'inde. Aynı ürün farklı işlemlerde
    /// aynı tedarikçiden gelebilir; (SupplierId, ProductId) gruplama tüm
    /// tarih aralığına SUM atar.
    /// </summary>
    public static async Task<SupplierPurchaseReadModel> RunAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        SqlDialect dialect,
        CancellationToken ct)
    {
        // The helper receives an EXISTS probe and the grouped query, both over the same filter.
        // Every non-aggregated column, including the joined names, is repeated in GROUP BY.
        // Missing supplier or category rows get fixed fallback labels. dialect.AsLong wraps each
        // SUM so that it maps onto the long fields of PurchaseRow.
        var purchaseRows = await ReportSqlGuard.QueryGroupedAsync<PurchaseRow>(
            conn, tx,
            $"""
SELECT EXISTS(
    SELECT 1 FROM stock_movements sm
     WHERE sm.tenant_id=@TenantId AND {ReportScopeSql.Terminal("sm", filter)}
       AND sm.movement_type='PURCHASE' AND sm.supplier_id IS NOT NULL
       AND sm.occurred_at >= @FromUtc AND sm.occurred_at < @ToUtc)
""",
            $"""
SELECT sm.supplier_id AS SupplierId, COALESCE(c.unvan, 'Bilinmeyen tedarikçi') AS SupplierName,
       sm.product_id AS ProductId, p.name AS ProductName,
       p.category_id AS CategoryId, COALESCE(cat.name, 'Kategorisiz') AS CategoryName,
       COALESCE({dialect.AsLong("SUM(sm.quantity)")}, 0) AS PurchasedQuantityMinor,
       COALESCE({dialect.AsLong("SUM(sm.total_cost)")}, 0) AS PurchasedCostMinor
  FROM stock_movements sm
  LEFT JOIN cari_hesap c ON c.id = sm.supplier_id AND c.tenant_id = sm.tenant_id
  LEFT JOIN products p ON p.id = sm.product_id AND p.tenant_id = sm.tenant_id
  LEFT JOIN categories cat ON cat.id = p.category_id AND cat.tenant_id = sm.tenant_id
 WHERE sm.tenant_id=@TenantId AND {ReportScopeSql.Terminal("sm", filter)}
   AND sm.movement_type='PURCHASE' AND sm.supplier_id IS NOT NULL
   AND sm.occurred_at >= @FromUtc AND sm.occurred_at < @ToUtc
 GROUP BY sm.supplier_id, c.unvan, sm.product_id, p.name, p.category_id, cat.name
 ORDER BY SupplierName, ProductName
""",
            new { scope.TenantId, filter.TerminalId, filter.CashierId, filter.ShiftId, scope.BranchId, filter.FromUtc, filter.ToUtc },
            options.QueryTimeoutSeconds, ct);

        // With no purchases there are no product ids, so the sales query is skipped and an empty
        // model with a total of 0 is returned.
        if (purchaseRows.Count == 0)
            return new SupplierPurchaseReadModel(Array.Empty<SupplierPurchaseItem>(), 0);

        // Satılan adet: seçili dönemde tamamlanmış satışlarda bu ürünlerin toplam adedi.
        var productIds = purchaseRows.Select(r => r.ProductId).Distinct(StringComparer.Ordinal).ToArray();
        // Dapper expands IN @ProductIds into one parameter per distinct id. The cashier and shift
        // conditions collapse to true when the filter value is null.
        var soldSql = $"""
SELECT sl.product_id AS ProductId, COALESCE({dialect.AsLong("SUM(sl.quantity)")}, 0) AS SoldQuantityMinor
  FROM sale_lines sl
  JOIN sales s ON s.id = sl.sale_id
 WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
   AND (@CashierId IS NULL OR s.user_id=@CashierId)
   AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
   AND s.status = 'Completed'
   AND sl.product_id IN @ProductIds
 GROUP BY sl.product_id
""";
        var soldRows = await Drabeno.LocalCore.Data.SafeListQuery.QueryListSafeAsync<SoldRow>(conn, new CommandDefinition(
            soldSql,
            new
            {
                scope.TenantId,
                filter.TerminalId,
                filter.CashierId,
                filter.ShiftId,
                scope.BranchId,
                filter.FromUtc,
                filter.ToUtc,
                ProductIds = productIds
            },
            tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));
        // GROUP BY in the sales query yields one row per product, which keeps ToDictionary free of
        // duplicate keys.
        var soldByProduct = soldRows.ToDictionary(r => r.ProductId, r => r.SoldQuantityMinor, StringComparer.Ordinal);

        // Sold quantity is counted per product, not per supplier. If product P was bought from
        // suppliers A and B and 8 units were sold, both rows show 8. Products with no completed
        // sales get 0.
        var items = purchaseRows.Select(r => new SupplierPurchaseItem(
            r.SupplierId, r.SupplierName, r.ProductId, r.ProductName,
            r.CategoryId, r.CategoryName,
            r.PurchasedQuantityMinor, r.PurchasedCostMinor,
            soldByProduct.GetValueOrDefault(r.ProductId, 0))).ToArray();

        // Özet: satın alınan malların toplam maliyeti.
        var total = items.Sum(i => i.PurchasedCostMinor);
        // For example, rows costing 1500 and 2500 minor units give a total of 4000.
        return new SupplierPurchaseReadModel(items, total);
    }

    /// <summary>
    /// The record parameter names match the SQL column aliases, which is how Dapper maps each
    /// grouped row onto this type.
    /// </summary>
    private sealed record PurchaseRow(
        string SupplierId, string SupplierName, string ProductId, string ProductName,
        string CategoryId, string CategoryName, long PurchasedQuantityMinor, long PurchasedCostMinor);

    private sealed record SoldRow(string ProductId, long SoldQuantityMinor);
}
