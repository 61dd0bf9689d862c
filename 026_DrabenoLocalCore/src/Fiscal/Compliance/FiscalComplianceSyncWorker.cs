/*
 * Runs compliance sync as a hosted background loop: it loads the cached policy, waits 90 seconds,
 * then wakes every 10 seconds to decide whether to run a pass. A pass runs once the periodic due
 * time has arrived, or when a pending signal is at least 10 seconds old. Each pass outcome sets
 * the next periodic due time. An unexpected error in a tick is logged and moves the next run five
 * minutes out instead of stopping the loop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Background worker that runs compliance sync passes on a periodic cadence or
/// shortly after a debounced signal.
/// </summary>
public sealed class FiscalComplianceSyncWorker : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan SignalDebounce = TimeSpan.FromSeconds(10);

    private readonly FiscalComplianceSyncService _sync;
    private readonly FiscalComplianceSyncSignal _signal;
    private readonly IConfiguration _config;
    private readonly TimeProvider _clock;
    private readonly ILogger<FiscalComplianceSyncWorker> _log;

    /// <summary>
    /// MinValue makes the first tick after the initial delay run a pass.
    /// </summary>
    private DateTimeOffset _nextPeriodicAt = DateTimeOffset.MinValue;

    public FiscalComplianceSyncWorker(
        FiscalComplianceSyncService sync,
        FiscalComplianceSyncSignal signal,
        IConfiguration config,
        TimeProvider clock,
        ILogger<FiscalComplianceSyncWorker> log)
    {
        _sync = sync;
        _signal = signal;
        _config = config;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Re-read on each use and clamped, so 0 gives 1 minute and 500 gives 240.
    /// </summary>
    private TimeSpan Interval => TimeSpan.FromMinutes(
        Math.Clamp(_config.GetValue("FiscalCompliance:Sync:IntervalMinutes", 15), 1, 240));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Load the cached policy before the first network attempt.
        try { await _sync.LoadCachedPolicyAsync(stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Cancellation during startup ends the worker without an error.
        try { await Task.Delay(InitialDelay, _clock, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancellation is rethrown and ends ExecuteAsync; any other exception is logged and
            // the loop continues.
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "LC_FCC_SYNC_FAILED: mali uyumluluk gönderim turunda beklenmeyen hata.");
                _nextPeriodicAt = _clock.GetUtcNow() + TimeSpan.FromMinutes(5);
            }

            try { await Task.Delay(Tick, _clock, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal async Task<ComplianceSyncPassResult?> TickAsync(CancellationToken ct)
    {
        var clock = _clock;
        var now = clock.GetUtcNow();

        var signalAt = _signal.Peek();
        // The signal keeps its first timestamp, so a burst of signals starting at time t triggers
        // a pass at the first tick at or after t plus 10 seconds.
        var nudge = signalAt is { } at && now - at >= SignalDebounce;
        if (now < _nextPeriodicAt && !nudge) return null;

        // Taken only when the signal caused the run; a periodic run leaves a younger signal
        // pending for a later tick.
        if (nudge) _signal.Take();

        var result = await _sync.RunPassAsync(ct);
        // MoreRemaining sets the due time to now, so the next 10-second tick runs another pass.
        _nextPeriodicAt = result.Outcome switch
        {
            // Paused: re-check in a minute. More remaining: continue on the next tick.
            ComplianceSyncPassOutcome.Paused => now + TimeSpan.FromMinutes(1),
            ComplianceSyncPassOutcome.MoreRemaining => now,
            _ => now + Interval,
        };

        if (result.EventsAcked > 0 || result.DeclarationsAcked > 0)
        {
            _log.LogDebug(
                "LC_FCC_SYNC_PASS: {Events} olay, {Declarations} beyan merkeze işlendi ({Outcome}).",
                result.EventsAcked, result.DeclarationsAcked, result.Outcome);
        }

        return result;
    }
}
