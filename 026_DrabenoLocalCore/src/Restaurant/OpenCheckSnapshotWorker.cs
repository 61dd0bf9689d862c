/*
 * Runs a hosted background loop that periodically publishes the open-check snapshot through the
 * publisher. A round runs only when startup is ready, degraded mode is off, the database link gate
 * does not skip the round, and, if leadership is configured, this instance is the leader. On the
 * first round that runs, it resolves an authenticated scope inside a short-lived DI scope and
 * caches it for later rounds. Records for QR menu branding and image uploads follow the worker.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Commands;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Patron;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Açık adisyon snapshot'ını belirli aralıklarla <see cref="OpenCheckSnapshotPublisher"/> üzerinden yayınlar.
/// </summary>
public sealed class OpenCheckSnapshotWorker : BackgroundService
{
    private readonly OpenCheckSnapshotPublisher _publisher;
    private readonly TimeProvider _clock;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly StartupState _startup;
    private readonly DegradedModeState _degraded;
    private readonly TimeSpan _interval;
    private readonly ILogger<OpenCheckSnapshotWorker> _log;
    /// <summary>
    /// Stays null until a resolution succeeds. After that, every round reuses it without touching
    /// the DI container again.
    /// </summary>
    private AuthenticatedScope? _cachedScope;
    private readonly SharedWorkerLeadership? _leadership;
    private readonly DatabaseLinkMonitor? _link;

    public OpenCheckSnapshotWorker(
        OpenCheckSnapshotPublisher publisher,
        TimeProvider clock,
        IServiceScopeFactory scopeFactory,
        StartupState startup,
        DegradedModeState degraded,
        Microsoft.Extensions.Configuration.IConfiguration config,
        ILogger<OpenCheckSnapshotWorker> log,
        SharedWorkerLeadership? leadership = null,
        DatabaseLinkMonitor? link = null)
    {
        _link = link;
        _publisher = publisher;
        _clock = clock;
        _scopeFactory = scopeFactory;
        _startup = startup;
        _degraded = degraded;
        // The configured seconds are floored at 10. For example, 5 gives 10 seconds, 45 gives 45
        // seconds, and a missing key falls back to 30 seconds.
        _interval = TimeSpan.FromSeconds(Math.Max(10,
            config.GetValue<int>("CloudSync:OpenCheckSnapshotSeconds", 30)));
        _log = log;
        _leadership = leadership;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The checks run in order and short-circuit, so the leadership query is awaited
                // only after the other gates have passed.
                if (_startup.IsReady
                    && !_degraded.IsDegraded
                    && !DatabaseLinkGate.ShouldSkipRound(_link, _log, "Açık adisyon görüntüsü")
                    && (_leadership is null || await _leadership.IsLeaderAsync(stoppingToken)))
                {
                    await TickAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "OpenCheckSnapshotWorker tur hatası; devam."); }

            // The delay follows every round, whether it was skipped, failed or succeeded, so
            // repeated errors do not spin the loop. Cancellation during the wait ends the loop.
            try { await Task.Delay(_interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Scope bir kez çözülür ve sonraki turlar için saklanır.
        if (_cachedScope is null)
        {
            // The DI scope is disposed when this block exits; only the resolved result outlives
            // it.
            using var scope = _scopeFactory.CreateScope();
            var mirror = scope.ServiceProvider.GetRequiredService<IPatronInstallationService>();
            var factory = scope.ServiceProvider.GetRequiredService<IDbConnectionFactory>();
            _cachedScope = await CommandScopeResolver.ResolveAsync(factory, mirror, ct);
            // A null result skips publishing for this round, and the next round tries to resolve
            // again.
            if (_cachedScope is null) return;
        }
        // The current UTC time comes from the injected TimeProvider; PublishDueAsync decides what
        // is due at that moment.
        await _publisher.PublishDueAsync(_cachedScope, _clock.GetUtcNow(), ct);
    }
}

/// <summary>
/// QR Menü marka bilgisi: logo, kapak ve vurgu rengi.
/// </summary>
public sealed record QrMenuBrandingView(string? LogoPath, string? CoverPath, string? AccentColor)
{
    /// <summary>
    /// Tüm alanlar null ise (branding hiç kaydedilmemiş) true döner.
    /// </summary>
    public bool IsEmpty => LogoPath is null && CoverPath is null && AccentColor is null;
}

/// <summary>
/// Base64 olarak gönderilen katalog görseli ve dosya uzantısı.
/// </summary>
public sealed record UploadCatalogImageBody(string Base64, string Extension);

/// <summary>Branding kapağı/logosu için yeni görsel yüklemek istendiğinde kullanılan DTO.</summary>
public sealed record UploadQrMenuBrandingImageRequest(string Kind, string Base64, string Extension);

/// <summary>
/// Carries only the accent colour, which may be null; logo and cover paths are not part of this
/// request.
/// </summary>
public sealed record UpdateQrMenuBrandingRequest(string? AccentColor);
