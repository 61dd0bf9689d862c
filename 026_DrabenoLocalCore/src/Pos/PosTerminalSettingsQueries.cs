/*
 * Reads per-terminal flags from pos_terminal_settings for one tenant, branch and terminal. Both
 * queries scalar-read a single value and treat a missing row or NULL as disabled, because
 * GetValueOrDefault turns null into 0. The line-grouping check combines the master flag with a
 * per-document flag, so grouping is on only when both are set.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.Sync.Contracts;

namespace Drabeno.LocalCore.Pos;

internal static class PosTerminalSettingsQueries
{
    public static async Task<bool> IsSelfServiceQueueNoEnabledAsync(
        IDbConnection conn,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        var value = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            SELECT self_service_queue_no_enabled FROM pos_terminal_settings
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
            """,
            new
            {
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
            },
            flags: CommandFlags.Buffered,
            cancellationToken: ct));

        return value.GetValueOrDefault() != 0;
    }

    public static async Task<bool> IsPrintLineGroupingEnabledAsync(
        IDbConnection conn,
        SqlDialect dialect,
        string tenantId,
        string branchId,
        string terminalId,
        PrintLineGroupingDocument document,
        CancellationToken ct)
    {
        // The chosen column name is placed straight into the SQL text, so only these fixed names
        // can reach the query. An unknown enum value throws before any database call.
        var documentColumn = document switch
        {
            PrintLineGroupingDocument.Account => "print_group_lines_account",
            PrintLineGroupingDocument.Kitchen => "print_group_lines_kitchen",
            PrintLineGroupingDocument.Courier => "print_group_lines_courier",
            PrintLineGroupingDocument.Cancel => "print_group_lines_cancel",
            PrintLineGroupingDocument.Info => "print_group_lines_info",
            PrintLineGroupingDocument.Parked => "print_group_lines_parked",
            _ => throw new ArgumentOutOfRangeException(nameof(document), document, null),
        };

        // Multiplying the two converted flags works as a logical AND: the result is nonzero only
        // when both are nonzero.
        var value = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            $"""
             SELECT {dialect.BoolAsInt("print_group_lines_enabled")} * {dialect.BoolAsInt(documentColumn)}
               FROM pos_terminal_settings
              WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
             """,
            new
            {
                TenantId = tenantId,
                BranchId = branchId,
                TerminalId = terminalId,
            },
            flags: CommandFlags.Buffered,
            cancellationToken: ct));

        return value.GetValueOrDefault() != 0;
    }
}
