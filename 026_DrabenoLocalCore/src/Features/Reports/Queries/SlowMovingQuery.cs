/*
 * Builds a slow-moving products report for one tenant and period as two lists. A grouped query
 * totals completed sale lines per product and returns the lowest net earners first. A second query
 * lists non-deleted products with no completed sale line in the same filtered period, each with
 * the time of its last completed sale. Both queries share one parameter object, so the same
 * filters and row limit apply to each list.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

public static class SlowMovingQuery
{
    /// <summary>
    /// Yavaş ürünler: net tutara göre artan sırayla. Dönemde hiç satmayan aktif ürünler ayrı bölümde.
    /// </summary>
    public static async Task<SlowMovingReadModel> RunAsync(
        IDbConnection conn, IDbTransaction? tx,
        AuthenticatedScope scope, ReportFilterRange filter,
        ReportsOptions options, SqlDialect dialect, int slowMoverCount,
        CancellationToken ct)
    {
        // Property names bind to the @ parameters of all three statements. Limit caps each list
        // separately, so with slowMoverCount 10 the report can hold up to 10 slow movers and 10
        // never-sold products. The period is half-open: FromUtc is included and ToUtc is excluded.
        var scopeParams = new { scope.TenantId, scope.BranchId, filter.TerminalId, filter.CashierId, filter.ShiftId, filter.FromUtc, filter.ToUtc, Limit = slowMoverCount };

        // Önce satış yapılmış mı diye bak
        var hasSalesSql = $@"SELECT EXISTS(
    SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
     WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
       AND (@CashierId IS NULL OR s.user_id=@CashierId)
       AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
       AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
       AND s.status = 'Completed')";

        // Gross is rebuilt as line total plus discount. For example, line_total 900 and
        // discount_amount 100 give gross 1000, discount 100 and net 900. Grouping also uses the
        // name and unit stored on the sale line, so one product sold under two names yields two
        // rows. Ties on net are ordered by name, then id.
        var slowSql = $@"SELECT sl.product_id AS ProductId, sl.product_name AS ProductName,
       p.category_id AS CategoryId, COALESCE(c.name, 'Kategorisiz') AS CategoryName,
       sl.unit AS UnitCode,
       COALESCE({dialect.AsLong("SUM(sl.quantity)")}, 0) AS QuantityMinor,
       COALESCE({dialect.AsLong("SUM(sl.line_total + sl.discount_amount)")}, 0) AS GrossAmountMinor,
       COALESCE({dialect.AsLong("SUM(sl.discount_amount)")}, 0) AS DiscountAmountMinor,
       COALESCE({dialect.AsLong("SUM(sl.line_total)")}, 0) AS NetAmountMinor,
       COALESCE({dialect.AsLong("SUM(sl.vat_amount)")}, 0) AS VatAmountMinor
  FROM sale_lines sl
  JOIN sales s ON s.id = sl.sale_id
  LEFT JOIN products p ON p.id = sl.product_id AND p.tenant_id = s.tenant_id
  LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = s.tenant_id
 WHERE s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
   AND (@CashierId IS NULL OR s.user_id=@CashierId)
   AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
   AND s.status = 'Completed'
 GROUP BY sl.product_id, sl.product_name, p.category_id, c.name, sl.unit
 ORDER BY NetAmountMinor ASC, sl.product_name, sl.product_id
 LIMIT @Limit";

        // The guard is given both the existence check and the grouped query, along with the shared
        // parameters and the configured timeout.
        var rows = await ReportSqlGuard.QueryGroupedAsync<SlowRow>(conn, tx, hasSalesSql, slowSql, scopeParams, options.QueryTimeoutSeconds, ct);
        var slowMovers = rows.Select(r => new ProductSalesItem(
            r.ProductId, r.ProductName, r.CategoryId, r.CategoryName, r.UnitCode,
            r.QuantityMinor, 1000L, r.GrossAmountMinor, r.DiscountAmountMinor, 0, 0,
            r.NetAmountMinor, r.VatAmountMinor)).ToArray();

        // Dönemde hiç satılmayan aktif ürünler
        var neverSoldSql = $@"SELECT p.id AS ProductId, p.name AS ProductName, p.category_id AS CategoryId,
       COALESCE(c.name, 'Kategorisiz') AS CategoryName, p.unit AS UnitCode,
       COALESCE((SELECT {dialect.TimestampAsText("MAX(s2.completed_at)")}
          FROM sale_lines sl2 JOIN sales s2 ON s2.id = sl2.sale_id
         WHERE sl2.product_id = p.id AND s2.tenant_id = p.tenant_id AND s2.status = 'Completed'), '') AS LastSoldAt
  FROM products p
  LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = p.tenant_id
 WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL
   AND NOT EXISTS (
       SELECT 1 FROM sale_lines sl JOIN sales s ON s.id = sl.sale_id
        WHERE sl.product_id = p.id
          AND s.tenant_id=@TenantId AND {ReportScopeSql.Terminal("s", filter)}
          AND (@CashierId IS NULL OR s.user_id=@CashierId)
          AND (@ShiftId IS NULL OR s.shift_id=@ShiftId)
          AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
          AND s.status = 'Completed')
 ORDER BY p.name, p.id
 LIMIT @Limit";

        var neverSold = await conn.QueryListSafeAsync<NeverSoldRow>(
            new CommandDefinition(neverSoldSql, scopeParams, transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // The SQL turns a product with no completed sale at all into an empty string, which
        // becomes null here. The LastSoldAt subquery ignores the period, terminal, cashier and
        // shift filters, so a product idle in the period can still show an earlier sale time.
        var neverSoldItems = neverSold.Select(r =>
            new NeverSoldProductItem(r.ProductId, r.ProductName, r.CategoryId, r.CategoryName, r.UnitCode,
                !string.IsNullOrEmpty(r.LastSoldAt) ? ReportTimeHelper.ParseUtc(r.LastSoldAt) : null)).ToArray();

        return new SlowMovingReadModel(slowMovers, neverSoldItems);
    }

    /// <summary>
    /// Dapper fills these records from the column aliases in the SQL, so renaming an alias breaks
    /// the mapping.
    /// </summary>
    private sealed record SlowRow(string ProductId, string ProductName, string CategoryId, string CategoryName, string UnitCode, long QuantityMinor, long GrossAmountMinor, long DiscountAmountMinor, long NetAmountMinor, long VatAmountMinor);
    private sealed record NeverSoldRow(string ProductId, string ProductName, string CategoryId, string CategoryName, string UnitCode, string LastSoldAt);
}
