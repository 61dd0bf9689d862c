/*
 * Builds a per-salesperson activity report for one tenant and branch over a date window given as
 * text. SummaryAsync runs four grouped queries one after another on a single open connection, over
 * orders, visits, collections and open return requests, and keys each result by salesperson id.
 * The union of those keys drives a user-name lookup and a merge that fills absent figures with
 * zero. The merged rows are then ranked. The private row classes serve as Dapper mapping targets
 * whose property names match the SQL column aliases.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// FieldSales analytics API. Joins the orders, visits and
/// collections + reps for an office / cashier answer to "how did each rep
/// do in this period?" and "outstanding vs posted collections".
/// </summary>
/// <remarks>
/// One row per salesperson who HAS any activity in scope (order, visit or collection
/// in the window, or an open return request). Branch scope is always enforced.
///
/// Cancelled orders count toward OrderCount and the cancelled bucket only — never
/// toward OrderTotal.
/// </remarks>
public sealed class FieldSalesReportQueries
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies the dialect-specific SQL for turning the text bounds into timestamps and for
    /// casting aggregates to a long, so the query text itself stays dialect-neutral.
    /// </summary>
    private readonly SqlDialect _dialect;

    public FieldSalesReportQueries(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    /// <summary>
    /// Both window bounds are inclusive on each windowed table, so a row stamped exactly at To is
    /// counted.
    /// </summary>
    public async Task<IReadOnlyList<RepSummary>> SummaryAsync(
        AuthenticatedScope scope, string from, string to, CancellationToken ct)
    {
        // The connection lives only for this call and is disposed when the method returns.
        using var conn = _factory.Create();
        conn.Open();
        // One parameter object is shared by the four aggregate queries; the name lookup builds its
        // own because it also needs the id list.
        var args = new { scope.TenantId, scope.BranchId, From = from, To = to };

        // The bound expressions are built once and spliced into every windowed query; the raw
        // strings reach SQL only as parameters.
        var fromExpr = _dialect.TimestampFromText("@From");
        var toExpr = _dialect.TimestampFromText("@To");

        // DRAFT orders fall into no bucket except OrderCount, and REJECTED orders are also kept
        // out of OrderTotal. Example: a rep with a COMPLETED order of 100, a DRAFT of 50 and a
        // REJECTED of 30 gets OrderCount 3, OrderTotal 100, CompletedTotal 100, RejectedCount 1
        // and OpenCount 0.
        var orders = (await conn.QueryAsync<OrderAgg>(new CommandDefinition(
            $"""
            SELECT salesperson_user_id AS Rep,
                   {_dialect.AsLong("COUNT(*)")} AS OrderCount,
                   {_dialect.AsLong("COALESCE(SUM(CASE WHEN status NOT IN ('CANCELLED','REJECTED','DRAFT') THEN grand_total ELSE 0 END), 0)")} AS OrderTotal,
                   {_dialect.AsLong("SUM(CASE WHEN status = 'COMPLETED' THEN 1 ELSE 0 END)")} AS CompletedCount,
                   {_dialect.AsLong("COALESCE(SUM(CASE WHEN status = 'COMPLETED' THEN grand_total ELSE 0 END), 0)")} AS CompletedTotal,
                   {_dialect.AsLong("SUM(CASE WHEN status IN ('SUBMITTED','ACCEPTED','PREPARING','READY','FISCAL_PENDING','ON_HOLD') THEN 1 ELSE 0 END)")} AS OpenCount,
                   {_dialect.AsLong("SUM(CASE WHEN status = 'CANCELLED' THEN 1 ELSE 0 END)")} AS CancelledCount,
                   {_dialect.AsLong("SUM(CASE WHEN status = 'REJECTED' THEN 1 ELSE 0 END)")} AS RejectedCount
              FROM field_sales_orders
             WHERE tenant_id = @TenantId AND branch_id = @BranchId AND created_at >= {fromExpr} AND created_at <= {toExpr}
             GROUP BY salesperson_user_id
            """,
            args, cancellationToken: ct))).ToDictionary(r => r.Rep);

        // A visit counts as no-order when it has any non-null no_order_reason, whatever that value
        // is.
        var visits = (await conn.QueryAsync<VisitAgg>(new CommandDefinition(
            $"""
            SELECT salesperson_user_id AS Rep, {_dialect.AsLong("COUNT(*)")} AS VisitCount,
                   {_dialect.AsLong("SUM(CASE WHEN no_order_reason IS NOT NULL THEN 1 ELSE 0 END)")} AS NoOrderCount
              FROM field_sales_visits
             WHERE tenant_id = @TenantId AND branch_id = @BranchId AND visited_at >= {fromExpr} AND visited_at <= {toExpr}
             GROUP BY salesperson_user_id
            """,
            args, cancellationToken: ct))).ToDictionary(r => r.Rep);

        // Only PENDING and POSTED rows add to the sums, taken from amount_kurus as stored. A rep
        // whose windowed collections all have other statuses still gets a row with both totals
        // zero.
        var collections = (await conn.QueryAsync<CollectionAgg>(new CommandDefinition(
            $"""
            SELECT salesperson_user_id AS Rep,
                   {_dialect.AsLong("COALESCE(SUM(CASE WHEN status = 'PENDING' THEN amount_kurus ELSE 0 END), 0)")} AS Pending,
                   {_dialect.AsLong("COALESCE(SUM(CASE WHEN status = 'POSTED' THEN amount_kurus ELSE 0 END), 0)")} AS Posted
              FROM field_sales_collections
             WHERE tenant_id = @TenantId AND branch_id = @BranchId AND collected_at >= {fromExpr} AND collected_at <= {toExpr}
             GROUP BY salesperson_user_id
            """, args, cancellationToken: ct))).ToDictionary(r => r.Rep);

        // Open returns are a queue, not a period metric — count regardless of window.
        var returns = (await conn.QueryAsync<ReturnAgg>(new CommandDefinition(
            $"""
            SELECT salesperson_user_id AS Rep, {_dialect.AsLong("COUNT(*)")} AS OpenCount
              FROM field_sales_return_requests
             WHERE tenant_id = @TenantId AND branch_id = @BranchId AND status = 'OPEN'
             GROUP BY salesperson_user_id
            """,
            args, cancellationToken: ct))).ToDictionary(r => r.Rep);

        // Union of every rep that showed up in any feed. Names are resolved
        // afterwards, so sorting happens at the end.
        var repIds = orders.Keys.Concat(visits.Keys).Concat(collections.Keys).Concat(returns.Keys)
            .Distinct().ToList();
        // Returning early skips the name query, which would otherwise be sent with an empty id
        // list.
        if (repIds.Count == 0)
        {
            return Array.Empty<RepSummary>();
        }
        // Names are filtered by tenant only. A rep id with no matching user keeps a null name and
        // is not dropped from the report.
        var names = (await conn.QueryAsync<NameRow>(new CommandDefinition(
            "SELECT id AS Id, full_name AS Name FROM users WHERE tenant_id = @TenantId AND id IN @Ids",
            new { scope.TenantId, Ids = repIds }, cancellationToken: ct)))
            .ToDictionary(r => r.Id, r => r.Name);

        // Ranking puts the highest completed revenue first and breaks ties by name. Under the
        // default string comparer, null names sort before any non-null name.
        return repIds.Select(rep =>
        {
            // TryGetValue leaves the out variable null for a rep absent from that feed, so each ??
            // 0 below turns missing activity into zero.
            orders.TryGetValue(rep, out var o);
            visits.TryGetValue(rep, out var v);
            collections.TryGetValue(rep, out var c);
            returns.TryGetValue(rep, out var r);
            names.TryGetValue(rep, out var name);
            return new RepSummary(rep, name,
                OrderCount: o?.OrderCount ?? 0, OrderTotal: o?.OrderTotal ?? 0,
                CompletedCount: o?.CompletedCount ?? 0, CompletedTotal: o?.CompletedTotal ?? 0,
                OpenCount: o?.OpenCount ?? 0, CancelledCount: o?.CancelledCount ?? 0,
                RejectedCount: o?.RejectedCount ?? 0,
                VisitCount: v?.VisitCount ?? 0, NoOrderVisitCount: v?.NoOrderCount ?? 0,
                CollectionPendingTotal: c?.Pending ?? 0, CollectionPostedTotal: c?.Posted ?? 0,
                ReturnOpenCount: r?.OpenCount ?? 0);
        }).OrderByDescending(s => s.CompletedTotal).ThenBy(s => s.SalespersonName).ToList();
    }

    /// <summary>
    /// Totals use the same integer units as the source columns. No field except the name can be
    /// missing, because absent feeds default to zero.
    /// </summary>
    public sealed record RepSummary(
        string SalespersonUserId,
        string? SalespersonName,
        long OrderCount,
        long OrderTotal,
        long CompletedCount,
        long CompletedTotal,
        long OpenCount,
        long CancelledCount,
        long RejectedCount,
        long VisitCount,
        long NoOrderVisitCount,
        long CollectionPendingTotal,
        long CollectionPostedTotal,
        long ReturnOpenCount);

    /// <summary>
    /// Property names mirror the SQL aliases so Dapper can bind by name. Rep starts as an empty
    /// string so the non-nullable property has a value before mapping.
    /// </summary>
    private sealed class OrderAgg
    {
        public string Rep { get; set; } = "";
        public long OrderCount { get; set; }
        public long OrderTotal { get; set; }
        public long CompletedCount { get; set; }
        public long CompletedTotal { get; set; }
        public long OpenCount { get; set; }
        public long CancelledCount { get; set; }
        public long RejectedCount { get; set; }
    }

    private sealed class VisitAgg
    {
        public string Rep { get; set; } = "";
        public long VisitCount { get; set; }
        public long NoOrderCount { get; set; }
    }

    private sealed class CollectionAgg
    {
        public string Rep { get; set; } = "";
        public long Pending { get; set; }
        public long Posted { get; set; }
    }

    private sealed class ReturnAgg
    {
        public string Rep { get; set; } = "";
        public long OpenCount { get; set; }
    }

    /// <summary>
    /// Name is nullable so a users row without full_name still maps, and the lookup tolerates it.
    /// </summary>
    private sealed class NameRow
    {
        public string Id { get; set; } = "";
        public string? Name { get; set; }
    }
}
