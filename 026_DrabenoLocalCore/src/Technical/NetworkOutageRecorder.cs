/*
 * Turns database-link diagnoses into recorded outage windows. A background loop probes the monitor
 * every ProbeInterval unless the monitor already reports the link as unreachable. Every diagnosis
 * the monitor raises reaches OnDiagnosed, which opens, extends or closes the single open window
 * kept by NetworkOutageLog. The handler is subscribed in the constructor only when an endpoint
 * exists, and it is removed in Dispose. Summarize combines the closed records with any open window
 * at the current time.
 */
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Technical;

/// <summary>
/// Ana kasa veritabanı bağlantısının kesintilerini kaydeder: <see cref="DatabaseLinkMonitor"/>'ın
/// her taze teşhisinde Ok dışı sonuç bir kesinti penceresi açar (çökmeye karşı diske yazılır),
/// ilk Ok sonuç pencereyi kapatıp <see cref="NetworkOutageLog"/>'a ekler. Bağlantı izlenecek bir
/// uç nokta yoksa (SQLite) kayıt yapılmaz.
/// </summary>
public sealed class NetworkOutageRecorder : BackgroundService
{
    /// <summary>Trafik olmasa da bağlantı bu aralıkla yoklanır.</summary>
    internal static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(15);

    private readonly DatabaseLinkMonitor _monitor;
    private readonly NetworkOutageLog _log;
    private readonly TimeProvider _clock;
    private readonly ILogger<NetworkOutageRecorder> _logger;
    /// <summary>
    /// Serializes OnDiagnosed so that two diagnoses cannot both see no open window and each start
    /// one, or interleave their read and save.
    /// </summary>
    private readonly object _gate = new();

    public NetworkOutageRecorder(DatabaseLinkMonitor monitor, NetworkOutageLog log, TimeProvider clock,
        ILogger<NetworkOutageRecorder> logger)
    {
        _monitor = monitor;
        _log = log;
        _clock = clock;
        _logger = logger;
        // Whether to subscribe is decided once, from the monitor's Endpoint at construction time.
        if (Applicable)
        {
            _monitor.Diagnosed += OnDiagnosed;
        }
    }

    public bool Applicable => _monitor.Endpoint is not null;

    public string? Host => _monitor.Endpoint?.Host;

    public NetworkOutageSummary Summarize()
        => NetworkOutageLog.Summarize(_log.ReadAll(), _log.ReadOpen(), _clock.GetUtcNow());

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without an endpoint the method returns immediately and the background work ends.
        if (!Applicable)
        {
            return;
        }

        // Önceki süreç kesinti sırasında öldüyse açık pencere "interrupted" olarak kapatılır.
        if (_log.CloseInterrupted() is { } recovered)
        {
            _logger.LogWarning("LC_NET_OUTAGE_RECOVERED: yarım kalan kesinti kapatıldı ({Cause}, {Start} → {End}).",
                recovered.Cause, recovered.StartedAtUtc, recovered.EndedAtUtc);
        }

        // The injected clock drives the ticks. The do-while loop probes once right away before the
        // first wait.
        using var timer = new PeriodicTimer(ProbeInterval, _clock);
        do
        {
            try
            {
                // While the monitor already reports the link as unreachable, no probe is made. The
                // open window then stays as it is until some diagnosis reports Ok.
                if (!_monitor.IsKnownUnreachable)
                {
                    // The outcome reaches OnDiagnosed through the Diagnosed event, not through
                    // this return value.
                    await _monitor.CheckAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation of the stopping token ends the loop. Any other exception,
                // including a cancellation from another source, is logged at Debug level and the
                // loop continues.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "LC_NET_OUTAGE: bağlantı yoklaması başarısız.");
            }
        }
        while (await WaitAsync(timer, stoppingToken));
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // Cancellation returns false instead of throwing, which ends the do-while loop without an
        // exception.
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    private void OnDiagnosed(DatabaseLinkReport report)
    {
        lock (_gate)
        {
            // The open window is read from the log each time, so a window saved before a restart
            // is continued rather than replaced.
            var open = _log.ReadOpen();
            if (report.Verdict != DatabaseLinkVerdict.Ok)
            {
                var cause = report.Verdict.ToCode();
                if (open is null)
                {
                    _logger.LogWarning("LC_NET_OUTAGE_START host={Host} cause={Cause}", report.Host, cause);
                    // A new window starts with both its start time and its last-seen-down time set
                    // to this check.
                    _log.SaveOpen(new NetworkOutageOpen(report.CheckedAtUtc, report.CheckedAtUtc, cause, report.Host));
                }
                else
                {
                    // Repeated failures move only LastSeenDownUtc; the start time and cause of the
                    // first failure are kept.
                    _log.SaveOpen(open with { LastSeenDownUtc = report.CheckedAtUtc });
                }
                return;
            }

            if (open is not null)
            {
                // The record runs from the first failed check to this Ok check. It is appended
                // before ClearOpen, so an interruption between the two steps leaves the window
                // open rather than losing it.
                var record = new NetworkOutageRecord(open.StartedAtUtc, report.CheckedAtUtc, open.Cause, open.Host);
                _log.Append(record);
                _log.ClearOpen();
                _logger.LogWarning("LC_NET_OUTAGE_END host={Host} cause={Cause} seconds={Seconds}",
                    record.Host, record.Cause, record.DurationSeconds);
            }
        }
    }

    public override void Dispose()
    {
        // Removing a handler that was never added has no effect, so this line runs whether or not
        // Applicable was true.
        _monitor.Diagnosed -= OnDiagnosed;
        base.Dispose();
    }
}
