/*
 * Reads sync dashboard figures from the database in a single SELECT per call: the outbox Pending
 * and Sent backlog, completed sales still awaiting fiscalisation, and the tenant's catalog
 * revision. Each outbox count wraps an inner SELECT with LIMIT @Cap, so COUNT stops at the cap
 * instead of scanning the whole queue. BuildSnapshotSql assembles only the requested columns.
 * ReadSnapshotAsync then maps the Dapper row into SyncStatusSnapshot and zeroes or nulls whatever
 * was left out of the query.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Data;
using System.Data;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Bounded backlog counts for sync dashboards. Counters are capped at
/// <see cref="OutboxCountCap"/> so a runaway queue does not make status checks expensive.
/// </summary>
public static class SyncStatusCounts
{
    public const int OutboxCountCap = 1000;

    /// <summary>
    /// Same filter as the PendingFiscal column built in BuildSnapshotSql; a change to which fiscal
    /// statuses count as pending has to be made in both places.
    /// </summary>
    internal const string PendingFiscalCountSql = """
        SELECT COUNT(*) FROM sales WHERE tenant_id=@TenantId AND branch_id=@BranchId AND status='Completed' AND fiscal_status IN ('FiscalPending','FiscalFailed')
        """;

    /// <summary>Bounded Pending / Sent counts (each capped at <see cref="OutboxCountCap"/>).</summary>
    public static async Task<(long Pending, long Sent)> CountOutboxAsync(
        IDbConnection conn,
        SqlDialect dialect,
        string tenantId,
        string branchId,
        bool cloudOperational)
    {
        // Offline returns zeros without running any query on the connection.
        if (!cloudOperational)
        {
            return (0, 0);
        }

        var row = await conn.QuerySingleAsync<CountsRow>(
            BuildCountsSql(dialect),
            new { TenantId = tenantId, BranchId = branchId, Cap = OutboxCountCap });
        return (row.Pending, row.Sent);
    }

    internal static string BuildCountsSql(SqlDialect dialect) => "SELECT\r\n" + OutboxCountColumns(dialect);

    /// <summary>
    /// Pending covers both Pending and Failed rows, so failed retries still count as backlog.
    /// Example: with 5000 matching rows the inner select yields only 1000, so the column reads
    /// 1000.
    /// </summary>
    private static string OutboxCountColumns(SqlDialect dialect) =>
        $"""
          (SELECT COUNT(*) FROM (SELECT 1 AS x FROM outbox_events
             WHERE {dialect.FilterOnly("tenant_id")}=@TenantId AND {dialect.FilterOnly("branch_id")}=@BranchId AND status IN ('Pending','Failed') LIMIT @Cap) p) AS Pending,
          (SELECT COUNT(*) FROM (SELECT 1 AS x FROM outbox_events
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND status='Sent' LIMIT @Cap) s) AS Sent
        """;

    /// <summary>
    /// All GET /sync/status counters in one connection round-trip (review L-5/L-14).
    /// Outbox counts are skipped while cloud is offline — they stay at 0 without scanning.
    /// </summary>
    public static async Task<SyncStatusSnapshot> ReadSnapshotAsync(
        IDbConnection conn,
        SqlDialect dialect,
        string tenantId,
        string branchId,
        bool cloudOperational,
        bool countPendingFiscal)
    {
        var row = await conn.QuerySingleAsync<SnapshotRow>(
            BuildSnapshotSql(dialect, cloudOperational, countPendingFiscal),
            new { TenantId = tenantId, BranchId = branchId, Cap = OutboxCountCap });

        // When cloud is offline the outbox columns are absent from the SQL, so Dapper leaves these
        // properties at their default; the ternary pins them to 0 regardless.
        var pending = cloudOperational ? row.Pending : 0;
        var sent = cloudOperational ? row.Sent : 0;
        // PendingFiscal stays null when it was not requested, because the caller then has it from
        // elsewhere. A tenant with no catalog_revisions row makes the subquery NULL, which is
        // reported as 0.
        return new SyncStatusSnapshot(pending, sent, countPendingFiscal ? row.PendingFiscal ?? 0 : null, row.CatalogRevision ?? 0);
    }

    internal static string BuildSnapshotSql(SqlDialect dialect, bool cloudOperational, bool countPendingFiscal)
    {
        var columns = new List<string>(4);
        if (cloudOperational)
        {
            columns.Add(OutboxCountColumns(dialect));
        }

        if (countPendingFiscal)
        {
            columns.Add("""
                  (SELECT COUNT(*) FROM sales WHERE tenant_id=@TenantId AND branch_id=@BranchId AND status='Completed' AND fiscal_status IN ('FiscalPending','FiscalFailed')) AS PendingFiscal
                """);
        }

        // Catalog revision is always added, so the SELECT is never empty even when both flags are
        // false. It is filtered by tenant only, and as a scalar subquery it must match at most one
        // row.
        columns.Add("""
              (SELECT revision FROM catalog_revisions WHERE tenant_id=@TenantId) AS CatalogRevision
            """);

        // Every entry is a self-contained scalar subquery, so joining them with commas yields
        // exactly one result row for QuerySingleAsync.
        return "SELECT\n" + string.Join(",\n", columns);
    }

    private sealed class CountsRow
    {
        public long Pending { get; set; }
        public long Sent { get; set; }
    }

    private sealed class SnapshotRow
    {
        public long Pending { get; set; }
        public long Sent { get; set; }
        /// <summary>
        /// Nullable because the column may be omitted from the SELECT, or its subquery may return
        /// NULL.
        /// </summary>
        public long? PendingFiscal { get; set; }
        public long? CatalogRevision { get; set; }
    }
}

/// <summary>Combined GET /sync/status fields (one DB round-trip).</summary>
public readonly record struct SyncStatusSnapshot(
    long Pending,
    long Sent,
    long? PendingFiscal,
    long CatalogRevision);
