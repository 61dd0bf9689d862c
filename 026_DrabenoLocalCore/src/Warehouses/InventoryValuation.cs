using System.Data;
using Dapper;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Recomputes the average unit cost of each stock snapshot of a warehouse from its inbound stock
/// movements (quantity-weighted unit_cost of the movements with a positive quantity and cost). A
/// snapshot with no such movement keeps its cost; StockCostBasis then falls back as before.
/// </summary>
public static class InventoryValuation
{
    public static Task<int> RecalculateWarehouseAsync(IDbConnection conn, IDbTransaction tx, string tenantId,
        string branchId, string warehouseId, DateTimeOffset now, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE stock_snapshots
               SET avg_unit_cost = COALESCE((SELECT SUM(m.unit_cost * m.quantity) / SUM(m.quantity)
                                               FROM stock_movements m
                                              WHERE m.tenant_id=stock_snapshots.tenant_id AND m.branch_id=stock_snapshots.branch_id
                                                AND m.warehouse_id=stock_snapshots.warehouse_id
                                                AND m.product_id=stock_snapshots.product_id
                                                AND COALESCE(m.variant_id, '')=stock_snapshots.variant_id
                                                AND m.quantity > 0 AND m.unit_cost > 0), avg_unit_cost),
                   cost_calculated_at=@Now
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND warehouse_id=@WarehouseId
            """,
            new { TenantId = tenantId, BranchId = branchId, WarehouseId = warehouseId, Now = now },
            tx, cancellationToken: ct));
}
