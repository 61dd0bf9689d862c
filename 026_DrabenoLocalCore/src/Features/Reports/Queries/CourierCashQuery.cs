using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// Courier field-cash totals computed from <c>courier_account_entries</c>:
/// <c>CASH_COLLECTED</c> debit entries are the gross collected; <c>CASH_SETTLED</c> credit
/// entries the settlements. Un-reversed entries only (<c>NOT EXISTS</c> over
/// <c>reversal_of_entry_id</c>).
///
/// Terminal scoping: for a specific terminal it joins through
/// <c>courier_dispatches.terminal_id</c>; for a terminal-less report it does not.
/// </summary>
internal static class CourierCashQuery
{
    /// <summary>
    /// The three totals come from one scan, and COALESCE turns the NULL sum of an empty match into
    /// 0, so Row always maps. An entry is dropped once any entry names it in reversal_of_entry_id.
    /// </summary>
    private static string Select(SqlDialect dialect, string joins, string where)
        => $"""
            SELECT COALESCE({dialect.AsLong("SUM(CASE WHEN e.entry_type='CASH_COLLECTED' AND e.direction='DEBIT' THEN e.amount ELSE 0 END)")}, 0) AS CollectedMinor,
                   COALESCE({dialect.AsLong("SUM(CASE WHEN e.entry_type='CASH_COLLECTED' AND e.direction='DEBIT' THEN 1 ELSE 0 END)")}, 0) AS CollectedCount,
                   COALESCE({dialect.AsLong("SUM(CASE WHEN e.entry_type='CASH_SETTLED' AND e.direction='CREDIT' THEN e.amount ELSE 0 END)")}, 0) AS SettledMinor
              FROM courier_account_entries e
              {joins}
             WHERE e.tenant_id=@TenantId
               AND e.entry_type IN ('CASH_COLLECTED','CASH_SETTLED')
               AND NOT EXISTS (SELECT 1 FROM courier_account_entries r
                                WHERE r.tenant_id = e.tenant_id AND r.reversal_of_entry_id = e.id)
               AND {where}
            """;

    /// <summary>
    /// parameters must carry TenantId, BranchId, FromUtc and ToUtc, and also TerminalId when
    /// terminalId is given. The window is half-open, so an entry created exactly at ToUtc falls in
    /// the next window.
    /// </summary>
    public static async Task<CourierCashSummary> ForWindowAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        SqlDialect dialect,
        string? terminalId,
        object parameters,
        int timeoutSeconds,
        CancellationToken ct)
    {
        // Only JOIN when filtering by the dispatch's own terminal.
        var joins = terminalId is null
            ? string.Empty
            : "JOIN courier_dispatches d ON d.id = e.dispatch_id AND d.tenant_id = e.tenant_id AND d.terminal_id = @TerminalId";
        // Without the join, entries with no dispatch count toward the branch total. With it, they
        // drop out, along with dispatches from other terminals.
        var row = await conn.QuerySingleAsync<Row>(new CommandDefinition(
            Select(dialect, joins, "e.branch_id=@BranchId AND e.created_at >= @FromUtc AND e.created_at < @ToUtc"),
            parameters, transaction: tx, commandTimeout: timeoutSeconds, cancellationToken: ct));
        return new CourierCashSummary(row.CollectedMinor, row.CollectedCount, row.SettledMinor);
    }

    /// <summary>
    /// There is no branch filter and no explicit timeout here. A shift that is still open
    /// (closed_at null) has no upper bound, and an unknown ShiftId matches nothing, so all three
    /// totals are 0.
    /// </summary>
    public static async Task<CourierCashSummary> ForShiftAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string shiftId,
        CancellationToken ct)
    {
        // Scope entries to the shift's own window and terminal via dispatches
        // (entries with no dispatch are outside the shift).
        var row = await conn.QuerySingleAsync<Row>(new CommandDefinition(
            Select(dialect,
                   "JOIN courier_dispatches d ON d.id = e.dispatch_id AND d.tenant_id = e.tenant_id\r\nJOIN shifts sh ON sh.id = @ShiftId AND sh.terminal_id = d.terminal_id",
                   "e.created_at >= sh.opened_at AND (sh.closed_at IS NULL OR e.created_at < sh.closed_at)"),
            new { TenantId = tenantId, ShiftId = shiftId },
            transaction: tx, cancellationToken: ct));
        return new CourierCashSummary(row.CollectedMinor, row.CollectedCount, row.SettledMinor);
    }

    private sealed record Row(long CollectedMinor, long CollectedCount, long SettledMinor);
}
