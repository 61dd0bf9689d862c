using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Arka plan yazdırma kuyruğu işlemcisi (canlı kuyruk katmanı).
///
/// Kuyruk sinyalinden gelen iş ID'lerini okuyup işler. Uygulama yeniden başlayınca sinyal kaybolur,
/// bu yüzden başlangıçta bekleyen tüm ID'ler bir kerelik taranır.
///
/// Uygulama başlayınca:
///   1. SQLite hazır olana kadar bekler.
///   2. Bekleyen ID'leri bir kerelik tarar ve sırayla işler.
///   3. Channel'ı sonsuza dek bekler; sinyal gelince ilgili ID'yi işler.
/// </summary>
public sealed class PrintJobProcessor : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly PrintJobQueueSignal _signal;
    private readonly Drabeno.LocalCore.Infrastructure.DegradedModeState _degraded;
    private readonly ILogger<PrintJobProcessor> _logger;
    private readonly Drabeno.LocalCore.Infrastructure.StartupState? _startup;

    public PrintJobProcessor(
        IServiceScopeFactory scopeFactory,
        PrintJobQueueSignal signal,
        Drabeno.LocalCore.Infrastructure.DegradedModeState degraded,
        ILogger<PrintJobProcessor> logger,
        Drabeno.LocalCore.Infrastructure.StartupState? startup = null)
    {
        _startup = startup;
        _scopeFactory = scopeFactory;
        _signal = signal;
        _degraded = degraded;
        _logger = logger;
    }

    /// <summary>
    /// Runs in three phases: wait for the database, sweep pending jobs once, then read the signal
    /// until stopped. A job signalled during the sweep is read only after the sweep ends.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // DB hazır olana kadar bekle.
        var dbReady = await WaitUntilDatabaseReadyAsync(stoppingToken);
        // A false result means stopping was requested during the wait, so the sweep and the loop
        // are skipped.
        if (!dbReady)
        {
            return; // Durdurulmaya gelindi; iş bitti.
        }

        // Yeniden başlayınca kaybolan/kuyruğa girmeden kapanan işleri bir kerelik tara.
        try
        {
            await SweepPendingAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Bekleyen yazdırma işleri taranırken hata oluştu; canlı kuyruk işlemeye devam ediyor.");
        }

        // Kuyruğa düşen ID'leri sonsuza dek bekle; geldikçe tek tek işle.
        while (!stoppingToken.IsCancellationRequested)
        {
            string jobId;
            try
            {
                // On stop, ReadAsync throws OperationCanceledException, and the break ends the
                // loop.
                jobId = await _signal.Reader.ReadAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // ProcessOneAsync logs failures instead of throwing, so one bad job cannot stop the
            // loop.
            await ProcessOneAsync(jobId, stoppingToken);
        }
    }

    /// <summary>
    /// SQLite hazır olana kadar bekler; hazırlık denetimini ortak başlangıç yardımcısına bırakır.
    /// </summary>
    private Task<bool> WaitUntilDatabaseReadyAsync(CancellationToken stoppingToken)
        => Drabeno.LocalCore.Infrastructure.StartupReadiness.WaitAsync(_startup, _degraded, _logger, "yazdırma kuyruğu", stoppingToken);

    /// <summary>Taramayı başlatır; her iş kendi scope'undan işlenir.</summary>
    private async Task SweepPendingAsync(CancellationToken ct)
    {
        // This scope only lists the IDs. Each job then gets its own scope in ProcessOneAsync.
        using var scope = _scopeFactory.CreateScope();
        var queueService = scope.ServiceProvider.GetRequiredService<PrintQueueService>();

        var pendingIds = await queueService.GetPendingJobIdsAsync(ct);
        // Jobs run one at a time in list order. An empty list does nothing.
        foreach (var jobId in pendingIds)
        {
            await ProcessOneAsync(jobId, ct);
        }
    }

    /// <summary>
    /// Tek bir işi her çağrı için taze bir scope'tan işler; beklenmeyen hatalar loglanır, dışarı fırlatılmaz.
    /// </summary>
    private async Task ProcessOneAsync(string jobId, CancellationToken ct)
    {
        // A singleton hosted service cannot hold scoped services, so every job resolves a fresh
        // PrintQueueService.
        using var scope = _scopeFactory.CreateScope();
        var queueService = scope.ServiceProvider.GetRequiredService<PrintQueueService>();

        try
        {
            await queueService.ProcessJobAsync(jobId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yazdırma işi işlenirken beklenmeyen hata. jobId={JobId}", jobId);
        }
    }
}
