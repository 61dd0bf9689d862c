/*
 * Prints queued label jobs in the background once startup readiness reports the database is ready.
 * It first handles every id the service lists as pending, then reads ids from
 * LabelPrintJobQueueSignal one at a time. Each job runs in its own DI scope, and any job exception
 * is logged without stopping the loop.
 */
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Labels;

public sealed class LabelPrintJobProcessor : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly LabelPrintJobQueueSignal _signal;
    private readonly DegradedModeState _degraded;
    private readonly ILogger<LabelPrintJobProcessor> _logger;
    private readonly StartupState? _startup;

    public LabelPrintJobProcessor(
        IServiceScopeFactory scopeFactory,
        LabelPrintJobQueueSignal signal,
        DegradedModeState degraded,
        ILogger<LabelPrintJobProcessor> logger,
        StartupState? startup = null)
    {
        _startup = startup;
        _scopeFactory = scopeFactory;
        _signal = signal;
        _degraded = degraded;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A false result means readiness was never reached, so the method returns and this service
        // handles nothing while the host keeps running.
        bool databaseReady = await WaitUntilDatabaseReadyAsync(stoppingToken);
        if (!databaseReady)
        {
            return;
        }

        // The sweep always runs before the first channel read. An id that is both pending and
        // signalled is processed twice. Cancellation is not caught here, so shutdown during the
        // sweep ends ExecuteAsync.
        try
        {
            await SweepPendingAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Bekleyen etiket baskı işleri taranırken hata oluştu; canlı kuyruk işlemeye devam ediyor.");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            string jobId;
            try
            {
                jobId = await _signal.Reader.ReadAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Shutdown while waiting for the next id is the normal exit.
                break;
            }

            await ProcessOneAsync(jobId, stoppingToken);
        }
    }

    private Task<bool> WaitUntilDatabaseReadyAsync(CancellationToken stoppingToken) =>
        StartupReadiness.WaitAsync(_startup, _degraded, _logger, "etiket baskı kuyruğu", stoppingToken);

    private async Task SweepPendingAsync(CancellationToken ct)
    {
        using IServiceScope scope = _scopeFactory.CreateScope();
        LabelPrintJobService service = scope.ServiceProvider.GetRequiredService<LabelPrintJobService>();
        IReadOnlyList<string> pending = await service.GetPendingJobIdsAsync(ct);
        foreach (string jobId in pending)
        {
            await ProcessOneAsync(jobId, ct);
        }
    }

    private async Task ProcessOneAsync(string jobId, CancellationToken ct)
    {
        using IServiceScope scope = _scopeFactory.CreateScope();
        LabelPrintJobService service = scope.ServiceProvider.GetRequiredService<LabelPrintJobService>();
        try
        {
            await service.ProcessJobAsync(jobId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Etiket baskı işi işlenirken beklenmeyen hata. jobId={JobId}", jobId);
        }
    }
}
