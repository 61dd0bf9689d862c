/*
 * Reports each warehouse and product whose summed movement ledger differs from its summed snapshot
 * balance, within the scope's tenant and branch. One SQL statement builds both totals per
 * warehouse and product, unions their keys and keeps only the pairs whose totals differ. Each
 * returned row becomes an item holding the ledger total, the balance total and their difference.
 * The result is stamped with the generation time passed in by the caller.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Features.Reports.Queries;

public static class StockReconciliationQuery
{
    public static async Task<StockReconciliationResult> RunAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        DateTimeOffset generatedAtUtc,
        int queryTimeoutSeconds,
        CancellationToken ct)
    {
        // The keys union lets a pair that exists on only one side still appear, with the missing
        // side read as 0 through COALESCE. For example, a product with movements totalling 5 and
        // no snapshot row gives ledger 5 and balance 0. Names fall back to an empty string when no
        // warehouse or product row matches.
        const string Sql = """
WITH ledger AS (
    SELECT warehouse_id, product_id, SUM(quantity) AS qty
      FROM stock_movements
     WHERE tenant_id=@TenantId AND branch_id=@BranchId
     GROUP BY warehouse_id, product_id
),
balance AS (
    -- Varyant boyutu snapshot'a eklendiğinden (ürün başına birden çok satır olabilir)
    -- ledger ile aynı (warehouse, product) grain'e SUM'lanır — mutabakat ürün seviyesinde
    -- kalır ve varyant satırları sahte uyuşmazlık üretmez.
    SELECT warehouse_id, product_id, SUM(quantity) AS qty
      FROM stock_snapshots
     WHERE tenant_id=@TenantId AND branch_id=@BranchId
     GROUP BY warehouse_id, product_id
),
keys AS (
    SELECT warehouse_id, product_id FROM ledger
    UNION
    SELECT warehouse_id, product_id FROM balance
)
SELECT k.warehouse_id AS "WarehouseId",
       COALESCE(w.name, '') AS "WarehouseName",
       k.product_id AS "ProductId",
       COALESCE(p.name, '') AS "ProductName",
       COALESCE(l.qty, 0) AS "LedgerQuantityMinor",
       COALESCE(b.qty, 0) AS "BalanceQuantityMinor"
  FROM keys k
  LEFT JOIN ledger l ON l.warehouse_id=k.warehouse_id AND l.product_id=k.product_id
  LEFT JOIN balance b ON b.warehouse_id=k.warehouse_id AND b.product_id=k.product_id
  LEFT JOIN warehouses w ON w.id=k.warehouse_id AND w.tenant_id=@TenantId
  LEFT JOIN products p ON p.id=k.product_id AND p.tenant_id=@TenantId
 WHERE COALESCE(l.qty, 0) <> COALESCE(b.qty, 0)
 ORDER BY k.warehouse_id, k.product_id
""";

        var rowsRaw = await conn.QueryAsync(
            new CommandDefinition(Sql, new { scope.TenantId, scope.BranchId }, tx,
                commandTimeout: queryTimeoutSeconds, cancellationToken: ct));
        var rows = rowsRaw.AsList();

        var items = rows.Select(r =>
        {
            // Dapper's untyped rows are read through the dictionary interface, so the quoted
            // column aliases in the SQL must match these keys exactly.
            IDictionary<string, object?> d = r;
            var ledger = Convert.ToInt64(d["LedgerQuantityMinor"]);
            var balance = Convert.ToInt64(d["BalanceQuantityMinor"]);
            // The difference is ledger minus balance: ledger 10 and balance 7 give 3, while ledger
            // 7 and balance 10 give -3.
            return new StockReconciliationItem(
                Convert.ToString(d["WarehouseId"]) ?? "",
                Convert.ToString(d["WarehouseName"]) ?? "",
                Convert.ToString(d["ProductId"]) ?? "",
                Convert.ToString(d["ProductName"]) ?? "",
                ledger, balance, ledger - balance);
        }).ToArray();

        // HasMismatch is true whenever at least one differing pair was returned.
        return new StockReconciliationResult(
            AsOfUtc: generatedAtUtc,
            Mismatches: items,
            HasMismatch: items.Length > 0);
    }
}
