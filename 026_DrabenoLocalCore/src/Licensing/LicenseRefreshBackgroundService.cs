/*
 * Hosted loop that waits for startup readiness, then calls RefreshOnceAsync once straight away and
 * again on every timer tick. Refresh errors are logged and the loop keeps going. The loop ends
 * when the stopping token is cancelled or the timer stops producing ticks.
 */
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Periodically refreshes the signed local lease so activations stay valid
/// without a per-request server dependency. Individual refresh
/// failures are transient by design: this loop logs and retries on the next
/// tick; <see cref="ILicensePolicyService"/> decides expiry from the cache.
/// </summary>
public sealed class LicenseRefreshBackgroundService : BackgroundService
{
    private readonly ILicenseRefreshService _refreshService;
    private readonly Infrastructure.DegradedModeState _degraded;
    private readonly LicensingOptions _options;
    private readonly ILogger<LicenseRefreshBackgroundService> _logger;
    private readonly StartupState? _startup;

    public LicenseRefreshBackgroundService(
        ILicenseRefreshService refreshService,
        Infrastructure.DegradedModeState degraded,
        LicensingOptions options,
        ILogger<LicenseRefreshBackgroundService> logger,
        StartupState? startup = null)
    {
        _startup = startup;
        _refreshService = refreshService;
        _degraded = degraded;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var ready = await WaitUntilDatabaseReadyAsync(stoppingToken);
        // If readiness reports false, the service returns without ever refreshing.
        if (!ready) return;

        // The interval is floored at 5 minutes, so a setting of 1 gives 5 minutes while a setting
        // of 30 stays 30.
        var interval = TimeSpan.FromMinutes(Math.Max(5, _options.CheckIntervalMinutes));
        using var timer = new PeriodicTimer(interval);

        // A do-while is used so the first refresh runs immediately instead of waiting one full
        // interval.
        do
        {
            // Cancellation escapes this catch and ends ExecuteAsync. Every other exception only
            // logs, leaving the existing local state in place.
            try
            {
                await _refreshService.RefreshOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex,
                    "Lisans yenileme denemesi başarısız oldu; mevcut yerel durum korunuyor.");
            }
        }
        while (await WaitForNextTickAsync(timer, stoppingToken));
    }

    private Task<bool> WaitUntilDatabaseReadyAsync(CancellationToken stoppingToken) =>
        StartupReadiness.WaitAsync(_startup, _degraded, _logger, "lisans yenileme", stoppingToken);

    /// <summary>
    /// Turns cancellation into false so the loop ends normally rather than throwing. It also
    /// returns false when the timer yields no further ticks.
    /// </summary>
    private static async Task<bool> WaitForNextTickAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            return await timer.WaitForNextTickAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
