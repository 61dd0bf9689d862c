/*
 * Runs as a hosted background loop that waits two minutes after startup, then calls the service's
 * two purge methods in turn and sleeps an hour between rounds. A failure in either purge is logged
 * at debug level and the loop goes on; if the first purge throws, the second is skipped for that
 * round. Cancellation, even mid-purge, ends the loop quietly through the outer catch.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Süresi dolmuş kurye konumlarını ve konum paylaşım bağlantılarını saatte bir temizler.
/// </summary>
public sealed class CourierLocationCleanupWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly CourierAppService _service;
    private readonly ILogger<CourierLocationCleanupWorker> _log;

    public CourierLocationCleanupWorker(CourierAppService service, ILogger<CourierLocationCleanupWorker> log)
    {
        _service = service;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Açılışta kısa bir gecikme.
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await _service.PurgeExpiredLocationsAsync(stoppingToken);
                    await _service.PurgeExpiredTrackingLinksAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Bir kez geçici hata tüm worker'ı öldürmesin.
                    _log.LogDebug(ex, "Kurye konumu temizliği atlandı; bir sonraki turda yeniden denenecek.");
                }
                // The wait comes after the purges, so each round starts an hour after the previous
                // one finished, not on a fixed clock.
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
