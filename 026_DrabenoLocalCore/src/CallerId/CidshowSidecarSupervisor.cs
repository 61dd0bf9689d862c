/*
 * Runs a background loop that keeps one landline caller-id sidecar process alive only while its
 * start condition holds. Each turn, ResolveTargetAsync checks that condition, and the loop then
 * stops the process, starts it with environment variables built from device credentials, or waits.
 * A wait ends on the poll timeout, on a wake signal from the shared CidshowSidecarState, or on
 * process exit. The exit code then picks between an immediate restart, a fixed long wait or
 * doubling backoff. Only this loop touches the process fields, and every status change goes
 * through the shared snapshot that other code reads.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;

namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// Sabit hat (cid.dll) sidecar'ının yaşam döngüsü.
/// <para><b>Başlatma.</b> Koşul: gerçek kurulum kimliği çözülmüş, arayan_kimliği modülü açık,
/// bu kuruluma kayıtlı bir sabit hat cihazı var ve kiracının ana ayarı açık. Koşul sağlanınca
/// supervisor sidecar'ı başlatır ve çalışır tutar (çökerse üstel geri çekilmeyle yeniden başlatır).</para>
/// <para><b>Kapatma.</b> Koşul kalkınca (poll ya da <see cref="CidshowSidecarState.RequestReevaluation"/>
/// ile yakalanır) sidecar hemen durdurulur. LocalCore kapanınca sidecar da durdurulur.</para>
/// <para>Çıkış kodları: 0 = görev sonu; 2 = DLL yok (uzun geri çekilme); 3 = token reddedildi
/// (hemen yeni token ile yeniden başlatılır); 4 = geçersiz ortam (teşhis için log).</para>
/// </summary>
public sealed class CidshowSidecarSupervisor : BackgroundService
{
    /// <summary>Beklenen kapanış.</summary>
    public const int ExitNormal = 0;

    /// <summary>cid.dll yüklenemedi — uzun geri çekilmeyle yeniden denenir.</summary>
    public const int ExitDllUnavailable = 2;

    /// <summary>Cloud token reddetti — yeni token ile hemen yeniden denenir.</summary>
    public const int ExitUnauthorized = 3;

    /// <summary>Ortam değişkeni geçersiz — geri çekilmeyle yeniden denenir, teşhis için log'lanır.</summary>
    public const int ExitInvalidEnvironment = 4;

    /// <summary>Çıkış 3 art arda bu sayıyı aşarsa anlık yeniden başlatma bırakılır ve normal
    /// geri çekilmeye geçilir.</summary>
    private const int MaxImmediateAuthRestarts = 3;

    private readonly CallerIdDeviceRepository _devices;
    private readonly CallerIdService _service;
    private readonly IModuleEntitlementService _modules;
    private readonly CidshowSidecarState _state;
    private readonly ICidshowSidecarLauncher _launcher;
    private readonly IInstallationIdentityService _identity;
    private readonly IConfiguration _config;
    private readonly ILogger<CidshowSidecarSupervisor> _log;
    private readonly StartupState? _startup;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _initialBackoff;
    /// <summary>
    /// A run lasting at least this long resets both the backoff and the counter of consecutive
    /// exit-3 restarts.
    /// </summary>
    private static readonly TimeSpan HealthyRunReset = TimeSpan.FromSeconds(60);
    /// <summary>
    /// This caps the doubling backoff and is also the fixed wait after exit 2.
    /// </summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The process, exit task, tenant and run clock are set together in StartProcess and cleared
    /// together in DisposeProcess, so a non-null _process means a sidecar is owned by this
    /// supervisor.
    /// </summary>
    private ICidshowSidecarProcess? _process;
    private Task<int>? _exitTask;
    private string? _processTenant;
    private Stopwatch? _runClock;
    /// <summary>
    /// This is used only to suppress repeated log lines; it is not the shared state.
    /// </summary>
    private string? _lastLoggedState;
    /// <summary>
    /// This is never reset, so the temporary-identity warning appears at most once per supervisor
    /// lifetime.
    /// </summary>
    private bool _fallbackIdentityLogged;

    public CidshowSidecarSupervisor(
        CallerIdDeviceRepository devices,
        CallerIdService service,
        IModuleEntitlementService modules,
        CidshowSidecarState state,
        ICidshowSidecarLauncher launcher,
        IInstallationIdentityService identity,
        IConfiguration config,
        ILogger<CidshowSidecarSupervisor> log,
        StartupState? startup = null)
    {
        _devices = devices;
        _service = service;
        _modules = modules;
        _state = state;
        _launcher = launcher;
        _identity = identity;
        _config = config;
        _log = log;
        _startup = startup;
        // The configured value is clamped to 0.05–15 seconds, with a default of 15. For example,
        // 30 becomes 15 and 0 becomes 50 ms.
        _pollInterval = TimeSpan.FromSeconds(Math.Clamp(
            config.GetValue("CallerId:Landline:PollSeconds", 15.0), 0.05, 15.0));
        // The configured value is clamped to 10–60000 ms, with a default of 2000.
        _initialBackoff = TimeSpan.FromMilliseconds(Math.Clamp(
            config.GetValue("CallerId:Landline:BackoffInitialMs", 2000), 10, 60000));
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // On an unsupported platform the loop never runs, and the state stays "unsupported".
        if (!_launcher.IsSupported)
        {
            SetState("unsupported", null);
            return;
        }
        // If readiness fails, the method returns without changing the state.
        if (!await StartupReadiness.WaitAsync(_startup, null, _log, "Cidshow sidecar", ct))
            return;

        // The backoff doubles after each failed run or error: 2s, 4s, 8s, 16s, 32s, then 60s
        // (capped) with the defaults.
        var backoff = _initialBackoff;
        var consecutiveAuthExits = 0;
        var consecutiveErrors = 0; // ardışık hata sayacı — her turda uyarı log'lanmasın
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var target = await ResolveTargetAsync(ct);
                consecutiveErrors = 0; // koşul çözülebildi
                // A null TenantId means some part of the start condition failed.
                if (target.TenantId is null)
                {
                    // Koşul kalktı — çalışıyorsa hemen indir.
                    await StopProcessAsync(target.OtherInstallation
                        ? "sabit hat kutusu başka bir kasaya kayıtlı"
                        : "başlatma koşulu sağlanmıyor");
                    SetState(target.OtherInstallation ? "otherInstallation" : "disabled", null);
                    backoff = _initialBackoff;
                    consecutiveAuthExits = 0; // koşul kalktı — yeni döngü, sayaç sıfırlanır
                    // No process is owned here, so the wait has no exit task and ends on the poll
                    // timeout or a wake signal.
                    await WaitForSignalAsync(null, _pollInterval, ct);
                    continue;
                }
                var tenantId = target.TenantId;

                var exePath = _launcher.LocateExecutable();
                // A missing executable also stops any running process.
                if (exePath is null)
                {
                    await StopProcessAsync("sidecar dosyaları bulunamadı");
                    SetState("missing", tenantId);
                    await WaitForSignalAsync(null, _pollInterval, ct);
                    continue;
                }

                // A tenant switch stops the old process; the block below then starts one for the
                // new tenant in the same turn.
                if (_process is not null && _processTenant != tenantId)
                    await StopProcessAsync("tenant değişti");

                if (_process is null)
                {
                    SetState("starting", tenantId);
                    // Credentials are fetched on every start, which is what makes the immediate
                    // restart after exit 3 pick them up again.
                    var credentials = await _devices.EnsureLandlineDeviceAsync(tenantId, target.InstallationId, ct);
                    StartProcess(exePath, tenantId, credentials);
                    // Update is used directly instead of SetState so that DeviceId is stored
                    // together with the "running" state.
                    _state.Update(s => s with { State = "running", DeviceId = credentials.DeviceId, TenantId = tenantId });
                    LogStateOnce("running");
                }

                await WaitForSignalAsync(_exitTask, _pollInterval, ct);
                // The process has not exited, so it is left running and the condition is checked
                // again on the next turn.
                if (_exitTask is not { IsCompleted: true })
                    continue; // poll ya da uyandırma — koşul yeniden değerlendirilir

                var exitCode = await _exitTask;
                // Yeterince uzun çalışan süreçten sonra geri çekilme ve token sayacı sıfırlanır.
                var runTime = _runClock?.Elapsed ?? TimeSpan.Zero;
                // The run time must be read before this call, because DisposeProcess sets
                // _runClock to null.
                DisposeProcess();
                if (runTime >= HealthyRunReset)
                {
                    backoff = _initialBackoff;
                    consecutiveAuthExits = 0;
                }
                // RestartCount rises on every exit, whatever the code.
                _state.Update(s => s with { LastExitCode = exitCode, RestartCount = s.RestartCount + 1 });

                if (exitCode == ExitUnauthorized)
                {
                    // Exits 1–3 in a row restart at once. The 4th falls through to the warning and
                    // backoff path below. Only a healthy run or a dropped condition resets the
                    // count.
                    consecutiveAuthExits++;
                    if (consecutiveAuthExits <= MaxImmediateAuthRestarts)
                    {
                        // Hemen yeniden değerlendir; başlatmada yeni kimlik bilgisi alınır.
                        _log.LogInformation(
                            "Cidshow sidecar token'ı reddedildi (çıkış 3); koşul yeniden değerlendirilip yeni token ile başlatılacak.");
                        continue;
                    }
                }

                // Exit 4 only adds an error log here; execution then continues to the normal
                // backoff path.
                if (exitCode == ExitInvalidEnvironment)
                    _log.LogError(
                        "Cidshow sidecar ortam değişkenlerini geçersiz buldu (çıkış 4: DRABENO_CID_BASE_URL/DEVICE_ID/TOKEN); geri çekilmeyle yeniden denenecek. baseUrl={BaseUrl}",
                        ResolveBaseUrl());

                // Exit 2 waits the full MaxBackoff without doubling the backoff, and a wake signal
                // can end that wait early.
                if (exitCode == ExitDllUnavailable)
                {
                    _log.LogWarning("Cidshow sidecar cid.dll'i yükleyemedi (çıkış 2); {Sec} sn sonra yeniden denenecek.",
                        MaxBackoff.TotalSeconds);
                    SetState("missing", tenantId);
                    await WaitForSignalAsync(null, MaxBackoff, ct);
                    continue;
                }
                _log.LogWarning(
                    "Cidshow sidecar beklenmedik şekilde çıktı (kod {Code}, {Sec:0} sn çalıştı); {Backoff} sn sonra yeniden başlatılacak.",
                    exitCode, runTime.TotalSeconds, backoff.TotalSeconds);
                SetState("restarting", tenantId);
                await WaitForSignalAsync(null, backoff, ct);
                // The next failure waits twice as long, capped at MaxBackoff.
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Leaving the loop leads to the shutdown stop below.
                break;
            }
            catch (Exception ex)
            {
                // İlk hatada uyar, sonrakileri debug seviyesinde log'la; üstel geri çekilmeyle sürdür.
                if (++consecutiveErrors == 1)
                    _log.LogWarning(ex, "Cidshow sidecar denetiminde beklenmeyen hata; {Sec} sn sonra yeniden denenecek.",
                        backoff.TotalSeconds);
                else
                    _log.LogDebug(ex, "Cidshow sidecar denetiminde hata sürüyor ({Count}. kez).", consecutiveErrors);
                // This plain delay ignores wake signals, unlike WaitForSignalAsync.
                try { await Task.Delay(backoff, ct); }
                catch (OperationCanceledException) { break; }
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
            }
        }

        // If no process is owned, this does nothing.
        await StopProcessAsync("LocalCore kapanıyor");
    }

    /// <summary>
    /// Başlatma koşulu: kurulum kimliği + modül + sabit hat kaydı + kiracı ana ayarı.
    /// </summary>
    private async Task<LandlineTarget> ResolveTargetAsync(CancellationToken ct)
    {
        // The result is null while the identity is the fallback one; the first real ID is cached
        // in the shared state.
        var installationId = await _state.GetInstallationIdAsync(_identity, ct);
        if (installationId is null)
        {
            if (!_fallbackIdentityLogged)
            {
                _fallbackIdentityLogged = true;
                _log.LogWarning("Cidshow sidecar: kurulum kimliği geçici (veritabanı okunamadı); gerçek kimlik çözülene dek başlatılmıyor.");
            }
            return new LandlineTarget(null, null, OtherInstallation: false);
        }

        var moduleEnabled = await _modules.IsEnabledAsync("arayan_kimligi", ct);
        if (!moduleEnabled)
            return new LandlineTarget(null, installationId, OtherInstallation: false);

        // When no tenant is found for this installation, the second query tells "registered to
        // another installation" apart from "not set up".
        var tenantId = await _devices.FindLandlineTenantForInstallationAsync(installationId, ct);
        if (tenantId is null)
            return new LandlineTarget(null, installationId,
                OtherInstallation: await _devices.IsLandlineEnabledElsewhereAsync(installationId, ct));
        if (!await _service.IsMasterEnabledAsync(tenantId, ct))
            return new LandlineTarget(null, installationId, OtherInstallation: false);

        return new LandlineTarget(tenantId, installationId, OtherInstallation: false);
    }

    private void StartProcess(string exePath, string tenantId, CallerIdDeviceRepository.LandlineCredentials credentials)
    {
        // These three variables are always set; the optional ones below are added only when
        // configured.
        var environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DRABENO_CID_BASE_URL"] = ResolveBaseUrl(),
            ["DRABENO_CID_DEVICE_ID"] = credentials.DeviceId,
            ["DRABENO_CID_TOKEN"] = credentials.Token
        };
        if (_config.GetValue("CallerId:Landline:Simulate", false))
            environment["DRABENO_CID_SIMULATE"] = "1";
        var logDir = _config["CallerId:Landline:LogDir"];
        if (!string.IsNullOrWhiteSpace(logDir))
            environment["DRABENO_CID_LOG_DIR"] = logDir;

        var process = _launcher.Start(new CidshowSidecarStartInfo(exePath, environment));
        _process = process;
        _processTenant = tenantId;
        // The exit task is not tied to any token, so it stays valid across waits and is stored for
        // WaitForSignalAsync; the run clock starts only after launch.
        _exitTask = process.WaitForExitAsync(CancellationToken.None);
        _runClock = Stopwatch.StartNew();
        _log.LogInformation("Cidshow sidecar başlatıldı (pid={Pid}, cihaz={DeviceId}).", process.Id, credentials.DeviceId);
    }

    /// <summary>
    /// Sidecar'ın bağlanacağı HTTP tabanı — yapılandırma, yoksa Kestrel "Http" uç noktası
    /// (joker adresler loopback'e çevrilir), o da yoksa yerel varsayılan.
    /// </summary>
    internal string ResolveBaseUrl()
    {
        var configured = _config["CallerId:Landline:BaseUrl"];
        if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim().TrimEnd('/');

        var http = _config["Kestrel:Endpoints:Http:Url"];
        if (!string.IsNullOrWhiteSpace(http)
            && Uri.TryCreate(http.Replace("://*", "://0.0.0.0").Replace("://+", "://0.0.0.0"),
                UriKind.Absolute, out var uri))
        {
            var host = uri.Host is "0.0.0.0" or "localhost" or "[::]" or "::"
                ? "127.0.0.1"
                : uri.Host;
            return $"{uri.Scheme}://{host}:{uri.Port}";
        }
        return "http://127.0.0.1:5170";
    }

    private async Task WaitForSignalAsync(Task? exit, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source cancels the losing delay and channel wait once one signal fires,
        // without cancelling the caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var delay = Task.Delay(timeout, linked.Token);
        // WaitToReadAsync does not consume the item; the drain below removes it.
        var wake = _state.Wake.WaitToReadAsync(linked.Token).AsTask();
        var signals = exit is null
            ? new[] { delay, wake }
            : new[] { delay, wake, exit };
        // WhenAny does not throw, so cancellation is checked explicitly afterwards.
        await Task.WhenAny(signals);
        await linked.CancelAsync();
        // The channel is drained so that a wake that ended or arrived during this wait does not
        // cut the next wait short. Because the channel holds one item and drops extra writes,
        // several requests collapse into one.
        while (_state.Wake.TryRead(out _)) { }
        // On shutdown this throws, and ExecuteAsync catches the exception and leaves the loop.
        ct.ThrowIfCancellationRequested();
    }

    private async Task StopProcessAsync(string reason)
    {
        var process = _process;
        if (process is null) return;
        try
        {
            // A failed stop is logged and does not throw; the process is disposed either way.
            await process.StopAsync();
            _log.LogInformation("Cidshow sidecar durduruldu ({Reason}).", reason);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Cidshow sidecar durdurulamadı ({Reason}).", reason);
        }
        DisposeProcess();
    }

    private void DisposeProcess()
    {
        // The fields are cleared before Dispose, so a throwing Dispose still leaves the supervisor
        // with no process owned.
        var process = _process;
        _process = null;
        _exitTask = null;
        _processTenant = null;
        _runClock = null;
        try { process?.Dispose(); } catch { /* yoksay */ }
    }

    private void SetState(string state, string? tenantId)
    {
        // StateSince changes only when the state name itself changes (see
        // CidshowSidecarState.Update).
        _state.Update(s => s with { State = state, TenantId = tenantId });
        LogStateOnce(state);
    }

    private void LogStateOnce(string state)
    {
        // Aynı durum her turda yeniden log'lanmaz.
        if (_lastLoggedState == state) return;
        _lastLoggedState = state;
        // Only "missing" is logged as a warning; every other state is logged at information level.
        if (state == "missing")
            _log.LogWarning("Cidshow sidecar (sabit hat) dosyaları bulunamadı: resources/cidshow-sidecar/Drabeno.CidshowSidecar.exe + cid.dll.");
        else
            _log.LogInformation("Cidshow sidecar durumu: {State}.", state);
    }

    /// <summary>
    /// TenantId is non-null only when every condition holds, InstallationId is null only for the
    /// fallback identity, and OtherInstallation can be true only when no tenant was found.
    /// </summary>
    private sealed record LandlineTarget(string? TenantId, string? InstallationId, bool OtherInstallation);
}
