/*
 * Runs a check mutation while holding a lease from the check mutation gate, optionally retrying
 * serialization failures, and turns gate refusals and transient failures into settling or
 * concurrent-update results. The lease is taken before the first attempt and released only after
 * the last, so every retry runs under the same lease.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Runs a check mutation behind the per-check mutation gate. It answers
    /// with a settling or concurrent-update response when the gate refuses
    /// entry. It optionally retries transient serialization failures. It
    /// maps an exhausted retry to a concurrent-update response unless an
    /// irreversible step has already started.
    /// </summary>
    private static async Task<IResult> RunGatedMutationAsync(
        HttpContext http,
        IReadOnlyList<string> checkIds,
        CheckLeaseKind leaseKind,
        Func<Task<IResult>> attempt,
        bool retry,
        int maxAttempts,
        IrreversibleStep? irreversible,
        Action<int>? onRetry,
        CancellationToken ct)
    {
        var services = http.RequestServices;
        var startedAt = Stopwatch.GetTimestamp();
        // Reported in the concurrent-update response; stays 1 unless the retry callback runs,
        // which sets it to retryCount + 1.
        var attempts = 1;
        IAsyncDisposable? lease = null;

        // With no check ids, or no registered gate, the mutation runs without a lease.
        if (checkIds.Count > 0)
        {
            var gate = services?.GetService<CheckMutationGate>();
            if (gate is not null)
            {
                var entry = await gate.EnterAsync(checkIds, leaseKind, ct);
                switch (entry.Status)
                {
                    case CheckGateStatus.TimedOut:
                        // Zero attempts are reported because the mutation never ran.
                        return ConcurrentUpdate(http, checkIds, "KAPI_BEKLEME", 0, startedAt);
                    case CheckGateStatus.Settling:
                        return CheckSettling(http, checkIds, entry.SettlingCheckId, startedAt);
                }
                // Any other status falls through and the mutation proceeds, holding this lease.
                lease = entry.Lease;
            }
        }

        try
        {
            try
            {
                // Even without retry, a transient failure from this single attempt is mapped by
                // the catch below, with attempts still 1.
                if (!retry)
                    return await attempt();

                var telemetry = services?.GetService<PgQueryTelemetry>();
                return await TransactionRetry.ExecuteWithSerializationRetryAsync(attempt, ct,
                    (ex, retryCount, elapsedMs) =>
                    {
                        attempts = retryCount + 1;
                        TransactionRetry.RecordRetryTelemetry(telemetry, ex, retryCount, elapsedMs);
                        onRetry?.Invoke(retryCount);
                    },
                    maxAttempts);
            }
            catch (Exception ex) when (TransactionRetry.IsTransientSerializationFailure(ex)
                                       && !(irreversible is not null && irreversible.Started))
            {
                // Once the irreversible step has started, the filter lets the exception propagate
                // instead. The SQL state wins; otherwise a SQLite code such as 5 becomes
                // "SQLITE_5", or "?" when neither exists.
                var (sqlState, sqliteCode) = TransactionRetry.FailureCodes(ex);
                var code = sqlState ?? (sqliteCode is { } sqlite ? $"SQLITE_{sqlite}" : "?");
                return ConcurrentUpdate(http, checkIds, code, attempts, startedAt);
            }
        }
        finally
        {
            // Runs after returns and propagated exceptions alike, so a taken lease is always
            // released.
            if (lease is not null)
                await lease.DisposeAsync();
        }
    }
}
