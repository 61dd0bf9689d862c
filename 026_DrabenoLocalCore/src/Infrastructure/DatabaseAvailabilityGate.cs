/*
 * Retries a caller-supplied database probe until it succeeds and returns true on the first
 * success, recording each failure in StartupState. A stopwatch measures time from the first
 * attempt. Once the calm period has passed, DatabaseLinkMonitor classifies the link a single time,
 * and a non-Ok verdict is stored as backend degradation. Cancellation ends the wait by exception;
 * the method never returns false.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Infrastructure;

public static class DatabaseAvailabilityGate
{
    // ระยะรอก่อนวินิจฉัยสาเหตุที่ติดต่อ database ไม่ได้ และระยะห่างระหว่างการลองใหม่
    public static readonly TimeSpan CalmPeriod = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    public static async Task<bool> WaitUntilReachableAsync(
        Func<CancellationToken, Task> probe,
        StartupState state,
        DatabaseLinkMonitor monitor,
        ILogger? logger,
        CancellationToken ct,
        TimeSpan? calmPeriod = null,
        TimeSpan? retryDelay = null)
    {
        // probe = query จริงผ่าน provider ปลายทาง; คืน true เมื่อ probe ผ่านครั้งแรก
        var limit = calmPeriod ?? CalmPeriod;
        var delay = retryDelay ?? RetryDelay;
        var stopwatch = Stopwatch.StartNew();
        // Ensures classification runs at most once per call, however long failures continue.
        var calmFired = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await probe(ct);
                logger?.LogInformation(
                    "[startup] database reachable after {Elapsed}s",
                    stopwatch.Elapsed.TotalSeconds);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Ctrl-C / host stopping — not an error; let the caller exit quietly.
                throw;
            }
            catch (Exception ex)
            {
                // The pending message is overwritten on every failure, so it always shows the
                // latest exception.
                state.SetPending(
                    "database_unreachable",
                    $"Database unreachable: {ex.Message}. Retrying every {delay.TotalSeconds}s…");

                // Example with the defaults and probes that fail instantly: attempts land near 0,
                // 3, 6 and so on up to 18 s, and the attempt near 21 s is the first to reach the
                // 20 s limit.
                if (!calmFired && stopwatch.Elapsed >= limit)
                {
                    // Calm period elapsed → classify once and surface the verdict
                    // when the link is not ok.
                    calmFired = true;
                    var report = await monitor.ClassifyOnceAsync(
                        limit, minAge: limit, force: false, ct);
                    if (report.Verdict != DatabaseLinkVerdict.Ok)
                        state.SetBackendDegradation(report);
                }

                // The delay observes ct, so cancelling during the wait also propagates as an
                // exception.
                await Task.Delay(delay, ct);
            }
        }
    }
}
