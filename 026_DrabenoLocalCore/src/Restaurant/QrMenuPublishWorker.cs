/*
 * Runs a loop that publishes QR menu content to the cloud, but only while the node is ready, not
 * degraded and, when a leadership service is supplied, the leader. Each pass is either full, after
 * a signal or once the publish interval has passed, or light, which publishes only if the database
 * holds pending publish requests. Between passes it waits on QrMenuPublishSignal for up to the
 * flag poll interval, so a Raise wakes it early and makes the next pass full. The resolved tenant
 * scope is cached for the worker's lifetime.
 */
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// QR menü yayın döngüsü: düzenleme dürtüsünde ya da <c>QrMenuPublishSeconds</c> sınırında
/// (varsayılan 120 sn) tam tur koşar; arada <c>QrMenuFlagPollSeconds</c> aralığıyla bekleyen
/// yayın isteği olup olmadığına bakar. Yalnız hazır, bozulmamış ve lider düğümde çalışır.
/// </summary>
public sealed class QrMenuPublishWorker : BackgroundService
{
    /// <summary>
    /// Light passes are skipped for this long after the qr_menu module is found disabled or no
    /// scope resolves. Full passes ignore it.
    /// </summary>
    internal static readonly TimeSpan IdleFlagPoll = TimeSpan.FromMinutes(5);
    private readonly QrMenuCloudPublisher _publisher;
    private readonly QrMenuPublishSignal _signal;
    private readonly TimeProvider _clock;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly StartupState _startup;
    private readonly DegradedModeState _degraded;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _flagPoll;
    private readonly ILogger<QrMenuPublishWorker> _log;
    /// <summary>
    /// Null until the first successful resolve. Until then the pending-request check passes a null
    /// tenant id.
    /// </summary>
    private Auth.AuthenticatedScope? _cachedScope;
    private readonly SharedWorkerLeadership? _leadership;
    private bool _wasLeader;

    /// <summary>
    /// MinValue makes the first leader pass full, because now minus MinValue always exceeds the
    /// interval.
    /// </summary>
    private DateTimeOffset _lastFull = DateTimeOffset.MinValue;
    private DateTimeOffset _flagIdleUntil = DateTimeOffset.MinValue;

    public QrMenuPublishWorker(
        QrMenuCloudPublisher publisher, QrMenuPublishSignal signal, TimeProvider clock,
        IServiceScopeFactory scopeFactory, StartupState startup, DegradedModeState degraded,
        Microsoft.Extensions.Configuration.IConfiguration config, ILogger<QrMenuPublishWorker> log,
        SharedWorkerLeadership? leadership = null)
    {
        _publisher = publisher; _signal = signal; _clock = clock;
        _scopeFactory = scopeFactory; _startup = startup; _degraded = degraded; _log = log;
        _leadership = leadership;
        // Floored at 30 seconds, so a configured 10 becomes 30.
        _interval = TimeSpan.FromSeconds(Math.Max(30, config.GetValue("CloudSync:QrMenuPublishSeconds", 120)));
        // Clamped to 1–30 seconds, so 60 becomes 30 and 0 becomes 1.
        _flagPoll = TimeSpan.FromSeconds(Math.Clamp(config.GetValue("CloudSync:QrMenuFlagPollSeconds", 5), 1, 30));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var signaled = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Short-circuiting means leadership is only queried once the node is ready and not
                // degraded.
                var leader = _startup.IsReady && !_degraded.IsDegraded
                             && (_leadership == null || await _leadership.IsLeaderAsync(stoppingToken));
                // The publisher is reset only on a transition into leadership, and only when a
                // leadership service exists.
                if (leader && !_wasLeader && _leadership != null)
                {
                    // Liderlik yeni alındı: yayın tabanını sıfırla, ilk turda tam yayın yapılsın.
                    _publisher.Reset();
                    _lastFull = DateTimeOffset.MinValue;
                }
                // Not updated while the node is unready or degraded, so a degraded spell does not
                // count as losing leadership and triggers no reset on recovery.
                if (_startup.IsReady && !_degraded.IsDegraded) _wasLeader = leader;
                if (leader)
                {
                    var now = _clock.GetUtcNow();
                    // With a 120 s interval and the last full pass at 10:00:00, a pass at 10:02:05
                    // is full.
                    var full = signaled || now - _lastFull >= _interval;
                    // Stamped before publishing, so a failing full pass is not retried until the
                    // interval passes or a signal arrives.
                    if (full) _lastFull = now;
                    await TickAsync(full, now, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "QrMenuPublishWorker tur hatası; devam."); }

            try
            {
                // True only if a Raise was consumed. A timeout yields false, and that value
                // decides whether the next pass is full.
                signaled = await _signal.WaitAsync(_flagPoll, stoppingToken);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Tam olmayan turda, boşta bekleme süresi dolmadıysa ya da bekleyen yayın isteği yoksa
    /// erken döner. Modül kapalıysa veya kapsam çözülemezse işçi <see cref="IdleFlagPoll"/> kadar boşta kalır.
    /// </summary>
    private async Task TickAsync(bool full, DateTimeOffset now, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var factory = scope.ServiceProvider.GetRequiredService<IDbConnectionFactory>();
        if (!full)
        {
            // Light pass only: stay idle until the backoff set below expires.
            if (now < _flagIdleUntil) return;
            using var conn = factory.Create();
            conn.Open();
            if (!await QrMenuPublishRequests.AnyPendingAsync(conn, _cachedScope?.TenantId, ct)) return;
        }
        var flags = scope.ServiceProvider.GetRequiredService<Licensing.Modules.IModuleEntitlementService>();
        if (!await flags.IsEnabledAsync("qr_menu", ct)) { _flagIdleUntil = now + IdleFlagPoll; return; }
        _cachedScope ??= await CloudSync.Commands.CommandScopeResolver.ResolveAsync(
            factory, scope.ServiceProvider.GetRequiredService<Patron.IPatronInstallationService>(), ct);
        if (_cachedScope == null) { _flagIdleUntil = now + IdleFlagPoll; return; }
        // Clears the backoff once the module is enabled and a scope is available.
        _flagIdleUntil = DateTimeOffset.MinValue;
        await _publisher.PublishAsync(_cachedScope, now, full, ct);
    }
}
