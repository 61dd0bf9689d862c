/*
 * Maps the back-office warehouse report routes and implements each one as a minimal-API handler
 * that reads tenant, branch and default warehouse from the caller's claims through
 * AuthenticatedScope. Each handler opens its own connection from IDbConnectionFactory, runs Dapper
 * SQL into a private row class, then shapes an anonymous JSON payload. Cost fields go through
 * StockCostBasis, and timestamps come back as text and are parsed in C#. The recalculate and
 * consumption-variance routes run their work inside a transaction, and the route registration must
 * run at startup before requests arrive.
 */
using System.Data;
using System.Security.Claims;
using System.Data.Common;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Warehouse-scoped stock analytics and valuation endpoints.
/// Every query pins <c>tenant_id</c> + <c>branch_id</c> from the authenticated
/// context — defense in depth against cross-tenant/branch warehouse-id leakage.
/// </summary>
public static class WarehouseReportEndpointRouteBuilderExtensions
{
    private static readonly HashSet<string> InboundTypes = new(
        ["PURCHASE", "OPENING", "PRODUCTION_IN", "SALE_RETURN", "BRANCH_TRANSFER",
         "WAREHOUSE_TRANSFER", "COUNT_ADJUST", "MANUAL"],
        StringComparer.Ordinal);

    /// <summary>
    /// Registers every route on the given builder and returns the same builder so calls can be
    /// chained. Read routes need the report.view policy, the consumption-variance route needs
    /// cost.view, and only the recalculate route also passes through a license filter.
    /// </summary>
    public static IEndpointRouteBuilder MapWarehouseReportEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/valuation", ValuationAsync)
            .RequireAuthorization("report.view");

        // Recalculation writes stock costs, so it needs the stock.adjust policy and a license
        // check for ModifyStock before the handler runs.
        app.MapPost(
                "/backoffice/valuation/recalculate",
                RecalculateAsync)
            .RequireAuthorization("stock.adjust")
            .AddEndpointFilter(
                new LicenseGuardFilter(LicensePermission.ModifyStock));

        app.MapGet("/backoffice/warehouse-reports/turnover", TurnoverAsync)
            .RequireAuthorization("report.view");

        app.MapGet("/backoffice/warehouse-reports/aging", AgingAsync)
            .RequireAuthorization("report.view");

        app.MapGet("/backoffice/warehouse-reports/dead-stock", DeadStockAsync)
            .RequireAuthorization("report.view");

        app.MapGet("/backoffice/warehouse-reports/count-variance", CountVarianceAsync)
            .RequireAuthorization("report.view");

        app.MapGet("/backoffice/warehouse-reports/transfer-reconciliation", TransferReconciliationAsync)
            .RequireAuthorization("report.view");

        app.MapGet("/backoffice/warehouse-reports/consumption-variance", ConsumptionVarianceAsync)
            .RequireAuthorization("cost.view");

        return app;
    }

    /// Warehouse valuation snapshot — unit cost × current qty.
    private static async Task<IResult> ValuationAsync(
        string? warehouseId, ClaimsPrincipal user,
        IDbConnectionFactory factory, CancellationToken ct)
    {
        // The warehouse comes from the query string when given; blank or whitespace input falls
        // back to the warehouse in the caller's scope.
        var scope = AuthenticatedScope.From(user);
        var effectiveWarehouse = Normalize(warehouseId) ?? scope.WarehouseId;

        using var conn = factory.Create();
        conn.Open();
        // Rows with negative stock are kept (quantity <> 0), deleted products are dropped by the
        // join, and all variant rows of a product are listed separately.
        var rows = await conn.QueryListSafeAsync<ValuationRow>(new CommandDefinition(
            """
            SELECT s.product_id AS "ProductId", s.variant_id AS "VariantId", p.name AS "ProductName",
                   p.unit AS "Unit", s.quantity AS "Quantity",
                   s.avg_unit_cost AS "AvgUnitCost",
                   p.purchase_price AS "PurchasePrice",
                   CAST(s.cost_calculated_at AS TEXT) AS "CostCalculatedAt"
              FROM stock_snapshots s
              JOIN products p ON p.id=s.product_id AND p.tenant_id=s.tenant_id AND p.deleted_at IS NULL
             WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId AND s.warehouse_id=@WarehouseId
               AND s.quantity <> 0
             ORDER BY p.name
            """,
            new { scope.TenantId, scope.BranchId, WarehouseId = effectiveWarehouse },
            cancellationToken: ct));

        // StockCostBasis decides per row whether the snapshot average cost or the product purchase
        // price is used; the fallback flag is kept so the payload can count such rows.
        var items = rows.Select(r =>
        {
            var fallback = StockCostBasis.UsesFallback(r.AvgUnitCost);
            var unitCost = StockCostBasis.UnitCost(r.AvgUnitCost, r.PurchasePrice);
            return new
            {
                r.ProductId,
                r.VariantId,
                r.ProductName,
                r.Unit,
                r.Quantity,
                unitCost,
                value = StockCostBasis.Value(unitCost, r.Quantity),
                usesFallbackCost = fallback,
                r.CostCalculatedAt
            };
        }).ToList();

        // totalValue is the sum of the per-row values, so negative-stock rows lower it;
        // fallbackRows counts rows priced by fallback.
        return Results.Ok(new
        {
            warehouseId = effectiveWarehouse,
            totalValue = items.Sum(i => i.value),
            fallbackRows = items.Count(i => i.usesFallbackCost),
            data = items
        });
    }

    /// Ad-hoc recalculation of the warehouse costs in a serializable transaction.
    private static async Task<IResult> RecalculateAsync(
        string? warehouseId, ClaimsPrincipal user,
        IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // The warehouse is resolved the same way as in ValuationAsync, and one timestamp is taken
        // so every recalculated row shares it.
        var scope = AuthenticatedScope.From(user);
        var effectiveWarehouse = Normalize(warehouseId) ?? scope.WarehouseId;
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps concurrent stock writes from interleaving with the
        // recalculation inside this transaction.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The connection and transaction are passed in so every write made by the
            // recalculation belongs to this one transaction.
            var recalculated = await InventoryValuation.RecalculateWarehouseAsync(
                conn, tx, scope.TenantId, scope.BranchId, effectiveWarehouse, now, ct);
            // Commit happens only after the recalculation returns; any exception skips it and
            // reaches the rollback below.
            tx.Commit();
            return Results.Ok(new { status = true, warehouseId = effectiveWarehouse, recalculated });
        }
        catch
        {
            // Rolls back partial writes, then rethrows so the caller still sees the original
            // error.
            tx.Rollback();
            throw;
        }
    }

    // ---------------------------------------------------- reports

    /// Turnover = sold quantity ÷ current quantity per sellable product in
    /// the window (0 sold + positive stock = dead stock candidate).
    private static async Task<IResult> TurnoverAsync(
        int? days, string? warehouseId, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Missing days gives 30; values are clamped into 1..3650, so 0 becomes 1 and 5000 becomes
        // 3650.
        var window = Math.Clamp(days ?? 30, 1, 3650);
        // The cutoff is sent as a round-trip ISO 8601 string and turned back into a timestamp by
        // the dialect helper inside the SQL.
        var since = clock.GetUtcNow().AddDays(-window)
            .ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        var effectiveWarehouse = Normalize(warehouseId) ?? scope.WarehouseId;

        using var conn = factory.Create();
        conn.Open();
        // The movement date filter sits in the LEFT JOIN, not the WHERE, so stock-tracked products
        // with no recent movement still appear with zero sold. Only the base snapshot
        // (variant_id='') is joined. SALE quantities are summed and negated, so sales stored as
        // negative quantities come out as a positive sold count; ORDER BY 5 sorts by that sold
        // column.
        var rows = await conn.QueryListSafeAsync<TurnoverRow>(new CommandDefinition(
            $"""
            SELECT p.id AS "ProductId", p.name AS "ProductName", p.unit AS "Unit",
                   COALESCE(s.quantity, 0) AS "CurrentQuantity",
                   {dialect.AsLong("COALESCE(-SUM(CASE WHEN m.movement_type='SALE' THEN m.quantity ELSE 0 END), 0)")} AS "SoldQuantity"
              FROM products p
              LEFT JOIN stock_snapshots s
                ON s.product_id=p.id AND s.tenant_id=p.tenant_id
               AND s.branch_id=@BranchId AND s.warehouse_id=@WarehouseId AND s.variant_id=''
              LEFT JOIN stock_movements m
                ON m.product_id=p.id AND m.tenant_id=p.tenant_id
               AND m.branch_id=@BranchId AND m.warehouse_id=@WarehouseId
               AND m.occurred_at >= {dialect.TimestampFromText("@Since")}
             WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.track_stock=1
             GROUP BY p.id, p.name, p.unit, s.quantity
             ORDER BY 5 DESC
            """,
            new { scope.TenantId, scope.BranchId, WarehouseId = effectiveWarehouse, Since = since },
            cancellationToken: ct));
        // Rows with neither sales nor positive stock are dropped. Turnover is sold ÷ current,
        // rounded to two places: 45 sold with 30 on hand gives 1.5; with zero or negative stock it
        // is null.
        return Results.Ok(new
        {
            days = window,
            warehouseId = effectiveWarehouse,
            data = rows.Where(r => r.SoldQuantity > 0 || r.CurrentQuantity > 0).Select(r => new
            {
                r.ProductId,
                r.ProductName,
                r.Unit,
                r.CurrentQuantity,
                r.SoldQuantity,
                turnover = r.CurrentQuantity > 0
                    ? Math.Round((double)r.SoldQuantity / r.CurrentQuantity, 2)
                    : (double?)null
            })
        });
    }

    /// <summary>
    /// Groups positive stock in the warehouse into age buckets by days since the last inbound
    /// movement.
    /// </summary>
    private static async Task<IResult> AgingAsync(
        string? warehouseId, ClaimsPrincipal user,
        IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var effectiveWarehouse = Normalize(warehouseId) ?? scope.WarehouseId;
        // One clock reading is used for every row so all ages are measured from the same instant.
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // LastInboundAt is the latest movement of any type with a positive quantity for that
        // product in this warehouse, cast to text; it is null when no such movement exists.
        var rows = await conn.QueryListSafeAsync<AgingRow>(new CommandDefinition(
            """
            SELECT s.product_id AS "ProductId", p.name AS "ProductName", p.unit AS "Unit",
                   s.quantity AS "Quantity",
                   CAST((SELECT MAX(m.occurred_at) FROM stock_movements m
                          WHERE m.tenant_id=s.tenant_id AND m.branch_id=s.branch_id
                            AND m.warehouse_id=s.warehouse_id AND m.product_id=s.product_id
                            AND m.quantity > 0) AS TEXT) AS "LastInboundAt"
              FROM stock_snapshots s
              JOIN products p ON p.id=s.product_id AND p.tenant_id=s.tenant_id AND p.deleted_at IS NULL
             WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId AND s.warehouse_id=@WarehouseId
               AND s.quantity > 0
            """,
            new { scope.TenantId, scope.BranchId, WarehouseId = effectiveWarehouse },
            cancellationToken: ct));
        // Age is the floor of whole days: a last inbound 45.7 days ago gives 45 and the "31-90"
        // bucket. An unparsable or null date gets a null age and its own label, and a future date
        // gives a negative age that lands in "0-30".
        var items = rows.Select(r =>
        {
            // Unknown ages sort as int.MaxValue, so they come first, followed by the oldest stock.
            var ageDays = TryParse(r.LastInboundAt, out var last)
                ? (int?)Math.Floor((now - last).TotalDays) : null;
            return new
            {
                r.ProductId,
                r.ProductName,
                r.Unit,
                r.Quantity,
                r.LastInboundAt,
                ageDays,
                bucket = ageDays is null ? "bilinmiyor"
                    : ageDays <= 30 ? "0-30"
                    : ageDays <= 90 ? "31-90"
                    : ageDays <= 180 ? "91-180" : "180+"
            };
        }).OrderByDescending(i => i.ageDays ?? int.MaxValue).ToList();

        return Results.Ok(new { warehouseId = effectiveWarehouse, data = items });
    }

    /// <summary>
    /// Lists products with positive stock in the warehouse that had no SALE movement since the
    /// cutoff.
    /// </summary>
    private static async Task<IResult> DeadStockAsync(
        int? days, string? warehouseId, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Default window is 90 days, clamped into 1..3650 like the turnover report.
        var window = Math.Clamp(days ?? 90, 1, 3650);
        var since = clock.GetUtcNow().AddDays(-window)
            .ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        var effectiveWarehouse = Normalize(warehouseId) ?? scope.WarehouseId;

        using var conn = factory.Create();
        conn.Open();
        // The SQL is built by concatenation so the dialect's timestamp expression for @Since can
        // be spliced into the NOT EXISTS subquery; any other movement type in the window does not
        // make a product live.
        var rows = await conn.QueryListSafeAsync<DeadStockRow>(new CommandDefinition(
            "SELECT s.product_id AS \"ProductId\", p.name AS \"ProductName\", p.unit AS \"Unit\",\r\n" +
            "       s.quantity AS \"Quantity\",\r\n" +
            "       s.avg_unit_cost AS \"AvgUnitCost\", p.purchase_price AS \"PurchasePrice\"\r\n" +
            "  FROM stock_snapshots s\r\n" +
            "  JOIN products p ON p.id=s.product_id AND p.tenant_id=s.tenant_id AND p.deleted_at IS NULL\r\n" +
            " WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId AND s.warehouse_id=@WarehouseId\r\n" +
            "   AND s.quantity > 0\r\n" +
            "   AND NOT EXISTS (\r\n" +
            "         SELECT 1 FROM stock_movements m\r\n" +
            "          WHERE m.tenant_id=s.tenant_id AND m.branch_id=s.branch_id\r\n" +
            "            AND m.warehouse_id=s.warehouse_id AND m.product_id=s.product_id\r\n" +
            "            AND m.movement_type='SALE'\r\n" +
            "            AND m.occurred_at >= " + dialect.TimestampFromText("@Since") + ")\r\n" +
            " ORDER BY s.quantity DESC",
            new { scope.TenantId, scope.BranchId, WarehouseId = effectiveWarehouse, Since = since },
            cancellationToken: ct));
        // totalValue prices each row with the same StockCostBasis calls as the data list, so the
        // total equals the sum of the listed values.
        return Results.Ok(new
        {
            days = window,
            warehouseId = effectiveWarehouse,
            totalValue = rows.Sum(r =>
                StockCostBasis.Value(StockCostBasis.UnitCost(r.AvgUnitCost, r.PurchasePrice), r.Quantity)),
            data = rows.Select(r =>
            {
                var unitCost = StockCostBasis.UnitCost(r.AvgUnitCost, r.PurchasePrice);
                return new
                {
                    r.ProductId,
                    r.ProductName,
                    r.Unit,
                    r.Quantity,
                    unitCost,
                    value = StockCostBasis.Value(unitCost, r.Quantity)
                };
            })
        });
    }

    /// Recent count lines with non-zero variance, scoped to the tenant.
    private static async Task<IResult> CountVarianceAsync(
        int? limit, ClaimsPrincipal user,
        IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Missing limit gives 200; values are clamped into 1..1000.
        var take = Math.Clamp(limit ?? 200, 1, 1000);

        using var conn = factory.Create();
        conn.Open();
        // Only APPLIED counts with a non-null, non-zero variance are listed. The counted figure is
        // the second count when present, otherwise the first, and rows are newest first, then by
        // line number.
        var rows = await conn.QueryListSafeAsync<CountVarianceRow>(new CommandDefinition(
            """
            SELECT c.document_no AS "DocumentNo", CAST(c.applied_at AS TEXT) AS "AppliedAt",
                   w.name AS "WarehouseName", p.name AS "ProductName", l.unit AS "Unit",
                   l.expected_quantity AS "ExpectedQuantity",
                   COALESCE(l.second_counted_quantity, l.counted_quantity) AS "CountedQuantity",
                   l.variance_quantity AS "VarianceQuantity", l.variance_cost AS "VarianceCost"
              FROM stock_count_lines l
              JOIN stock_counts c ON c.id=l.count_id
              JOIN warehouses w ON w.id=c.warehouse_id
              JOIN products p ON p.id=l.product_id
             WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.status='APPLIED'
               AND l.variance_quantity IS NOT NULL AND l.variance_quantity <> 0
             ORDER BY c.applied_at DESC, l.line_no
             LIMIT @Limit
            """,
            new { scope.TenantId, scope.BranchId, Limit = take },
            cancellationToken: ct));
        // The total covers only the rows returned under the limit, treating a missing variance
        // cost as zero.
        return Results.Ok(new { data = rows, totalVarianceCost = rows.Sum(r => r.VarianceCost ?? 0) });
    }

    /// Transfer reconciliation: shipped-but-not-fully-received lines (branch
    /// or warehouse transfers touching the scoped branch).
    private static async Task<IResult> TransferReconciliationAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        // This report has no warehouse parameter; it covers transfers whose source branch or
        // destination branch is the caller's branch.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // First list: transfers still SHIPPED, oldest shipment first, with shipped and received
        // quantities summed over their lines and a missing received quantity counted as zero.
        var inTransit = await conn.QueryListSafeAsync<TransferReconRow>(new CommandDefinition(
            """
            SELECT t.document_no AS "DocumentNo", t.kind AS "Kind", t.status AS "Status",
                   fw.name AS "FromWarehouseName", tw.name AS "ToWarehouseName",
                   CAST(t.shipped_at AS TEXT) AS "ShippedAt",
                   (SELECT COALESCE(SUM(l.quantity), 0) FROM stock_transfer_lines l WHERE l.transfer_id=t.id) AS "ShippedQuantity",
                   (SELECT COALESCE(SUM(COALESCE(l.received_quantity, 0)), 0) FROM stock_transfer_lines l WHERE l.transfer_id=t.id) AS "ReceivedQuantity"
              FROM stock_transfers t
              JOIN warehouses fw ON fw.id=t.from_warehouse_id
              JOIN warehouses tw ON tw.id=t.to_warehouse_id
             WHERE t.tenant_id=@TenantId
               AND (t.branch_id=@BranchId OR t.to_branch_id=@BranchId)
               AND t.status='SHIPPED'
             ORDER BY t.shipped_at
            """,
            new { scope.TenantId, scope.BranchId },
            cancellationToken: ct));
        // Second list: RECEIVED transfers whose received total is below the shipped total, for
        // example 10 shipped and 8 received. received_at is returned under the ShippedAt alias so
        // the same row class can hold it.
        var mismatched = await conn.QueryListSafeAsync<TransferReconRow>(new CommandDefinition(
            """
            SELECT t.document_no AS "DocumentNo", t.kind AS "Kind", t.status AS "Status",
                   fw.name AS "FromWarehouseName", tw.name AS "ToWarehouseName",
                   CAST(t.received_at AS TEXT) AS "ShippedAt",
                   (SELECT COALESCE(SUM(l.quantity), 0) FROM stock_transfer_lines l WHERE l.transfer_id=t.id) AS "ShippedQuantity",
                   (SELECT COALESCE(SUM(COALESCE(l.received_quantity, 0)), 0) FROM stock_transfer_lines l WHERE l.transfer_id=t.id) AS "ReceivedQuantity"
              FROM stock_transfers t
              JOIN warehouses fw ON fw.id=t.from_warehouse_id
              JOIN warehouses tw ON tw.id=t.to_warehouse_id
             WHERE t.tenant_id=@TenantId
               AND (t.branch_id=@BranchId OR t.to_branch_id=@BranchId)
               AND t.status='RECEIVED'
               AND (SELECT COALESCE(SUM(COALESCE(l.received_quantity, 0)), 0) FROM stock_transfer_lines l WHERE l.transfer_id=t.id)
                 < (SELECT COALESCE(SUM(l.quantity), 0) FROM stock_transfer_lines l WHERE l.transfer_id=t.id)
             ORDER BY t.received_at DESC
            """,
            new { scope.TenantId, scope.BranchId },
            cancellationToken: ct));
        // Both lists come from the same open connection, with no transaction around them.
        return Results.Ok(new { inTransit, receivedWithMismatch = mismatched });
    }

    /// <summary>
    /// Parses database timestamp text with invariant culture; a string without an offset is taken
    /// as UTC, and null or bad input returns false.
    /// </summary>
    private static bool TryParse(string? value, out DateTimeOffset parsed) =>
        DateTimeOffset.TryParse(
            value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out parsed);

    /// <summary>
    /// Trims the input and maps null, empty or whitespace-only values to null: "  W1 " becomes
    /// "W1", "   " becomes null.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var t = value?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    /// <summary>
    /// Unlike the other reports, a missing warehouse is not replaced by the scope warehouse; null
    /// is passed through to ConsumptionVariance.ComputeAsync.
    /// </summary>
    private static async Task<IResult> ConsumptionVarianceAsync(
        string? from, string? to,
        string? warehouseId, string? categoryId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        // The date window is checked before any connection opens; a bad window returns 400 with
        // the parser's message and a fixed code.
        if (!ConsumptionVariance.TryParseWindow(from, to, out var fromUtc, out var toUtc, out var windowError))
            return Results.BadRequest(
                new { message = windowError, code = "CONSUMPTION_VARIANCE_WINDOW_INVALID" });
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // When a warehouse is given, it must belong to the caller's tenant and branch and must not
        // be VIRTUAL; otherwise the handler returns 404 before computing anything.
        var warehouse = Normalize(warehouseId);
        if (warehouse is not null)
        {
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM warehouses WHERE id=@Id AND tenant_id=@TenantId "
              + "AND branch_id=@BranchId AND warehouse_type <> 'VIRTUAL'",
                new { Id = warehouse, scope.TenantId, scope.BranchId },
                cancellationToken: ct));
            if (exists == 0)
                return Results.NotFound(
                    new { message = "Depo bulunamadı.", code = "WAREHOUSE_NOT_FOUND" });
        }
        // Only on Postgres do the queries share a repeatable-read transaction, so they see one
        // consistent snapshot; on other dialects tx stays null and each statement runs on its own.
        var tx = dialect == SqlDialect.Postgres
            ? conn.BeginTransaction(IsolationLevel.RepeatableRead)
            : null;
        try
        {
            // The category filter is normalized like the warehouse, so a blank value means no
            // category filter.
            var report = await ConsumptionVariance.ComputeAsync(
                conn, tx, dialect, scope.TenantId, scope.BranchId,
                fromUtc, toUtc, warehouse, Normalize(categoryId), ct);
            // Commit runs only on success; the finally block disposes the transaction either way,
            // so a failure leaves it uncommitted.
            tx?.Commit();
            return Results.Ok(ConsumptionVariance.ToResponse(report));
        }
        finally { tx?.Dispose(); }
    }

    // Dapper rows; the columns follow the SQL aliases.
    private sealed class ValuationRow
    {
        /// <summary>
        /// Dapper fills these by matching property names to the quoted SQL aliases, so renaming
        /// either side breaks the mapping.
        /// </summary>
        public string ProductId { get; set; } = string.Empty;
        public string VariantId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string? Unit { get; set; }
        public long Quantity { get; set; }
        /// <summary>
        /// Null when the snapshot has no computed average cost; StockCostBasis then decides the
        /// unit cost from PurchasePrice.
        /// </summary>
        public long? AvgUnitCost { get; set; }
        public long PurchasePrice { get; set; }
        /// <summary>
        /// The SQL casts this timestamp to text, so it reaches the payload as the database's string
        /// form.
        /// </summary>
        public string? CostCalculatedAt { get; set; }
    }

    /// <summary>
    /// Holds one product's base-snapshot quantity and its sold count for the window, as produced by
    /// the grouped turnover query.
    /// </summary>
    private sealed class TurnoverRow
    {
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string? Unit { get; set; }
        public long CurrentQuantity { get; set; }
        public long SoldQuantity { get; set; }
    }

    /// <summary>
    /// LastInboundAt stays text and is parsed by TryParse when the age is computed.
    /// </summary>
    private sealed class AgingRow
    {
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string? Unit { get; set; }
        public long Quantity { get; set; }
        public string? LastInboundAt { get; set; }
    }

    /// <summary>
    /// Carries the same cost fields as ValuationRow so dead stock can be priced through
    /// StockCostBasis.
    /// </summary>
    private sealed class DeadStockRow
    {
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string? Unit { get; set; }
        public long Quantity { get; set; }
        public long? AvgUnitCost { get; set; }
        public long PurchasePrice { get; set; }
    }

    /// <summary>
    /// All columns are nullable because the count line values can be NULL in the query output.
    /// </summary>
    private sealed class CountVarianceRow
    {
        public string? DocumentNo { get; set; }
        public string? AppliedAt { get; set; }
        public string? WarehouseName { get; set; }
        public string? ProductName { get; set; }
        public string? Unit { get; set; }
        public long? ExpectedQuantity { get; set; }
        public long? CountedQuantity { get; set; }
        public long? VarianceQuantity { get; set; }
        public long? VarianceCost { get; set; }
    }

    /// <summary>
    /// Shared by both transfer lists; the quantity sums are never null because the subqueries
    /// COALESCE them to zero.
    /// </summary>
    private sealed class TransferReconRow
    {
        public string? DocumentNo { get; set; }
        public string? Kind { get; set; }
        public string? Status { get; set; }
        public string? FromWarehouseName { get; set; }
        public string? ToWarehouseName { get; set; }
        /// <summary>
        /// Holds shipped_at in the in-transit list and received_at in the mismatch list.
        /// </summary>
        public string? ShippedAt { get; set; }
        public long ShippedQuantity { get; set; }
        public long ReceivedQuantity { get; set; }
    }
}
