using System.Diagnostics;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Extensions.Configuration;
using Drabeno.LocalCore.Components;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.TerminalModes;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// WhatsApp yan süreci gözetmeni. Süreci yalnız gerekiyorken tutar: whatsapp_siparis etkin, bu terminal worker sahibi ve şubede
/// WhatsApp bağlantı kaydı var ise başlar; şartlar bozulunca durdurur. Çıkış koduna ve çalışma süresine göre geri çekilmeyle
/// yeniden başlatır ve gelen/giden/durum döngülerini süreçle birlikte yürütür.
/// </summary>
public sealed class WhatsAppSidecarSupervisor : BackgroundService
{
    /// <summary>Yan süreç başlatma yapılandırmasını geçersiz buldu; bu çıkış erken çöküş sayılmaz, geri çekilmeyle yeniden denenir.</summary>
    public const int ExitInvalidConfig = 4;

    /// <summary>Bu kadar süre kesintisiz yaşayan süreç sağlıklı sayılır (geri çekilme sıfırlanır, sürüm sağlıklı işaretlenir).</summary>
    private static readonly TimeSpan HealthyRunReset = TimeSpan.FromSeconds(60);

    /// <summary>Bu kadar kısa sürede çıkan süreç başlatma hatası sayılır.</summary>
    private static readonly TimeSpan EarlyCrashWindow = TimeSpan.FromSeconds(15);

    /// <summary>Ardışık başarısız denemede artan bekleme üst sınırı.</summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);

    /// <summary>Yan süreç HTTP arayüzünü bu kadar sürede açmazsa başarısız sayılır.</summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(30);

    private readonly IDbConnectionFactory _factory;
    private readonly IModuleEntitlementService _modules;
    private readonly OnlineWorkerOwnership _ownership;
    private readonly WhatsAppSidecarState _state;
    private readonly IWhatsAppSidecarLauncher _launcher;
    private readonly WhatsAppSidecarKeyStore _keys;
    private readonly WhatsAppBridge _bridge;
    private readonly IConfiguration _config;
    private readonly ILogger<WhatsAppSidecarSupervisor> _log;
    private readonly StartupState? _startup;
    private readonly ComponentStore? _components;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _initialBackoff;

    /// <summary>
    /// Sabit hedef. Doluysa modül ve sahiplik denetiminden sonra bağlantı kaydı aranmadan bu hedef kullanılır.
    /// </summary>
    internal WhatsAppBridgeTarget? TargetOverride { get; init; }

    private IWhatsAppSidecarProcess? _process;
    private Task<int>? _exitTask;
    private WhatsAppBridgeTarget? _processTarget;
    private CancellationTokenSource? _loopsCts;
    private Task? _loops;
    private Stopwatch? _runClock;
    private string? _processFile;      // çalışan dosyanın tam yolu; sürümü bileşen deposundan buradan çözülür
    private bool _healthyRecorded;
    private string? _lastLoggedState;

    public WhatsAppSidecarSupervisor(
        IDbConnectionFactory factory,
        IModuleEntitlementService modules,
        OnlineWorkerOwnership ownership,
        WhatsAppSidecarState state,
        IWhatsAppSidecarLauncher launcher,
        WhatsAppSidecarKeyStore keys,
        WhatsAppBridge bridge,
        IConfiguration config,
        ILogger<WhatsAppSidecarSupervisor> log,
        StartupState? startup = null,
        ComponentStore? components = null)
    {
        _components = components;
        _factory = factory;
        _modules = modules;
        _ownership = ownership;
        _state = state;
        _launcher = launcher;
        _keys = keys;
        _bridge = bridge;
        _config = config;
        _log = log;
        _startup = startup;
        // The poll interval is clamped to 0.05–60 s with a default of 15. A configured 0 becomes
        // 50 ms, and 300 becomes 60 s.
        _pollInterval = TimeSpan.FromSeconds(Math.Clamp(config.GetValue<double>("WhatsApp:Sidecar:PollSeconds", 15), 0.05, 60));
        // The initial backoff is clamped to 10–60000 ms with a default of 2000.
        _initialBackoff = TimeSpan.FromMilliseconds(Math.Clamp(config.GetValue("WhatsApp:Sidecar:BackoffInitialMs", 2000), 10, 60000));
    }
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!_launcher.IsSupported)
        {
            // The supervisor returns for good here, and no process is ever started.
            SetState("UNSUPPORTED", null);
            return;
        }

        // Önyükleme hazır olana dek bekle; hazır olmadan iptal edilirse hiç başlama.
        var ready = await StartupReadiness.WaitAsync(_startup, null, _log, "WhatsApp yan süreci", ct);
        // If startup never becomes ready because of cancellation, no state is set and no process
        // is started.
        if (!ready)
            return;

        var backoff = _initialBackoff;
        var consecutiveErrors = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Tur başına hata yutulur ve artan geri çekilmeyle yeniden denenir; ilk hata uyarı, sonrakiler ayıklama olarak günlüklenir.
                var (target, reason) = await ResolveTargetAsync(ct);
                // The error count is reset only after target resolution succeeds, which means the
                // database and module checks worked.
                consecutiveErrors = 0;
                if (target is null)
                {
                    await StopProcessAsync("başlatma koşulu sağlanmıyor");
                    SetState(reason, null);
                    // When the start conditions are not met, the backoff goes back to its initial
                    // value, so a later start does not inherit an earlier long delay.
                    backoff = _initialBackoff;
                    await WaitForSignalAsync(null, _pollInterval, ct);
                    continue;
                }

                // --- çalıştırılacak dosyayı bul ---
                var located = _launcher.Locate();
                if (located is null)
                {
                    await StopProcessAsync("yan süreç dosyası yok");
                    SetState("NOT_INSTALLED", target);
                    await WaitForSignalAsync(null, _pollInterval, ct);
                    continue;
                }

                // Hedef şube ya da çalıştırılacak dosya değiştiyse çalışan süreç durdurulur ve aşağıda yeniden başlatılır.
                if (_process is not null && _processTarget != target)
                    await StopProcessAsync("şube değişti");

                // Paths are compared case-insensitively, so the same file with different casing
                // does not cause a restart.
                if (_process != null && !string.Equals(_processFile, located.Value.ProgramPath, StringComparison.OrdinalIgnoreCase))
                    await StopProcessAsync("bileşen güncellendi");

                if (_process is null)
                {
                    SetState("STARTING", target);
                    if (!await StartProcessAsync(located.Value, target, ct))
                    {
                        RecordLaunchFailure(located.Value.ProgramPath);
                        // A failed start counts as a restart, just like a process that exits.
                        _state.Update(s => s with { RestartCount = s.RestartCount + 1 });
                        SetState("RESTARTING", target);
                        await WaitForSignalAsync(null, backoff, ct);
                        backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
                        continue;
                    }
                    SetState("RUNNING", target);
                }

                // --- çalışan süreci gözet: çıkana, bir uyandırma gelene ya da yoklama süresi dolana dek bekle ---
                await WaitForSignalAsync(_exitTask, _pollInterval, ct);

                // This is recorded once per process, because StartProcessAsync resets
                // _healthyRecorded. It is recorded only while the process is still running after
                // 60 s; a process that has already exited is not marked healthy.
                if (!_healthyRecorded && _runClock?.Elapsed >= HealthyRunReset && (_exitTask is null || !_exitTask.IsCompleted))
                {
                    _healthyRecorded = true;
                    if (_components?.VersionOfFile("wa-sidecar", _processFile!) is { } healthyVersion)
                        _components.RecordHealthy("wa-sidecar", healthyVersion);
                }

                if (_exitTask is null || !_exitTask.IsCompleted)
                    continue;

                var exitCode = await _exitTask;
                // Run time and file are read before StopProcessAsync, because that call sets
                // _runClock and _processFile to null.
                var ranFor = _runClock?.Elapsed ?? TimeSpan.Zero;
                var exitedFile = _processFile;
                await StopProcessAsync("süreç çıktı");

                // Kısa sürede çıkan süreç (geçersiz yapılandırma dışında) o sürümün başlatma hatası sayılır.
                if (ranFor < EarlyCrashWindow && exitCode != ExitInvalidConfig)
                    RecordLaunchFailure(exitedFile!);
                // Only a run of at least 60 s resets the backoff. A process that lives between 15
                // and 60 s is not counted as a launch failure, and the backoff keeps growing.
                if (ranFor >= HealthyRunReset)
                    backoff = _initialBackoff;

                _state.Update(s => s with { LastExitCode = exitCode, RestartCount = s.RestartCount + 1 });
                if (exitCode == ExitInvalidConfig)
                    _log.LogError("WhatsApp yan süreci başlatma yapılandırmasını geçersiz buldu (çıkış 4); geri çekilmeyle yeniden denenecek.");
                else
                    _log.LogWarning("WhatsApp yan süreci beklenmedik şekilde çıktı (kod {Code}, {Sec:0} sn çalıştı); {Backoff} sn sonra yeniden başlatılacak.",
                        exitCode, ranFor.TotalSeconds, backoff.TotalSeconds);
                SetState("RESTARTING", target);
                await WaitForSignalAsync(null, backoff, ct);
                // The backoff doubles and is capped at MaxBackoff. With the default 2000 ms the
                // waits are 2, 4, 8, 16, 32, 60, 60 s.
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                consecutiveErrors++;
                if (consecutiveErrors == 1)
                    _log.LogWarning(ex, "WhatsApp yan süreç denetiminde beklenmeyen hata; {Sec} sn sonra yeniden denenecek.",
                        backoff.TotalSeconds);
                else
                    _log.LogDebug(ex, "WhatsApp yan süreç denetiminde hata sürüyor ({Count}. kez).", consecutiveErrors);
                try
                {
                    // Task.Delay is used here instead of WaitForSignalAsync, so wake signals do
                    // not shorten the wait after an error.
                    await Task.Delay(backoff, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
            }
        }
        // Any running process is stopped once the loop ends, whether by cancellation or by break.
        await StopProcessAsync("LocalCore kapanıyor");
    }

    /// <summary>Hedef çözümlemesi. Dönüş: (hedef, durum işareti).</summary>
    private async Task<(WhatsAppBridgeTarget? Target, string State)> ResolveTargetAsync(CancellationToken ct)
    {
        // The module and ownership checks come first, so even a TargetOverride is ignored when the
        // feature is disabled or another terminal owns the worker.
        if (!await _modules.IsEnabledAsync("whatsapp_siparis", ct))
            return (null, "DISABLED");
        if (!await _ownership.IsOwnerAsync(ct))
            return (null, "OTHER_TERMINAL");

        if (TargetOverride is not null)                            // sabit hedef (bkz. TargetOverride)
            return (TargetOverride, "RUNNING");                     // bağlantı kaydı aranmaz

        var terminalId = _config["Terminal:Id"];
        using var conn = _factory.Create();
        conn.Open();
        string? branchId = null;
        // Without a terminal id, or when the terminals table has no row for it, branchId stays
        // null and the oldest connection of any branch is used.
        if (!string.IsNullOrWhiteSpace(terminalId))
            branchId = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT branch_id FROM terminals WHERE id=@TerminalId", new { TerminalId = terminalId }, cancellationToken: ct));

        // Terminalin şubesi biliniyorsa o şubenin WhatsApp bağlantı kaydı, bilinmiyorsa en eski kayıt alınır.
        var connection = await conn.QueryFirstOrDefaultAsync<TargetRow>(new CommandDefinition(
            "SELECT tenant_id AS \"TenantId\", branch_id AS \"BranchId\" FROM online_marketplace_connections\r\n WHERE provider_code='whatsapp' AND deleted_at IS NULL"
            + (branchId is null ? "" : " AND branch_id=@BranchId")
            + " ORDER BY created_at, id LIMIT 1", new { BranchId = branchId }, cancellationToken: ct));
        // Having no connection row is reported with the same DISABLED state as the module being
        // off.
        return connection is null
            ? (null, "DISABLED")
            : (new WhatsAppBridgeTarget(connection.TenantId, connection.BranchId, terminalId ?? string.Empty), "RUNNING");
    }

    /// <summary>Süreci başlatır ve hazır olmasını bekler. Hazır olmazsa (zaman aşımı dahil) durdurur ve false döner.</summary>
    private async Task<bool> StartProcessAsync((string FileName, IReadOnlyList<string> PrefixArguments) located, WhatsAppBridgeTarget target, CancellationToken ct)
    {
        // Yerel yönetim belirteci her başlatmada üretilir; veritabanı anahtarıyla birlikte açılış verisi olarak yan sürece verilir.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var key = _keys.GetOrCreateKey();
        // Anahtarın bayt kopyası açılış verisi üretildikten hemen sonra sıfırlanır.
        var bootstrap = System.Text.Json.JsonSerializer.Serialize(new
        {
            Token = token,
            DataDirectory = _keys.SessionDirectory(target),
            Key = Convert.ToBase64String(key)
        });
        // Only the byte array is zeroed. The bootstrap string still carries the Base64 form of the
        // key to the launcher.
        CryptographicOperations.ZeroMemory(key);

        IWhatsAppSidecarProcess process;
        try
        {
            process = _launcher.Start(new WhatsAppSidecarStartInfo(
                located.FileName,
                located.PrefixArguments,
                bootstrap));
        }
        catch (ComponentIntegrityException ex)
        {
            // Bütünlük denetiminden geçmeyen sürüm geçersiz kılınır ve hemen yeniden değerlendirme istenir.
            _log.LogError("WhatsApp bileşeni bütünlük denetiminden geçmedi ve kaldırıldı: {Reason}", ex.Message);
            // After the version is invalidated, a re-evaluation is requested so a different
            // version can be located on the next round.
            if (_components?.VersionOfFile("wa-sidecar", located.FileName) is { } brokenVersion)
                _components.Invalidate("wa-sidecar", brokenVersion);
            _state.RequestReevaluation();
            return false;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "WhatsApp yan süreci başlatılamadı.");
            return false;
        }

        int port;
        try
        {
            port = await process.ReadyPort.WaitAsync(ReadyTimeout, ct);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException)
        {
            _log.LogWarning("WhatsApp yan süreci {Sec} sn içinde hazır olmadı; durdurulup yeniden denenecek.", ReadyTimeout.TotalSeconds);
            try { await process.StopAsync(); } catch { /* zaten çıkmış olabilir */ }
            process.Dispose();
            return false;
        }

        // Supervisor fields are set only after the process reports ready. A failed start leaves
        // _process null, so the next round tries again.
        _process = process;
        _processTarget = target;
        _processFile = located.FileName;
        _healthyRecorded = false;
        // Çalışan sürüm bileşen deposunda kullanımda işaretlenir.
        _components?.MarkInUse("wa-sidecar", _components.VersionOfFile("wa-sidecar", located.FileName));
        // CancellationToken.None keeps host shutdown from ending the exit task. The process is
        // only ended through StopProcessAsync.
        _exitTask = process.WaitForExitAsync(CancellationToken.None);
        _runClock = Stopwatch.StartNew();

        var client = _launcher.CreateClient(port, token);
        _state.SetClient(client);
        // The token is linked to the host token, so both shutdown and StopProcessAsync cancel the
        // loops.
        _loopsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loops = RunLoopsAsync(target, client, _loopsCts.Token);
        _log.LogInformation("WhatsApp yan süreci başlatıldı (pid={Pid}).", process.Id);
        return true;
    }

    /// <summary>Gelen/giden/durum döngüleri — süreçle aynı yaşam süresinde olacak şekilde StartProcessAsync'ten başlatılır.</summary>
    private Task RunLoopsAsync(WhatsAppBridgeTarget target, IWhatsAppSidecarClient client, CancellationToken ct) =>
        Task.WhenAll(
            Task.Run(() => InboundLoopAsync(target, client, ct), ct),
            Task.Run(() => OutboundLoopAsync(target, client, ct), ct),
            Task.Run(() => StateLoopAsync(client, ct), ct));

    private async Task InboundLoopAsync(WhatsAppBridgeTarget target, IWhatsAppSidecarClient client, CancellationToken ct)
    {
        // Döngü gövdesi sarılıdır: hatalar günlüklenir ve artan beklemeyle yeniden denenir, döngü sessizce ölmez.
        long after = 0;
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var events = await client.GetEventsAsync(after, 25, ct);
                failures = 0;
                if (events.Count == 0) continue;

                // Yan sürece yalnız çekirdeğin işlediğini bildirdiği sıraya kadar onay verilir.
                var ackUpTo = await _bridge.ProcessInboundAsync(target, events, ct);
                if (ackUpTo is { } bridgeAcked)
                {
                    await client.AckAsync(bridgeAcked, ct);
                    // The cursor only moves up to the acknowledged sequence, so events the bridge
                    // did not process are fetched again on the next call.
                    after = bridgeAcked;
                    _state.RequestOutboundFlush();   // gelen mesaj birikmiş teslim makbuzlarını da taşıyabilir — giden döngüsü gönderir
                }
                // If the bridge acknowledged nothing, or stopped short of the highest Seq in the
                // batch (for example 12 of 15), the loop waits 5 s before fetching again.
                if (ackUpTo is null || ackUpTo < events.Max(e => e.Seq))
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);   // işlenemeyen olaylar kaldıysa kısa bekleyip yeniden dene
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                failures++;
                if (failures == 1)
                    _log.LogWarning(ex, "WhatsApp gelen mesaj döngüsü yan süreçle konuşamadı; tekrar denenecek.");
                // Ardışık hatada bekleme 2 sn'den 30 sn'ye kadar artar.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * failures)), ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task OutboundLoopAsync(WhatsAppBridgeTarget target, IWhatsAppSidecarClient client, CancellationToken ct)
    {
        // Döngü gövdesi sarılıdır: hatalar günlüklenir ve artan beklemeyle yeniden denenir.
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Bağlıyken sıradaki mesajlar gönderilir; sonra 3 sn ya da bir boşaltma işareti beklenir.
                if (_state.Snapshot.Remote?.State == "CONNECTED")
                    await _bridge.SendQueuedAsync(target, client, ct, 20);
                failures = 0;
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var pulse = Task.Delay(TimeSpan.FromSeconds(3), linked.Token);
                var signal = _state.Flush.WaitToReadAsync(linked.Token);
                await Task.WhenAny(pulse, signal.AsTask());
                // Cancelling the linked source ends whichever of the delay and the read wait did
                // not complete.
                await linked.CancelAsync();
                while (_state.Flush.TryRead(out _)) { }   // birikmiş işaretler tek turda tüketilir
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                failures++;
                // İlk hata uyarı olarak günlüklenir; ardışık hatada bekleme 2 sn'den 30 sn'ye kadar artar.
                if (failures == 1)
                    _log.LogWarning(ex, "WhatsApp giden mesaj döngüsünde hata; tekrar denenecek.");
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * failures)), ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task StateLoopAsync(IWhatsAppSidecarClient client, CancellationToken ct)
    {
        // Bağlantı durumunu yoklar; hata olursa 5 sn bekleyip yeniden dener.
        string? last = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var state = await client.GetStateAsync(ct);
                _state.Update(s => s with { Remote = state });
                // `last` lives in this loop instance, so after a restart the first state is logged
                // again.
                if (state.State != last)
                {
                    last = state.State;
                    _log.LogInformation("WhatsApp bağlantı durumu: {State} (kod {Code}).", state.State, state.LastDisconnectCode);
                    // A move to CONNECTED triggers an outbound flush right away instead of waiting
                    // for the 3 s pulse.
                    if (state.State == "CONNECTED") _state.RequestOutboundFlush();   // bağlanana dek biriken giden mesajları boşalt
                }
                // Bağlanırken sık, kararlıyken seyrek yokla.
                var linking = state.State is "LINKING" or "STARTING" or "CONNECTING";
                await Task.Delay(linking ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task WaitForSignalAsync(Task? exit, TimeSpan timeout, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var delay = Task.Delay(timeout, linked.Token);
        var wake = _state.Wake.WaitToReadAsync(linked.Token).AsTask();
        // The exit task is only watched while a process is running.
        await Task.WhenAny(exit is null ? new[] { delay, wake } : new[] { delay, wake, exit });
        await linked.CancelAsync();
        while (_state.Wake.TryRead(out _)) { }   // birikmiş uyandırmalar da bu uyanmada tüketilsin
        // When the host is shutting down, this throws OperationCanceledException, which the
        // ExecuteAsync filter turns into a loop exit.
        ct.ThrowIfCancellationRequested();
    }

    private async Task StopProcessAsync(string reason)
    {
        var process = _process;
        var loopsCts = _loopsCts;
        var loops = _loops;
        // The client is read before it is cleared. Remote is set to null so the outbound loop's
        // CONNECTED check fails while the loops are stopping.
        var client = _state.Client;
        _state.SetClient(null);
        _state.Update(s => s with { Remote = null });

        if (loopsCts is not null)
        {
            // The loops are cancelled and awaited before the client is disposed, so no loop is
            // still using it.
            await loopsCts.CancelAsync();
            try { if (loops is not null) await loops; } catch { /* döngüler kendi içinde yutuyor */ }
            loopsCts.Dispose();
        }
        _loopsCts = null;
        _loops = null;
        (client as IDisposable)?.Dispose();

        // With no process, only the loops and the client are torn down.
        if (process is null) return;
        try
        {
            await process.StopAsync();
            _log.LogInformation("WhatsApp yan süreci durduruldu ({Reason}).", reason);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "WhatsApp yan süreci durdurulamadı ({Reason}).", reason);
        }
        // These fields are cleared even when StopAsync threw, so the next round starts a fresh
        // process.
        _process = null;
        _exitTask = null;
        _processTarget = null;
        _processFile = null;
        _runClock = null;
        // Passing null clears the in-use version mark.
        _components?.MarkInUse("wa-sidecar", null);
        try { process.Dispose(); } catch { /* zaten */ }
    }

    /// <summary>
    /// Başlatılan dosyanın sürümü için başlatma hatasını kaydeder. Bileşen deposu sürümü bozuk işaretlerse günlüklenir ve
    /// hemen yeniden değerlendirme istenir.
    /// </summary>
    private void RecordLaunchFailure(string file)
    {
        // Nothing is recorded without a component store or when the file's version is not known.
        if (_components?.VersionOfFile("wa-sidecar", file) is not { } version)
            return;
        if (_components.RecordLaunchFailure("wa-sidecar", version))
        {
            _log.LogError("WhatsApp bileşeni {Version} art arda başlatılamadı; bozuk işaretlendi, önceki sürüme dönülüyor.", version);
            _state.RequestReevaluation();
        }
    }

    private void SetState(string state, WhatsAppBridgeTarget? target)
    {
        _state.Update(s => s with { State = state, Target = target });
        // The state is updated on every call, but it is logged only when it changes.
        if (_lastLoggedState == state) return;
        _lastLoggedState = state;

        if (state == "NOT_INSTALLED")
        {
            _log.LogWarning("WhatsApp yan süreci bulunamadı (resources/wa-sidecar/drabeno-wa-sidecar.exe); WhatsApp mesajları gönderilmiyor.");
            return;
        }
        _log.LogInformation("WhatsApp yan süreç gözetmeni: {State}.", state);
    }

    /// <summary>
    /// The SQL uses quoted aliases that match these property names so Dapper can map the columns.
    /// </summary>
    private sealed class TargetRow
    {
        public string TenantId { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
    }
}
