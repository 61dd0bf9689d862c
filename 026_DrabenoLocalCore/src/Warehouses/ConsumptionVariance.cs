/*
 * Builds a per-product stock consumption variance report for one branch and time window from the
 * movement ledger, then adds cost, revenue and stock-count context. ComputeAsync runs one grouped
 * ledger query and loads product details and per-product average costs. It then derives quantities
 * and costs for each product, sorts them, and queries revenue, the branch target and applied stock
 * counts. TryParseWindow checks a window before it is used, ToResponse shapes the finished report
 * for output, and CostOf turns signed quantities into signed minor-unit costs. A small failure
 * record with factory methods closes the file.
 */
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Queries;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Warehouses;

public static class ConsumptionVariance
{
    /// <summary>
    /// Caps the items returned; the totals still sum every item before the cap is applied.
    /// </summary>
    public const int MaxItems = 2000;
    /// <summary>
    /// Longest window, in days, that TryParseWindow accepts.
    /// </summary>
    public const int MaxWindowDays = 366;

    public static async Task<ConsumptionVarianceReport> ComputeAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, SqlDialect dialect, string tenantId, string branchId, DateTimeOffset fromUtc, DateTimeOffset toUtc, string? warehouseId, string? categoryId, CancellationToken ct, IReadOnlySet<string>? onlyProductIds = null)
    {
        // The onlyProductIds filter is narrowing-only: the totals, food-cost basis and ceiling all
        // describe the SAME filtered set, and items are never returned for a product outside it.
        var sqlite = dialect == SqlDialect.Sqlite;
        var l = dialect.AsLong;
        // On SQLite, timestamps are compared as text, so columns pass through Ts and parameters
        // through SqliteInstant to share one format; other dialects bind the DateTimeOffset
        // directly.
        var ts = Ts("sm.occurred_at");
        var p = new { TenantId = tenantId, BranchId = branchId, WarehouseId = warehouseId, From = sqlite ? SqliteInstant(fromUtc) : (object)fromUtc, To = sqlite ? SqliteInstant(toUtc) : (object)toUtc };
        var u = dialect.UlidParam;

        var warehouseFilter = warehouseId is null ? "" : " AND sm.warehouse_id=" + u("@WarehouseId");
        // Only the upper bound is applied here, because movements before From must stay in for
        // Opening; each in-window column adds its own >= @From test through Collect.
        var baseFrom = $@"  FROM stock_movements sm
 WHERE sm.tenant_id={u("@TenantId")} AND sm.branch_id={u("@BranchId")} AND sm.product_id IS NOT NULL
   AND {ts} < @To{warehouseFilter}";

        // Opening sums everything before From and Closing sums everything up to To, so Closing
        // equals Opening plus every in-window movement, including types that no Collect column
        // names.
        var ledgerRows = await ReportSqlGuard.QueryGroupedAsync<LedgerRow>(conn, tx,
            "SELECT EXISTS(SELECT 1 " + baseFrom + ")",
            $@"SELECT sm.product_id AS ""ProductId"",
       {l("COALESCE(SUM(CASE WHEN " + ts + " < @From THEN sm.quantity ELSE 0 END), 0)" )} AS ""Opening"",
       {l("COALESCE(SUM(sm.quantity), 0)")} AS ""Closing"",
       {Collect("'PURCHASE','PURCHASE_RETURN','OPENING'")} AS ""Purchased"",
       {Collect("'WAREHOUSE_TRANSFER','BRANCH_TRANSFER'")} AS ""Transferred"",
       {Collect("'PRODUCTION_IN'")} AS ""Produced"",
       {Collect("'PRODUCTION_OUT'")} AS ""ProductionOut"",
       {Collect("'SALE','SALE_RETURN'")} AS ""Sold"",
       {Collect("'WASTE','LOSS'")} AS ""Wasted"",
       {Collect("'COUNT_ADJUST','MANUAL'")} AS ""Adjusted""
{baseFrom}
 GROUP BY sm.product_id", p, new Features.Reports.ReportsOptions().QueryTimeoutSeconds, ct);

        // A product is kept only when an in-window movement of a listed type is nonzero; a product
        // with only opening stock or only unlisted types is dropped.
        var active = ledgerRows.Where(r => r.Purchased != 0 || r.Transferred != 0 || r.Produced != 0 || r.ProductionOut != 0 || r.Sold != 0 || r.Wasted != 0 || r.Adjusted != 0).ToList();

        var productIds = active.Select(r => r.ProductId).ToArray();
        // Loads every product of the tenant, not just the active ids, keyed by id with ordinal
        // comparison; the query is skipped when nothing is active.
        Dictionary<string, ProductRow> products = active.Count == 0 ? new Dictionary<string, ProductRow>(StringComparer.Ordinal) : (await conn.QueryListSafeAsync<ProductRow>(
                new CommandDefinition(@"SELECT p.id AS ""Id"", p.name AS ""Name"", p.unit AS ""Unit"", p.category_id AS ""CategoryId"", c.name AS ""CategoryName"",
       COALESCE(p.purchase_price, 0) AS ""PurchasePrice""
  FROM products p
  LEFT JOIN categories c ON c.id = p.category_id AND c.tenant_id = p.tenant_id
 WHERE p.tenant_id=@TenantId", p, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToDictionary(x => x.Id, StringComparer.Ordinal);

        // Takes the highest positive average unit cost per product across the branch's snapshots,
        // within the warehouse when one is given.
        Dictionary<string, long> averageCosts = active.Count == 0 ? new Dictionary<string, long>(StringComparer.Ordinal) : (await ReportSqlGuard.QueryGroupedAsync<(string ProductId, long AvgCost)>(conn, tx,
                    $@"SELECT EXISTS(SELECT 1 FROM stock_snapshots sm WHERE sm.tenant_id={u("@TenantId")} AND sm.branch_id={u("@BranchId")} AND sm.avg_unit_cost > 0{warehouseFilter})",
                    $@"SELECT sm.product_id AS ProductId, {l("MAX(sm.avg_unit_cost)")} AS AvgCost
  FROM stock_snapshots sm
 WHERE sm.tenant_id={u("@TenantId")} AND sm.branch_id={u("@BranchId")} AND sm.avg_unit_cost > 0{warehouseFilter}
 GROUP BY sm.product_id", p, new Features.Reports.ReportsOptions().QueryTimeoutSeconds, ct)).ToDictionary(x => x.ProductId, x => x.AvgCost, StringComparer.Ordinal);

        var items = new List<ConsumptionVarianceItem>(active.Count);
        var missingCost = 0;
        foreach (var r in active)
        {
            // Ledger products with no row in the products table are left out of items and totals.
            if (!products.TryGetValue(r.ProductId, out var prod)) continue;
            if (categoryId is not null && !string.Equals(prod.CategoryId, categoryId, StringComparison.Ordinal)) continue;
            if (onlyProductIds is not null && !onlyProductIds.Contains(r.ProductId)) continue;
            var averageCost = averageCosts.GetValueOrDefault(r.ProductId);
            // Falls back to purchase price when no snapshot cost exists; the item's fallback flag
            // records this.
            var unitCost = averageCost > 0 ? averageCost : prod.PurchasePrice;
            // Products still without a usable cost are counted here; CostOf gives them zero cost
            // columns.
            if (unitCost <= 0) missingCost++;

            // Because Closing includes every in-window movement, this is the negated sum of all
            // outflows. Example: opening 100, purchased 50, sold -30, wasted -5, adjusted -3 gives
            // closing 112, so actual = 100 + 50 - 112 = 38.
            var actual = r.Opening + r.Purchased + r.Transferred + r.Produced - r.Closing;
            // Negation turns outflows stored as negative quantities into positive usage.
            var actualUsage = -r.Sold;
            var productionUsed = -r.ProductionOut;
            var waste = -r.Wasted;
            // Continuing the example: 38 - 30 - 0 - 5 = 3, the adjusted and unlisted movements
            // that sales, production and waste don't explain.
            var variance = actual - actualUsage - productionUsed - waste;

            // The actual cost subtracts production use, so it prices sales, waste and unexplained
            // change only.
            items.Add(new ConsumptionVarianceItem(
                r.ProductId, prod.Name, prod.Unit, prod.CategoryId, prod.CategoryName ?? "Kategorisiz",
                r.Opening, r.Purchased, r.Transferred, r.Produced, r.Closing,
                actual, actualUsage, productionUsed, waste, variance,
                unitCost, averageCost <= 0,
                CostOf(unitCost, actual - productionUsed), CostOf(unitCost, actualUsage), CostOf(unitCost, waste), CostOf(unitCost, variance)));
        }

        // Largest absolute variance cost comes first, so big losses and big gains rank together;
        // name and then id make ties deterministic.
        items = items.OrderByDescending(i => Math.Abs(i.VarianceCostMinor)).ThenBy(i => i.ProductName, StringComparer.Ordinal)
            .ThenBy(i => i.ProductId, StringComparer.Ordinal).ToList();

        // Summed over the full list, before any truncation.
        var actualCost = items.Sum(i => i.ActualCostMinor);
        long? revenue = null;
        long? foodCostBp = null;

        // Revenue and the food-cost ratio are only computed when there is no warehouse, category
        // or product filter. Otherwise both stay null.
        if (warehouseId is null && categoryId is null && onlyProductIds is null)
        {
            var soldAt = Ts("s.completed_at");
            var revenueSql = $@"SELECT {l("COALESCE(SUM(s.grand_total), 0)")} FROM sales s
 WHERE s.tenant_id={u("@TenantId")} AND s.branch_id={u("@BranchId")}
   AND {soldAt} >= @From AND {soldAt} < @To
   AND s.status IN ('Completed','Refunded','PartiallyRefunded')";
            // Sums the grand totals of completed and refunded sales whose completion time falls in
            // the window.
            var r = await conn.ExecuteScalarAsync<long>(new CommandDefinition(revenueSql, p, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            revenue = r;
            // Food cost is in basis points: an actual cost of 2500 over revenue of 10000 gives
            // 2500 * 10000 / 10000 = 2500, which is 25%. With zero revenue there is no division,
            // revenue stays 0 and the ratio stays null.
            if (revenue > 0)
                foodCostBp = MoneyMath.DivideRounded(actualCost * 10000, revenue.Value, RoundingMode.HalfAwayFromZero);
        }

        // Read as a nullable value, so a branch without a settings row yields no target.
        var target = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT target_food_cost_bp FROM branch_restaurant_settings WHERE branch_id=@BranchId", p, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        var appliedAt = Ts("c.applied_at");
        var countFilter = warehouseId is null ? "" : " AND c.warehouse_id=" + u("@WarehouseId");
        // Counts applied stock counts inside the window, narrowed to the warehouse when one is
        // given.
        var countsInPeriod = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $@"SELECT COUNT(*) FROM stock_counts c
 WHERE c.tenant_id={u("@TenantId")} AND c.branch_id={u("@BranchId")} AND c.status='APPLIED'
   AND {appliedAt} >= @From AND {appliedAt} < @To{countFilter}", p, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // The latest applied count before To, which may fall before From. It is read as an object
        // because the provider may return text or a date type, and ToInstant turns either into an
        // instant.
        var lastCount = await conn.ExecuteScalarAsync<object?>(new CommandDefinition(
            $@"SELECT MAX({appliedAt}) FROM stock_counts c
 WHERE c.tenant_id={u("@TenantId")} AND c.branch_id={u("@BranchId")} AND c.status='APPLIED' AND {appliedAt} < @To{countFilter}", p, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        // Items are cut after sorting, so the rows with the smallest variance cost are the ones
        // dropped.
        var truncated = items.Count > MaxItems;
        return new ConsumptionVarianceReport(fromUtc, toUtc, warehouseId,
            truncated ? items.Take(MaxItems).ToList() : items, truncated,
            actualCost, items.Sum(i => i.TheoreticalCostMinor), items.Sum(i => i.WasteCostMinor), items.Sum(i => i.VarianceCostMinor),
            revenue, foodCostBp, target, (int)countsInPeriod, ToInstant(lastCount), missingCost);

        // Replaces the ISO 'T' separator with a space on SQLite, so stored text orders the same
        // way as SqliteInstant parameters.
        string Ts(string column)
        {
            if (!sqlite) return column;
            return "REPLACE(" + column + ", 'T', ' ')";
        }

        // Sums in-window quantities for the given movement types; the types string is inserted
        // into the SQL as a literal IN list.
        string Collect(string types)
            => l($"COALESCE(SUM(CASE WHEN {ts} >= @From AND sm.movement_type IN ({types}) THEN sm.quantity ELSE 0 END), 0)");
    }

    /// <summary>
    /// The column aliases in the ledger query map onto these properties by name.
    /// </summary>
    private sealed class LedgerRow { public string ProductId { get; set; } = ""; public long Opening { get; set; } public long Closing { get; set; } public long Purchased { get; set; } public long Transferred { get; set; } public long Produced { get; set; } public long ProductionOut { get; set; } public long Sold { get; set; } public long Wasted { get; set; } public long Adjusted { get; set; } }
    private sealed class ProductRow { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string Unit { get; set; } = ""; public string? CategoryId { get; set; } public string? CategoryName { get; set; } public long PurchasePrice { get; set; } }

    /// <summary>
    /// With FFFFFFF, a whole-second value prints no fraction digits and leaves a trailing dot;
    /// TrimEnd removes it before the UTC offset is appended.
    /// </summary>
    private static string SqliteInstant(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.') + "+00:00";

    /// <summary>
    /// Values without zone information are taken as UTC, both unspecified DateTime kinds and
    /// strings without an offset; any other type becomes null.
    /// </summary>
    public static DateTimeOffset? ToInstant(object? value)
        => value switch
        {
            null or DBNull => null,
            DateTimeOffset v => v.ToUniversalTime(),
            DateTime v => new DateTimeOffset(v.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(v, DateTimeKind.Utc) : v.ToUniversalTime()),
            string s when DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) => parsed,
            _ => null
        };

    /// <summary>
    /// Both bounds parse as UTC when no offset is given. On false, error holds a user-facing
    /// message in Turkish.
    /// </summary>
    public static bool TryParseWindow(string? from, string? to, out DateTimeOffset fromUtc, out DateTimeOffset toUtc, out string? error)
    {
        fromUtc = default;
        toUtc = default;
        error = null;
        if (!DateTimeOffset.TryParse(from, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out fromUtc)
            || !DateTimeOffset.TryParse(to, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out toUtc))
        {
            error = "'from' ve 'to' ISO-8601 tarih-saat olmalıdır.";
            return false;
        }

        // Empty and reversed windows are rejected.
        if (fromUtc >= toUtc)
        {
            error = "'from', 'to' değerinden önce olmalıdır.";
            return false;
        }

        // A window of exactly MaxWindowDays is still accepted.
        if (toUtc - fromUtc > TimeSpan.FromDays(MaxWindowDays))
        {
            error = $"Tarih aralığı en çok {MaxWindowDays} gün olabilir.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Nests the cost, revenue and food-cost figures under totals and flattens each item into a
    /// plain object; the other report fields stay at the top level.
    /// </summary>
    public static object ToResponse(ConsumptionVarianceReport r)
        => new
        {
            r.FromUtc,
            r.ToUtc,
            r.WarehouseId,
            totals = new { actualCostMinor = r.ActualCostMinor, theoreticalCostMinor = r.TheoreticalCostMinor, wasteCostMinor = r.WasteCostMinor, varianceCostMinor = r.VarianceCostMinor, revenueMinor = r.RevenueMinor, foodCostBasisPoints = r.FoodCostBasisPoints, targetFoodCostBasisPoints = r.TargetFoodCostBasisPoints },
            r.CountsInPeriod,
            r.LastCountAt,
            r.MissingCostCount,
            r.ItemsTruncated,
            items = r.Items.Select(i => new
            {
                i.ProductId, i.ProductName, i.Unit, i.CategoryId, i.CategoryName,
                i.OpeningQuantity, i.PurchasedQuantity, i.TransferredQuantity, i.ProducedQuantity, i.ClosingQuantity,
                i.ActualQuantity, i.TheoreticalQuantity, i.ProductionUsedQuantity, i.WasteQuantity, i.VarianceQuantity,
                i.UnitCostMinor, i.UsesFallbackCost, i.ActualCostMinor, i.TheoreticalCostMinor, i.WasteCostMinor, i.VarianceCostMinor
            })
        };
    /// <summary>
    /// Multiplies the absolute quantity and then puts the sign back, so half-away-from-zero
    /// rounding treats losses and gains alike; a zero quantity or zero cost returns 0 without
    /// calling MoneyMath.
    /// </summary>
    internal static long CostOf(long unitCost, long quantity)
        => quantity == 0 || unitCost == 0 ? 0L : ((quantity < 0 ? -1 : 1) * MoneyMath.MultiplyByQuantity(new MoneyMinor(unitCost), new QuantityScaled(Math.Abs(quantity)), RoundingMode.HalfAwayFromZero).Minor);

}

/// <summary>
/// Carries a failure kind, a machine-readable code and a message; only VersionConflict fills
/// CurrentVersion.
/// </summary>
public sealed record InventoryCoreFailure(InventoryCoreFailureKind Kind, string Code, string Message, long? CurrentVersion = null)
{
    public static InventoryCoreFailure Invalid(string message, string code) => new(InventoryCoreFailureKind.Invalid, code, message);
    public static InventoryCoreFailure NotFound(string message, string code) => new(InventoryCoreFailureKind.NotFound, code, message);
    public static InventoryCoreFailure Forbidden(string message, string code) => new(InventoryCoreFailureKind.Forbidden, code, message);
    public static InventoryCoreFailure Conflict(string message, string code) => new(InventoryCoreFailureKind.Conflict, code, message);
    /// <summary>
    /// Uses a fixed code and puts the entity label and current version into the message.
    /// </summary>
    public static InventoryCoreFailure VersionConflict(string entityLabel, long current) => new(InventoryCoreFailureKind.VersionConflict, "ROW_VERSION_CONFLICT", $"{entityLabel} başka bir işlemle değiştirildi; güncel sürüm {current}.", current);
}
