/*
 * Runs in the background to work through the scale price-label sync job queue. It first waits for
 * the database to be ready, moves stuck PROCESSING jobs back to PENDING and runs one due sweep.
 * Then it loops: it waits on the signal channel for at most the poll interval. When signaled, it
 * processes every job id it can read. Otherwise it sweeps the repository for due jobs, unless
 * degraded mode or the database link gate says to skip that round. Each job runs in its own DI
 * scope through ScaleSyncService, and errors are logged so the loop keeps running.
 */
using Microsoft.Extensions.Hosting;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>
/// Terazi etiket gönderimi kuyruğunun (<c>scale_sync_jobs</c>) tüketicisi. Hook çağırıcıları
/// işleri satır olarak ekler ve <see cref="ScaleSyncQueueSignal"/> kanalına yazar; bu worker kanaldan
/// okur ve işi <see cref="ScaleSyncService"/> ile çalıştırır. Sinyal gelmediğinde vadesi gelmiş işler
/// periyodik olarak taranır.
/// </summary>
public sealed class ScaleSyncJobProcessor : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ScaleSyncQueueSignal _signal;
    private readonly DegradedModeState _degraded;
    private readonly TimeSpan _duePollInterval;
    private readonly ILogger<ScaleSyncJobProcessor> _logger;
    private readonly StartupState? _startup;
    private readonly DatabaseLinkMonitor? _link;

    private const int DefaultDuePollSeconds = 15;

    public ScaleSyncJobProcessor(
        IServiceScopeFactory scopeFactory,
        ScaleSyncQueueSignal signal,
        DegradedModeState degraded,
        IConfiguration config,
        ILogger<ScaleSyncJobProcessor> logger,
        StartupState? startup = null,
        DatabaseLinkMonitor? link = null)
    {
        _startup = startup;
        _link = link;
        _scopeFactory = scopeFactory;
        _signal = signal;
        _degraded = degraded;
        // A missing key gives 15 seconds, and any value is clamped to 3..600, so 1 becomes 3
        // seconds and 1000 becomes 600.
        var seconds = config.GetValue("Scale:PriceLabel:DuePollSeconds", DefaultDuePollSeconds);
        _duePollInterval = TimeSpan.FromSeconds(Math.Clamp(seconds, 3, 600));
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var databaseReady = await WaitUntilDatabaseReadyAsync(stoppingToken);
        // If the readiness wait returns false, the worker ends without recovery, sweeping or
        // reading the channel.
        if (!databaseReady) return;

        // Açılış kurtarması: yarım kalan işleri PENDING'e döndür; ardından vade taraması yap.
        try { await SweepPendingAsync(stoppingToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Kurtarma/vade taraması başarısız olsa bile canlı kuyruk durmaz.
            _logger.LogError(ex, "Bekleyen terazi sync işleri taranırken hata; canlı kuyruk devam ediyor.");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            var signaled = false;
            // The linked source is cancelled either by shutdown or after the poll interval, so the
            // channel wait also serves as the sweep timer.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
            {
                timeout.CancelAfter(_duePollInterval);
                try
                {
                    // WaitToReadAsync returns false once the channel is completed, and that case
                    // falls through to the sweep branch just like a timeout.
                    signaled = await _signal.Reader.WaitToReadAsync(timeout.Token);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // Vade taraması zamanlayıcısı; ana uygulama durmuyorsa içerideki okumayı bitir.
                }
                catch (OperationCanceledException)
                {
                    // Only reached when shutdown was requested; the filtered catch above has
                    // already handled the timer case.
                    break;
                }
            }

            if (signaled)
            {
                // Drains every id buffered right now. A signaled round never sweeps, so due jobs
                // are only picked up on rounds where the wait timed out.
                while (!stoppingToken.IsCancellationRequested && _signal.Reader.TryRead(out var jobId))
                    await ProcessOneAsync(jobId, stoppingToken);
            }
            else if (!_degraded.IsDegraded
                     && !DatabaseLinkGate.ShouldSkipRound(_link, _logger, "Terazi sync vade taraması"))
            {
                // A sweep failure is logged and the loop returns to waiting; cancellation still
                // propagates out of the worker.
                try { await SweepDueAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Terazi sync periyodik vade taramasında hata; kuyruk devam ediyor.");
                }
            }
        }
    }

    private Task<bool> WaitUntilDatabaseReadyAsync(CancellationToken stoppingToken)
        => StartupReadiness.WaitAsync(_startup, _degraded, _logger, "terazi sync kuyruğu", stoppingToken);

    private async Task SweepPendingAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ScaleSyncJobRepository>();
        // Returns how many stuck jobs were reset; a warning is logged only when that count is
        // above zero.
        var stale = await repo.RecoverStaleProcessingAsync(ct);
        if (stale > 0)
            _logger.LogWarning("Terazi sync: {Count} takılı PROCESSING işi PENDING'e döndürüldü (açılış kurtarması).", stale);
        await SweepDueAsync(ct);
    }

    private async Task SweepDueAsync(CancellationToken ct)
    {
        IReadOnlyList<string> due;
        // The repository scope is disposed before any job runs, and each job then opens its own
        // scope in ProcessOneAsync.
        using (var scope = _scopeFactory.CreateScope())
        {
            var repo = scope.ServiceProvider.GetRequiredService<ScaleSyncJobRepository>();
            due = await repo.GetDueJobIdsAsync(ct);
        }

        if (due.Count > 0)
            _logger.LogDebug("Terazi sync vade taraması: {Count} iş işlenecek.", due.Count);

        foreach (var jobId in due)
        {
            // Stops between jobs on shutdown, and the remaining due ids are left for a later
            // sweep.
            if (ct.IsCancellationRequested) break;
            await ProcessOneAsync(jobId, ct);
        }
    }

    /// <summary>
    /// İşi kendi scope'unda çalıştırır.
    /// </summary>
    private async Task ProcessOneAsync(string jobId, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ScaleSyncService>();
        try
        {
            // Every exception is caught here, cancellation included, so one failing job never ends
            // the loop. Shutdown is noticed by the token checks in the callers.
            await service.ProcessJobAsync(jobId, ct);
        }
        catch (Exception ex)
        {
            // Beklenmeyen istisna loglanır; worker durmaz.
            _logger.LogError(ex, "Terazi sync işi işlenirken beklenmeyen hata. jobId={JobId}", jobId);
        }
    }
}
