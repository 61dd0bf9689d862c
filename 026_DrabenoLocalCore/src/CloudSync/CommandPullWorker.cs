/*
 * Polls the cloud command endpoint in a background loop. It first waits for local startup
 * readiness, then resolves a real, non-fallback installation identity once, retrying at the local
 * poll interval. On each pass it does work only when the cloud sync runtime is operational, the
 * installation is entitled and the processor gate is open; it retries pending acknowledgements,
 * then pulls a batch and hands each command to the processor with a cached tenant scope. The
 * server's next-poll hint from each pull sets the following wait, and the wake signal can end that
 * wait early.
 */
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Commands;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.Patron;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Bulut komut ucundan KDS/kiosk/QrMenu komutlarını periyodik olarak çeker (polling/pull).
///
/// Kapı: yalnız çalışır durumdaki bulut senkronu + tam bulut senkronu ya da qr_menu/kiosk modülü
/// (<see cref="IModuleEntitlementService"/>).
/// </summary>
public sealed class CommandPullWorker : BackgroundService
{
    public const int DefaultPollSeconds = 20;
    public const int DefaultMaxPerPull = 50;
    /// <summary>
    /// Upper bound in seconds for a server-suggested wait, so one large hint cannot stall polling
    /// for longer than this.
    /// </summary>
    public const int MaxServerPollSeconds = 900;
    private readonly ICloudSyncRuntime _runtime;
    /// <summary>
    /// Always at least 5 seconds; the constructor raises smaller configured values.
    /// </summary>
    private readonly int _pollSeconds;
    /// <summary>
    /// Batch size sent with each pull, kept within 1..200; for example, a configured 500 becomes
    /// 200 and 0 becomes 1.
    /// </summary>
    private readonly int _maxPerPull;
    private readonly IInstallationIdentityService _identity;
    private readonly IModuleEntitlementService _entitlements;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly CommandProcessor _processor;
    private readonly ICommandCloudClient _cloud;
    private readonly AckRetryLoop _ackRetry;
    private readonly CommandWakeSignal _wake;
    private readonly ILogger<CommandPullWorker> _log;

    /// <summary>Sunucunun önerdiği bir sonraki çekim aralığı (yalnız pozitifse). Null → yerel aralık.</summary>
    private int? _serverHintSeconds;
    private readonly StartupState? _startup;

    // Tenant çözümü; başarıyla çözülünce önbelleğe alınır.
    private AuthenticatedScope? _cachedScope;

    public CommandPullWorker(
        ICloudSyncRuntime runtime,
        IConfiguration config,
        TimeProvider clock,
        IInstallationIdentityService identity,
        IModuleEntitlementService entitlements,
        IServiceScopeFactory scopeFactory,
        CommandProcessor processor,
        ICommandCloudClient cloud,
        ILogger<CommandPullWorker> log,
        CommandWakeSignal? wake = null,
        StartupState? startup = null)
    {
        _startup = startup;
        // Without an injected signal this instance is private to the worker, so its waits end only
        // on timeout or cancellation.
        _wake = wake ?? new CommandWakeSignal();
        _runtime = runtime;
        // A configured 2 becomes 5; a missing key gives 20.
        _pollSeconds = Math.Max(5, config.GetValue<int>("CloudSync:CommandPollSeconds", DefaultPollSeconds));
        _maxPerPull = Math.Clamp(config.GetValue<int>("CloudSync:CommandMaxPerPull", DefaultMaxPerPull), 1, 200);
        _identity = identity;
        _entitlements = entitlements;
        _scopeFactory = scopeFactory;
        _processor = processor;
        _cloud = cloud;
        // The acknowledgement retry period defaults to 30 seconds and is never below 5.
        _ackRetry = new AckRetryLoop(
            processor, clock, log,
            TimeSpan.FromSeconds(Math.Max(5, config.GetValue("CloudSync:AckRetrySeconds", 30))));
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yerel hazır olmayı bekler.
        var ready = await StartupReadiness.WaitAsync(_startup, null, _log, "CloudSync komut çekme", stoppingToken);
        // When readiness is not reached, the worker exits without ever polling.
        if (!ready) return;

        // Cihaz kimliği bir kez çözülür; geçici kimlikle çalışılmaz, gerçek kimlik çözülene dek beklenir.
        InstallationRecord? identity = null;
        // A fallback identity is logged and rejected, so commands are never processed under a
        // temporary installation id.
        while (identity == null)
        {
            try
            {
                var installation = await _identity.EnsureInstallationAsync(stoppingToken);
                if (installation.IsFallback)
                {
                    _log.LogWarning(
                        "CommandPull: cihaz kimliği geçici (veritabanı okunamadı); gerçek kimlik çözülene dek bekleniyor.");
                }
                else
                {
                    identity = installation;
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex) { _log.LogError(ex, "CommandPull: cihaz kimliği çözülemedi; yeniden denenecek."); }

            if (identity == null)
            {
                // The retry delay uses the local poll interval; cancellation here ends the worker.
                try { await Task.Delay(TimeSpan.FromSeconds(_pollSeconds), stoppingToken); }
                catch (OperationCanceledException) { return; }
            }
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The conditions short-circuit, so entitlements are queried only while the runtime
                // is operational.
                if (_runtime.Current().IsOperational && await IsEntitledAsync(stoppingToken)
                    && _processor.IsGateOpen)
                {
                    // Önce bekleyen ACK'ler yeniden denenir, ardından yeni komutlar çekilir.
                    await _ackRetry.TickAsync(stoppingToken);
                    await PollOnceAsync(identity, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "CommandPull döngü hatası; devam."); }

            // Sunucunun ipucu varsa ona, yoksa yerel aralığa göre beklenir;
            // CommandWakeSignal ile bekleme erken bitirilebilir.
            var wait = NextWait();
            try
            {
                // Returns true when woken early; the next pass then pulls at once instead of
                // waiting out the full interval.
                var notified = await _wake.WaitAsync(wait, stoppingToken);
                if (notified)
                    _log.LogDebug("CommandPull: push ACK komut bekliyor dedi; hemen soruluyor.");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
    }

    /// <summary>
    /// Sonraki çekime dek bekleme süresi: sunucunun ipucu varsa alt sınır 5 sn, üst sınır
    /// <see cref="MaxServerPollSeconds"/> ile sıkıştırılmış hali; yoksa yerel <see cref="_pollSeconds"/>.
    /// </summary>
    internal TimeSpan NextWait() => _serverHintSeconds is { } hint
        ? TimeSpan.FromSeconds(Math.Clamp(hint, Math.Min(5, _pollSeconds), MaxServerPollSeconds))
        : TimeSpan.FromSeconds(_pollSeconds);

    /// <summary>
    /// Tam bulut senkronu VEYA qr_menu/kiosk modülü etkinse komut çekilir.
    /// </summary>
    private async Task<bool> IsEntitledAsync(CancellationToken ct) =>
        await CloudSyncEntitlements.IsFullSyncEntitledAsync(_entitlements, ct)
        || await _entitlements.IsEnabledAsync("qr_menu", ct)
        || await _entitlements.IsEnabledAsync("kiosk", ct);

    /// <summary>
    /// Pulls one batch, records the server hint, and processes the commands in order until the
    /// batch ends, the gate closes or cancellation is requested.
    /// </summary>
    private async Task PollOnceAsync(InstallationRecord identity, CancellationToken ct)
    {
        var result = await _cloud.PullWithHintAsync(_maxPerPull, ct);
        // Only positive hints are kept. For example, a hint of 3 is later clamped up to 5 seconds
        // and 2000 down to 900, while 0 or a missing hint falls back to the local interval.
        _serverHintSeconds = result.NextPollAfterSeconds is > 0 ? result.NextPollAfterSeconds : null;

        // An auth or config failure does not return early: the runtime cache is invalidated and
        // any commands in the result are still processed.
        if (result.FailureKind == CloudSyncFailureKind.AuthOrConfig)
        {
            // Yetki hatası: bulut ayarı önbelleği geçersizlenir; gelen komutlar yine de işlenir.
            if (_runtime.InvalidateAfterAuthFailure())
                _log.LogDebug("CommandPull: yetki hatası; bulut ayarı önbelleği bir sonraki turda yeniden okunacak.");
        }
        var commands = result.Commands;
        // An empty batch returns before the tenant scope is resolved, so no database scope is
        // opened on idle polls.
        if (commands.Count == 0) return;

        var authScope = await ResolveScopeAsync(ct);
        // With no resolvable scope the whole batch is skipped.
        if (authScope == null) return;

        foreach (var command in commands)
        {
            // Checked before each command so shutdown stops the batch between commands rather than
            // partway through the list.
            ct.ThrowIfCancellationRequested();
            // Kapı teslim ortasında kapanırsa kalan komutlar işlenmeden döngüden çıkılır;
            // bir sonraki teslimde işlenirler.
            if (!_processor.IsGateOpen)
            {
                _log.LogWarning("CommandPull: kapı kapandı; kalan komutlar bir sonraki teslimde işlenir.");
                return;
            }

            // Each command is processed with the same tenant scope and installation id.
            await _processor.ProcessAsync(command, authScope, identity.InstallationId, ct);
        }
    }

    /// <summary>
    /// Caches only a successful result; while resolution returns null, it is attempted again on
    /// every non-empty pull.
    /// </summary>
    private async Task<AuthenticatedScope?> ResolveScopeAsync(CancellationToken ct)
    {
        if (_cachedScope != null) return _cachedScope;

        // A short-lived DI scope supplies the scoped services and is disposed once resolution
        // finishes.
        using var scope = _scopeFactory.CreateScope();
        var patron = scope.ServiceProvider.GetRequiredService<IPatronInstallationService>();
        var factory = scope.ServiceProvider.GetRequiredService<IDbConnectionFactory>();
        _cachedScope = await CommandScopeResolver.ResolveAsync(factory, patron, ct);
        if (_cachedScope == null)
            _log.LogWarning("CommandPull: tenant/varsayılan şube çözülemedi; komutlar atlandı.");
        return _cachedScope;
    }
}
