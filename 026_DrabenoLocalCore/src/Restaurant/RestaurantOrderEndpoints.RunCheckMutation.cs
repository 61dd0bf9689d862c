using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Runs one check mutation behind the per-check gate. With hasInnerRetry the attempt is
    /// replayed on transient serialization failures (at most statementTimeoutSeconds attempts);
    /// settlement flows pass false together with their irreversible step. With authorizeCheck,
    /// and for a transition between checks, every check must belong to the caller's branch
    /// before the gate is entered; otherwise the answer is 404.
    /// </summary>
    internal static async Task<IResult> RunCheckMutationAsync(
        HttpContext http, IReadOnlyList<string> checkIds, Func<Task<IResult>> attempt, CancellationToken ct,
        bool hasInnerRetry = true, string? operation = null, int statementTimeoutSeconds = 20,
        IrreversibleStep? irreversibleStep = null, CheckLeaseKind leaseKind = CheckLeaseKind.Normal,
        Action<int>? onRetry = null, bool transition = false, bool authorizeCheck = false)
    {
        if ((authorizeCheck || transition) && checkIds.Count > 0
            && !await ChecksInCallerBranchAsync(http, checkIds, ct))
            return NotFound();
        return await RunGatedMutationAsync(http, checkIds, leaseKind, attempt, hasInnerRetry, statementTimeoutSeconds,
            irreversibleStep, onRetry, ct);
    }

    private static async Task<bool> ChecksInCallerBranchAsync(HttpContext http, IReadOnlyList<string> checkIds, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        var ids = checkIds.Distinct(StringComparer.Ordinal).ToArray();
        using var conn = http.RequestServices.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        var found = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_checks WHERE id IN @Ids AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Ids = ids, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return found == ids.Length;
    }
}
