/*
 * Runs a background loop that feeds the cloud bootstrap in chunks of ChunkSize rows. Each outer
 * pass checks that cloud sync is operational and the installation is activated. It then calls
 * RunNextChunkAsync repeatedly until the enqueuer reports all done or returns an empty section,
 * and signals the outbox after any chunk that processed rows. Between passes it sleeps two
 * seconds, so sections that are reset later get picked up on a following pass.
 */
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Hosting;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Bulut senkronu çalışır durumdayken ve kasa kurulmuşken BootstrapEnqueuer.RunNextChunkAsync'i tüm
/// bölümler bitene kadar chunk chunk çağırır; her dolu chunk'tan sonra outbox'ı uyandırır. Bitince
/// (ya da bulut kapalıyken, kurulum bitmemişken) bekler; RequestSnapshot bölümleri sıfırlayınca
/// yeniden ilerler.
/// </summary>
public sealed class BootstrapRunner : BackgroundService
{
    public const int ChunkSize = 200;
    private readonly BootstrapEnqueuer _enqueuer;
    private readonly ICloudSyncRuntime _runtime;
    private readonly ILicenseActivationService _setup;
    private readonly ILogger<BootstrapRunner> _log;

    public BootstrapRunner(BootstrapEnqueuer enqueuer, ICloudSyncRuntime runtime, ILicenseActivationService setup, ILogger<BootstrapRunner> log)
    {
        _enqueuer = enqueuer;
        _runtime = runtime;
        _setup = setup;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Both conditions are read only at the start of each pass. An inner run that is
                // already under way keeps going until it ends by itself.
                if (_runtime.Current().IsOperational && (await _setup.GetStatusAsync(stoppingToken)).IsActivated)
                {
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        var (section, processed, allDone) = await _enqueuer.RunNextChunkAsync(ChunkSize, stoppingToken);
                        if (processed > 0) OutboxWakeSignal.Current.Signal();
                        // An empty section name ends the inner run even when allDone is false.
                        if (allDone || section.Length == 0) break;
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "Cloud bootstrap chunk failed; retrying."); }
            // The delay also follows a caught failure, so a failing chunk is retried at most every
            // two seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
