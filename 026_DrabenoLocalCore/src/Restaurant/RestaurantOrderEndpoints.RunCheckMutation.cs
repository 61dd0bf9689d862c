using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Runs one check mutation behind the per-check gate. With hasInnerRetry the attempt is
    /// replayed on transient serialization failures (at most statementTimeoutSeconds attempts);
    /// settlement flows pass false together with their irreversible step.
    /// </summary>
    internal static Task<IResult> RunCheckMutationAsync(
        HttpContext http, IReadOnlyList<string> checkIds, Func<Task<IResult>> attempt, CancellationToken ct,
        bool hasInnerRetry = true, string? operation = null, int statementTimeoutSeconds = 20,
        IrreversibleStep? irreversibleStep = null, CheckLeaseKind leaseKind = CheckLeaseKind.Normal,
        Action<int>? onRetry = null) =>
        RunGatedMutationAsync(http, checkIds, leaseKind, attempt, hasInnerRetry, statementTimeoutSeconds,
            irreversibleStep, onRetry, ct);
}
