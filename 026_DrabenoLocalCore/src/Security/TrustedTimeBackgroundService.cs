/*
 * Periodically writes the monotonic clock's current time floor to the trusted-time store: once at
 * startup, then every five minutes, and once more on shutdown. Failures other than cancellation
 * are logged as warnings, so one failing write never stops the loop.
 */
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security;

/// <summary>
/// Güvenilir zaman tabanını belirli aralıklarla disk'e persist eder ve uygulama durdurulurken
/// son bilinen değeri diske yazar.
/// </summary>
public sealed class TrustedTimeBackgroundService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly ITrustedTimeStore _store;
    private readonly IMonotonicClock _monotonic;
    private readonly ILogger<TrustedTimeBackgroundService> _logger;

    public TrustedTimeBackgroundService(
        ITrustedTimeStore store,
        IMonotonicClock monotonic,
        ILogger<TrustedTimeBackgroundService> logger)
    {
        _store = store;
        _monotonic = monotonic;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Persists immediately so a floor is on disk before the first five-minute tick arrives.
        await PersistAsync(stoppingToken).ConfigureAwait(false);

        using var timer = new PeriodicTimer(Interval);
        try
        {
            // When the stopping token fires, WaitForNextTickAsync throws
            // OperationCanceledException, which leaves the loop through the catch below.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                await PersistAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal durdurma akışı — son bilinen değeri iptal edilemeyen belirteçle persist et.
            await PersistAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task PersistAsync(CancellationToken ct)
    {
        // The filter lets cancellation propagate to ExecuteAsync, so shutdown still reaches its
        // final write; every other error is swallowed after logging.
        try
        {
            await _store.SaveAsync(new PersistedTimeFloor(_monotonic.MonotonicFloorUtc), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Güvenilir zaman tabanı persist edilemedi (sonraki tick tekrar dener).");
        }
    }
}
