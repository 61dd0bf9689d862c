/*
 * A background loop that runs at a fixed interval. It asks PriceScheduleApplier whether any price
 * schedules are due and, if so, applies them under a tenant scope that is resolved once and then
 * cached. A pass does work only when startup is ready and degraded mode is off. When leadership is
 * configured, this instance must also be the leader. Pass failures are logged and the loop
 * continues, and cancelling the stopping token ends it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Patron;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Aktif fiyat programlarını zamanı gelince uygular.
/// </summary>
public sealed class PriceScheduleWorker : BackgroundService
{
    private readonly PriceScheduleApplier? _applier;
    private readonly TimeProvider _clock;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly StartupState _startup;
    private readonly DegradedModeState _degraded;
    private readonly TimeSpan _interval;
    private readonly ILogger<PriceScheduleWorker> _log;
    private readonly SharedWorkerLeadership? _leadership;

    // Her tick başında cloud_* okumak pahalı; çözülmüş skopu önbellekle.
    private AuthenticatedScope? _cachedScope;

    public PriceScheduleWorker(
        PriceScheduleApplier? applier,
        TimeProvider clock,
        IServiceScopeFactory scopeFactory,
        StartupState startup,
        DegradedModeState degraded,
        Microsoft.Extensions.Configuration.IConfiguration config,
        ILogger<PriceScheduleWorker> log,
        SharedWorkerLeadership? leadership = null)
    {
        _applier = applier;
        _clock = clock;
        _scopeFactory = scopeFactory;
        _startup = startup;
        _degraded = degraded;
        // The interval is set in seconds with a floor of 10. A setting of 5 gives 10, and an
        // absent setting gives 60.
        _interval = TimeSpan.FromSeconds(Math.Max(10, config.GetValue<int>("CloudSync:PriceScheduleSeconds", 60)));
        _log = log;
        _leadership = leadership;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Because && short-circuits, the leadership check is awaited only when the other
                // two conditions hold.
                if (_startup.IsReady && !_degraded.IsDegraded
                    && (_leadership is null || await _leadership.IsLeaderAsync(stoppingToken)))
                    await TickAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogError(ex, "PriceScheduleWorker tick hatası; devam.");
            }

            // The delay follows every pass, including skipped and failed ones, so an error cannot
            // make the loop spin without pause.
            try { await Task.Delay(_interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Saat tek kaynak: enjekte TimeProvider.
        var now = _clock.GetUtcNow();
        // The due check comes first, so the scope is resolved only when there is work to do.
        if (!await _applier!.HasDueAsync(now, ct)) return;

        if (_cachedScope is null)
        {
            using var scope = _scopeFactory.CreateScope();
            var patron = scope.ServiceProvider.GetRequiredService<IPatronInstallationService>();
            var db = scope.ServiceProvider.GetRequiredService<IDbConnectionFactory>();
            _cachedScope = await CommandScopeResolver.ResolveAsync(db, patron, ct);
            // A null scope is not cached, so resolution is tried again on the next pass. Once
            // resolved, the scope is reused for as long as the worker runs.
            if (_cachedScope is null) return; // kapsam çözülemedi
        }

        await _applier.ApplyDueAsync(_cachedScope, now, ct);
    }
}
