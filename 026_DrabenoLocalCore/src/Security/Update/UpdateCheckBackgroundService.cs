/*
 * Checks the update feed periodically when the feed is enabled and configured. The first check
 * comes two minutes after start, and later checks follow a timer set to the configured hours, at
 * least one. A mandatory autoApply update is applied with force=true, while an advisory update is
 * only logged. Errors are logged at debug level and retried on the next tick, and cancellation
 * ends the loop.
 */
namespace Drabeno.LocalCore.Security.Update;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Periyodik güncelleme kontrolü (feed ayarındaki aralık saat cinsinden, en az 1 saat).
/// Zorunlu güncelleme (<c>autoApply</c>) bulunursa otomatik kurar; tavsiye edilen yalnız
/// loglanır (işletmeci onayı gerekir). Hata dayanıklıdır.
/// </summary>
public sealed class UpdateCheckBackgroundService : BackgroundService
{
    private readonly IUpdateService _service;
    private readonly UpdateFeedOptions _options;
    private readonly ILogger<UpdateCheckBackgroundService> _logger;

    public UpdateCheckBackgroundService(IUpdateService service, IConfiguration configuration, ILogger<UpdateCheckBackgroundService> logger)
    {
        _service = service;
        _options = UpdateFeedOptions.FromConfiguration(configuration);
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.FeedUrl))
            return;

        // For example, a setting of 0 becomes a 1 hour interval and a setting of 6 stays 6 hours.
        var interval = TimeSpan.FromHours(Math.Max(1, _options.CheckIntervalHours));

        // Açılıştan kısa süre sonra ilk kontrol.
        try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // The do-while runs the first check right after the warm-up, and the timer's first tick
        // comes one interval later.
        using var timer = new PeriodicTimer(interval);
        do
        {
            try
            {
                var status = await _service.CheckAsync(stoppingToken).ConfigureAwait(false);
                if (status.Available && status.MandatoryAutoApply)
                {
                    _logger.LogWarning("Zorunlu güncelleme (autoApply) v{Version} — otomatik uygulanıyor.", status.AvailableVersion);
                    // Passes force=true, unlike the schema-ahead recovery, which passes false; a
                    // refused apply is retried when the next tick finds the update again.
                    var result = await _service.ApplyAsync(stoppingToken, true).ConfigureAwait(false);
                    if (!result.Started)
                        _logger.LogWarning("Zorunlu güncelleme uygulanamadı ({Reason}); sonraki turda tekrar denenecek.", result.ReasonCode);
                }
                else if (status.Available)
                {
                    _logger.LogInformation("Güncelleme mevcut: v{Version} (işletmeci onayı bekleniyor).", status.AvailableVersion);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Periyodik güncelleme kontrolü başarısız (sonraki turda tekrar denenecek).");
            }
        } while (await SafeWaitAsync(timer, stoppingToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Turns cancellation into false so the do-while ends without an exception.
    /// </summary>
    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
    }
}
