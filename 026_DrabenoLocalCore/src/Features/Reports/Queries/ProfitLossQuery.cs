/*
 * Builds the profit-and-loss read model for one tenant and time window from completed or refunded
 * sales, waste totals and active expense records. The line query returns one row per sale line,
 * carrying its returned quantity, net amount, discounts and both cost sources. Those rows are
 * summed in memory: net sales after the proportional refund share, cost of goods on the quantity
 * kept, and counts of rows that lack a cost snapshot. Waste totals come from WasteQuery, and
 * expenses are grouped per category by a second query, then everything is packed into one
 * ProfitLossReadModel.
 */
using System.Data;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Features.Reports.Queries;

public static class ProfitLossQuery
{
    /// Gross = KDV-dahil NET sales (sale_lines.line_net − gerçek iade payı);
    /// COGS, satırların acquisition snapshot'ı (sale_line_costs) üzerinden.
    public static async Task<ProfitLossReadModel> RunAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, ReportFilterRange filter,
        ReportsOptions options, SqlDialect dialect, CancellationToken ct)
    {
        // Anonymous parameter object bound by name to the @ placeholders in both the line and
        // expense queries.
        var p = new { scope.TenantId, scope.BranchId, filter.TerminalId, filter.FromUtc, filter.ToUtc };

        // Each call passes an EXISTS probe over the same filter ahead of the row query; the window
        // is half-open, so a sale completed exactly at ToUtc falls outside it.
        var lines = await ReportSqlGuard.QueryGroupedAsync<LineRow>(conn, tx,
            $"""
            SELECT EXISTS(
                SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
                 WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
                   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
                   AND s.status IN ('Completed','Refunded','PartiallyRefunded'))
            """, $"""
            SELECT sl.product_id AS ProductId,
                   sl.quantity AS SoldQuantityMinor,
                   {dialect.AsLong(Sales.ReturnedQuantityLedger.Sql(dialect, "sl.id"))} AS ReturnedQuantityMinor,
                   sl.line_net AS LineNetMinor,
                   sl.discount_amount AS DiscountMinor,
                   sl.ikram_amount AS IkramMinor,
                   COALESCE(p.purchase_price, 0) AS PurchasePriceMinor,
                   {dialect.AsLong("CASE WHEN p.purchase_price IS NULL THEN 1 ELSE 0 END")} AS MissingCost,
                   {dialect.AsLong("COALESCE(slc.unit_cost_minor, 0)")} AS SnapshotUnitCostMinor,
                   COALESCE(slc.cost_source, '') AS SnapshotSource
              FROM sale_lines sl
              JOIN sales s ON s.id = sl.sale_id
              LEFT JOIN sale_line_costs slc ON slc.sale_line_id = sl.id
              LEFT JOIN products p ON p.id = sl.product_id AND p.tenant_id = s.tenant_id
             WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
               AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
               AND s.status IN ('Completed','Refunded','PartiallyRefunded')
            """, p, options.QueryTimeoutSeconds, ct);

        long netSales = 0, cost = 0, discount = 0, ikram = 0;
        // Every line row is folded into four running totals in minor units; discount and ikram are
        // summed raw, without any refund share.
        foreach (var l in lines)
        {
            // Gerçek iade payı: line_net*iade_adedi/satış_adedi, yarı-yukarı.
            var refunded = l.ReturnedQuantityMinor == 0 || l.SoldQuantityMinor == 0
                ? 0
                : MoneyMath.DivideRounded(l.LineNetMinor * l.ReturnedQuantityMinor, l.SoldQuantityMinor,
                    RoundingMode.HalfAwayFromZero);
            // A line contributes only the part that was not refunded, so 1000 - 333 = 667 in the
            // example above.
            netSales += l.LineNetMinor - refunded;
            // Cost is charged only on the quantity kept (sold minus returned), priced at the
            // snapshot cost when usable and otherwise at the current purchase price.
            cost += MoneyMath.MultiplyByQuantity(new MoneyMinor(l.UnitCostMinor),
                new Primitives.QuantityScaled(l.SoldQuantityMinor - l.ReturnedQuantityMinor),
                RoundingMode.HalfAwayFromZero).Minor;
            discount += l.DiscountMinor;
            ikram += l.IkramMinor;
        }

        // A product counts as missing cost only when it has no purchase price and its row also has
        // no usable snapshot; the same product on many rows is counted once.
        var missingCostProducts = lines.Where(r => r.MissingCost == 1 && !r.HasSnapshotCost)
            .Select(r => r.ProductId).Distinct(StringComparer.Ordinal).Count();

        var waste = await WasteQuery.ProfitLossTotalsAsync(conn, tx, scope, filter, options, dialect, ct);

        // Each expense is valued at matrah_kurus when that is positive and otherwise at
        // tutar_kurus. Ordering by amount, then name, then id keeps the category list stable when
        // amounts tie.
        var expenses = await ReportSqlGuard.QueryGroupedAsync<ExpenseRow>(conn, tx,
            $"""
            SELECT EXISTS(
                SELECT 1 FROM gider g
                 WHERE g.tenant_id=@TenantId AND {ReportScopeSql.Terminal("g", filter)} AND g.is_active
                   AND g.tarih >= @FromUtc AND g.tarih < @ToUtc)
            """, $"""
            SELECT g.kategori_id AS CategoryId, k.ad AS CategoryName,
                   COALESCE({dialect.AsLong("SUM(CASE WHEN g.matrah_kurus > 0 THEN g.matrah_kurus ELSE g.tutar_kurus END)")}, 0) AS AmountMinor,
                   COUNT(*) AS ItemCount
              FROM gider g
              JOIN gider_kategori k ON k.id = g.kategori_id AND k.tenant_id = g.tenant_id
             WHERE g.tenant_id=@TenantId AND {ReportScopeSql.Terminal("g", filter)} AND g.is_active
               AND g.tarih >= @FromUtc AND g.tarih < @ToUtc
             GROUP BY g.kategori_id, k.ad
             ORDER BY AmountMinor DESC, k.ad, g.kategori_id
            """, p, options.QueryTimeoutSeconds, ct);

        var expCategories = expenses.Select(r => new ProfitLossExpenseCategory(r.CategoryId, r.CategoryName, r.AmountMinor, r.ItemCount)).ToArray();
        // Total expenses are summed from the category rows. Rows lacking a usable snapshot are
        // counted per line, not per product.
        return new ProfitLossReadModel(
            netSales, cost, waste.WasteMinor, waste.CountShortageMinor, waste.EntryMinor,
            expCategories.Sum(c => c.AmountMinor), discount, ikram,
            lines.Count(r => !r.HasSnapshotCost), missingCostProducts, waste.ZeroCostCount, expCategories);
    }

    /// <summary>
    /// Property names match the SQL column aliases one for one.
    /// </summary>
    private sealed record LineRow(string ProductId, long SoldQuantityMinor, long ReturnedQuantityMinor,
        long LineNetMinor, long DiscountMinor, long IkramMinor, long PurchasePriceMinor, long MissingCost,
        long SnapshotUnitCostMinor, string SnapshotSource)
    {
        /// <summary>
        /// A sale line with no sale_line_costs row arrives as source '' and cost 0 because of the
        /// COALESCE calls, so it fails this test; an "UNKNOWN" source or a zero cost is rejected in
        /// the same way.
        /// </summary>
        public bool HasSnapshotCost => SnapshotSource.Length > 0 && SnapshotSource != "UNKNOWN" && SnapshotUnitCostMinor > 0;
        /// <summary>
        /// The fallback purchase price is 0 when the product has none, so such lines add nothing to
        /// cost.
        /// </summary>
        public long UnitCostMinor => HasSnapshotCost ? SnapshotUnitCostMinor : PurchasePriceMinor;
    }

    private sealed record ExpenseRow(string CategoryId, string CategoryName, long AmountMinor, long ItemCount);
}
