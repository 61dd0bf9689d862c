/*
 * Checks a report filter against the caller's tenant and branch, and lists the branch's terminals
 * for report pickers. ApplyAsync uses one connection for both of its queries. It first rejects a
 * requested terminal that lies outside the caller's branch. It then flags whether the branch has
 * more than one active terminal, and returns either an error result or the updated filter, never
 * both.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports;

public static class ReportTerminalScope
{
    /// <summary>
    /// Culture-aware, case-insensitive comparer using Turkish rules, used to sort terminal names
    /// for display.
    /// </summary>
    private static readonly StringComparer TurkishOrder =
        StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);

    public static async Task<(IResult? Error, ReportFilterRange Filter)> ApplyAsync(
        IDbConnectionFactory factory,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();

        // The caller's own terminal skips the lookup. Any other id must exist, be undeleted and
        // belong to the same tenant and branch. Being inactive does not hide it at this step.
        if (filter.TerminalId is not null
            && !string.Equals(filter.TerminalId, scope.TerminalId, StringComparison.Ordinal))
        {
            var visible = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND "
                + "branch_id=@BranchId AND deleted_at IS NULL",
                new
                {
                    Id = filter.TerminalId,
                    TenantId = scope.TenantId,
                    BranchId = scope.BranchId,
                }, cancellationToken: ct));
            // A zero count returns a Bad Request with code REPORT_SCOPE_UNSUPPORTED, paired with
            // the unchanged filter.
            if (visible == 0)
            {
                return (Results.BadRequest(new
                {
                    error = "Seçilen kasa bu şubeye ait değil.",
                    code = "REPORT_SCOPE_UNSUPPORTED",
                }), filter);
            }
        }

        // Counts only active, undeleted terminals. For example, a branch with two terminals where
        // one is inactive gives a count of 1, so MultiTerminalBranch stays false.
        var terminalCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM terminals WHERE tenant_id=@TenantId AND branch_id=@BranchId "
            + "AND is_active=1 AND deleted_at IS NULL",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

        // The with-expression builds a new filter, so the caller's original instance is left
        // unchanged.
        return (null, filter with { MultiTerminalBranch = terminalCount > 1 });
    }

    public static async Task<IReadOnlyList<ReportTerminalOption>> ListAsync(
        IDbConnectionFactory factory,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<ReportTerminalOption>(new CommandDefinition(
            @"SELECT id AS Id, name AS Name
  FROM terminals
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL
 ORDER BY id",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // OrderBy is stable, so terminals whose names compare equal keep the id order from the
        // SQL.
        return rows.OrderBy(r => r.Name, TurkishOrder).ToList();
    }
}
