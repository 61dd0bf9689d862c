/*
 * Recovers this install automatically when startup ends in the SchemaAhead degraded state.
 * ExecuteAsync waits for the startup verdict, checks the configuration gates, waits a warm-up
 * delay and then loops over rounds. In each round RunOnceAsync checks the feed, maps it through
 * Decide and, on Apply, calls ApplyAsync with force=false. A started install is followed by
 * WatchInstallerAsync. Rounds share the in-memory _failedApplies counter, the published _state and
 * the persisted _attempts start counts. Waits between rounds use backoff or a fixed recheck
 * interval, and a cancelled wake token cuts a wait short.
 */
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// "Şema ileri" (<see cref="DegradedKind.SchemaAhead"/>) durumunda kasayı otomatik kurtarır.
/// Ortak şema bu kurulumun tanıdığı en üst sürümden ileriyse, açılış kararından sonra feed
/// kontrol edilir; uygulanabilir daha yeni paket varsa kurulum <c>force=false</c> ile başlatılır.
///
/// Koruma: feed'de daha yeni sürüm yoksa otomatik deneme yapılmaz (<c>manual_required</c>).
/// Ardışık başarısız apply sayısı <see cref="MaxApplyAttempts"/> ile, aynı current+db kapısı için
/// kurulum başlatma <see cref="InstallStartWindow"/> içinde <see cref="MaxInstallStarts"/> ile
/// sınırlıdır; sınır aşılınca elle kurulum gerekir. Devam eden bir kurulum varsa yeni kurulum
/// başlatılmaz.
/// </summary>
public sealed class SchemaAheadRecoveryService : BackgroundService
{
    internal const int MaxApplyAttempts = 3;       // ardışık başarısız apply sınırı
    internal const int MaxInstallStarts = 2;       // aynı current+db kapısı için en fazla kurulum başlatma
    /// <summary>
    /// Measured against the last recorded start for the key, using the injected clock.
    /// </summary>
    internal static readonly TimeSpan InstallStartWindow = TimeSpan.FromHours(24);

    // Başlatılan installer'ın servisi durdurması için beklenen en uzun süre.
    internal static readonly TimeSpan InstallerProgressTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Only spaces out the clock checks in WatchInstallerAsync; nothing about the installer is
    /// inspected on each poll.
    /// </summary>
    private static readonly TimeSpan InstallerWatchPoll = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Indexed by retryIndex clamped to the last entry, so consecutive RetryLater rounds wait 1, 2,
    /// 5, 10, 15 minutes and then 15 minutes every time.
    /// </summary>
    private static readonly TimeSpan[] RetryBackoff =
    {
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(15),
    };
    /// <summary>
    /// A ManualRequired outcome does not stop the loop; the feed is checked again after this
    /// interval.
    /// </summary>
    private static readonly TimeSpan ManualRecheckInterval = TimeSpan.FromMinutes(30);

    private readonly DegradedModeState _degraded;
    private readonly StartupState _startup;
    private readonly IUpdateService _updates;
    private readonly SchemaAheadRecoveryState _state;
    private readonly ISchemaAheadAttemptStore _attempts;
    private readonly UpdateFeedOptions _options;
    private readonly bool _autoRecover;
    private readonly ILogger<SchemaAheadRecoveryService> _logger;
    private readonly TimeSpan _initialDelay;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Counts failed applies and stalled installers across rounds; it is not persisted and is
    /// cleared only by a wake request.
    /// </summary>
    private int _failedApplies;

    /// <summary>
    /// Auto-recovery defaults to true when the key is absent; this constructor supplies a 10 second
    /// warm-up, the real Task.Delay and the UTC clock.
    /// </summary>
    public SchemaAheadRecoveryService(
        DegradedModeState degraded, StartupState startup, IUpdateService updates,
        SchemaAheadRecoveryState state, ISchemaAheadAttemptStore attempts,
        IConfiguration configuration, ILogger<SchemaAheadRecoveryService> logger)
        : this(degraded, startup, updates, state, attempts,
            UpdateFeedOptions.FromConfiguration(configuration),
            configuration.GetValue("Security:Update:SchemaAheadAutoRecover", true),
            logger,
            TimeSpan.FromSeconds(10),
            static (d, ct) => Task.Delay(d, ct),
            static () => DateTimeOffset.UtcNow) { }

    /// <summary>
    /// Takes the delay and clock as delegates so every wait and time comparison in the class goes
    /// through them.
    /// </summary>
    internal SchemaAheadRecoveryService(
        DegradedModeState degraded, StartupState startup, IUpdateService updates,
        SchemaAheadRecoveryState state, ISchemaAheadAttemptStore attempts,
        UpdateFeedOptions options, bool autoRecover, ILogger<SchemaAheadRecoveryService> logger,
        TimeSpan initialDelay, Func<TimeSpan, CancellationToken, Task> delay, Func<DateTimeOffset> now)
    {
        _degraded = degraded;
        _startup = startup;
        _updates = updates;
        _state = state;
        _attempts = attempts;
        _options = options;
        _autoRecover = autoRecover;
        _logger = logger;
        _initialDelay = initialDelay;
        _delay = delay;
        _now = now;
    }

    // feed_unavailable -> RetryLater, yeni sürüm yok / upgrade_path_not_met -> ManualRequired, aksi halde Apply.
    internal static SchemaAheadRecoveryDecision Decide(UpdateStatus feedStatus)
    {
        // Exact string comparison; any other note with no newer version falls through to the
        // checks below.
        if (feedStatus.Note == "feed_unavailable")
            return new SchemaAheadRecoveryDecision(SchemaAheadRecoveryAction.RetryLater,
                "feed_unavailable", null);

        // A feed that reports Available but no AvailableVersion is also treated as having no newer
        // version. For example, the note "UPDATE_UPGRADE_PATH_NOT_MET" gives upgrade_path_not_met,
        // and any other note gives feed_has_no_newer_version.
        if (!feedStatus.Available || feedStatus.AvailableVersion is null)
        {
            var noteCode = feedStatus.Note == "UPDATE_UPGRADE_PATH_NOT_MET"
                ? "upgrade_path_not_met"
                : "feed_has_no_newer_version";
            return new SchemaAheadRecoveryDecision(SchemaAheadRecoveryAction.ManualRequired, noteCode, null);
        }
        return new SchemaAheadRecoveryDecision(
            SchemaAheadRecoveryAction.Apply, "apply", feedStatus.AvailableVersion);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A false result means the host is stopping, or startup reached Stopping, before any
        // verdict.
        var ready = await WaitForStartupVerdictAsync(stoppingToken);
        if (!ready) return;
        // The service exits for good when the verdict is not SchemaAhead. A startup verdict of
        // Failed or Fatal also reaches this check.
        if (!_degraded.IsDegraded || _degraded.Kind != DegradedKind.SchemaAhead) return;

        var info = _degraded.SchemaAhead;
        // A disabled feed is final: the state is published once and the method returns without
        // entering the retry loop.
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.FeedUrl))
        {
            _state.Set("manual_required", "update_feed_disabled", null, 0);
            _logger.LogError(
                "LC_SCHEMA_AHEAD_RECOVERY_DISABLED: şema ileri (db={DbMax}) ama güncelleme feed'i kapalı — elle kurulum gerekli.",
                info?.DatabaseMaxVersion);
            return;
        }
        if (!_autoRecover)
        {
            _state.Set("manual_required", "auto_recover_disabled", null, 0);
            _logger.LogError(
                "LC_SCHEMA_AHEAD_RECOVERY_DISABLED: şema ileri (db={DbMax}) ama Security:Update:SchemaAheadAutoRecover=false — elle güncelleme gerekli.",
                info?.DatabaseMaxVersion);
            return;
        }

        // Kurtarma sabit bir ısınma gecikmesinden sonra başlar.
        try { await _delay(_initialDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Reset only by a wake request, so a ManualRequired round does not restart the backoff
        // sequence.
        var retryIndex = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            StepOutcome outcome;
            try
            {
                outcome = await RunOnceAsync(stoppingToken);
                // Installing is returned only after ApplyAsync reports Started, so the watch runs
                // only for an install this service launched.
                if (outcome == StepOutcome.Installing)
                    outcome = await WatchInstallerAsync(stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // An unexpected error is retried with backoff but does not raise _failedApplies.
                _logger.LogWarning(ex, "LC_SCHEMA_AHEAD_RECOVERY_ERROR: kurtarma turu beklenmedik hata; yeniden denenecek.");
                _state.Set("retry_later", "unexpected_error", null, _failedApplies);
                outcome = StepOutcome.RetryLater;
            }

            TimeSpan wait;
            if (outcome == StepOutcome.RetryLater)
            {
                // For example, the fourth consecutive RetryLater waits RetryBackoff[3] = 10
                // minutes, and the sixth waits RetryBackoff[4] = 15 minutes.
                wait = RetryBackoff[Math.Min(retryIndex, RetryBackoff.Length - 1)];
                retryIndex++;
            }
            else
            {
                wait = ManualRecheckInterval;
            }

            // Bekleme, wake token'ı iptal edilirse (elle "Tekrar dene") erken biter ve sayaçlar sıfırlanır.
            var wake = _state.WakeToken;
            // The linked source is disposed at the end of each iteration.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, wake);
            try
            {
                await _delay(wait, linked.Token);
            }
            catch (OperationCanceledException) when (wake.IsCancellationRequested && !stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("LC_SCHEMA_AHEAD_RECOVERY_RETRY_REQUESTED — kurtarma hemen yeniden deneniyor.");
                // All three counters are cleared, including the persisted start counts, so the
                // next round runs at once with none of the earlier limits applied.
                retryIndex = 0;
                _failedApplies = 0;
                _attempts.Reset();
            }
            catch (OperationCanceledException) { break; }
        }
    }

    // Kurulum başlatma sayacının anahtarı: mevcut sürüm + veritabanı şema sürümü.
    private string AttemptKey(UpdateStatus feed) => feed.CurrentVersion + "|" + _degraded.SchemaAhead?.DatabaseMaxVersion;

    // Tek kurtarma turu: feed'i kontrol eder, karar verir ve gerekirse kurulumu başlatır.
    private async Task<StepOutcome> RunOnceAsync(CancellationToken ct)
    {
        // Taken once so every state update in this round reports the same count until a new
        // failure is recorded.
        var attemptsSnapshot = _failedApplies;
        _state.Set("checking", null, null, attemptsSnapshot);

        // Başlatılmış ve zaman aşımına uğramamış bir installer varsa yeni kurulum başlatılmaz.
        var current = _updates.Current;
        // If an installer was launched less than 15 minutes ago, the feed is not checked and no
        // install is started. For example, a launch 5 minutes ago gives RetryLater, while one 20
        // minutes ago lets the round continue.
        if (current.Phase == "installer_launched"
            && current.PhaseStartedUtc is { } startedAt
            && _now() - startedAt < InstallerProgressTimeout)
        {
            _state.Set("installing",
                "installer_running", current.PhaseVersion, attemptsSnapshot);
            return StepOutcome.RetryLater;
        }

        var feed = await _updates.CheckAsync(ct);
        var decision = Decide(feed);
        var info = _degraded.SchemaAhead;

        // Only RetryLater and ManualRequired return here; Apply falls through to the limit checks
        // below.
        switch (decision.Action)
        {
            // Feed ulaşılamazlığı apply sayacını artırmaz.
            case SchemaAheadRecoveryAction.RetryLater:
                _state.Set("retry_later", decision.Code,
                    decision.TargetVersion, attemptsSnapshot);
                _logger.LogWarning("LC_SCHEMA_AHEAD_RECOVERY_WAIT code={Code} — yeniden denenecek.", decision.Code);
                return StepOutcome.RetryLater;

            case SchemaAheadRecoveryAction.ManualRequired:
                _state.Set("manual_required", decision.Code,
                    decision.TargetVersion, attemptsSnapshot);
                _logger.LogError(
                    "LC_SCHEMA_AHEAD_RECOVERY_MANUAL code={Code} current={Current} feed={Feed} db={DbMax} paket={Bundled} — otomatik yükseltme mümkün değil; bu kasaya elle kurulum gerekli.",
                    decision.Code, feed.CurrentVersion, feed.AvailableVersion ?? "(yok)",
                    info?.DatabaseMaxVersion, info?.BundledMaxVersion);
                return StepOutcome.ManualRequired;
        }

        // Checked only once the feed offers a package. After three counted failures (snapshot 3),
        // rounds stop at ManualRequired until a wake request.
        if (attemptsSnapshot >= MaxApplyAttempts)
        {
            _state.Set("manual_required", "apply_failed_repeatedly",
                decision.TargetVersion, attemptsSnapshot);
            _logger.LogError("LC_SCHEMA_AHEAD_RECOVERY_MANUAL code=apply_failed_repeatedly attempts={Attempts} target={Target}",
                attemptsSnapshot, decision.TargetVersion);
            return StepOutcome.ManualRequired;
        }

        // If no SchemaAhead info is present, the key ends with an empty part after the separator.
        var key = AttemptKey(feed);
        var (starts, lastStart) = _attempts.Read(key);
        // Both conditions must hold. With 2 starts and the last one 3 hours ago the round stops
        // here; at 25 hours it proceeds and records a third start.
        if (starts >= MaxInstallStarts && lastStart is { } last && _now() - last < InstallStartWindow)
        {
            _state.Set("manual_required",
                "install_did_not_complete", decision.TargetVersion, starts);
            _logger.LogError(
                "LC_SCHEMA_AHEAD_RECOVERY_MANUAL code=install_did_not_complete starts={Starts} key={Key} target={Target} — başlatılan kurulumlar bu kasayı yükseltemedi; elle kurulum gerekli.",
                starts, key, decision.TargetVersion);
            return StepOutcome.ManualRequired;
        }

        _state.Set("installing", null, decision.TargetVersion, attemptsSnapshot);
        _logger.LogWarning(
            "LC_SCHEMA_AHEAD_RECOVERY_APPLY current={Current} target={Target} db={DbMax} paket={Bundled} — ortak şema bu sürümden ileri (başka kasa yükseltti); bu kasa otomatik yükseltiliyor (force=false).",
            feed.CurrentVersion, decision.TargetVersion, info?.DatabaseMaxVersion, info?.BundledMaxVersion);
        // The second argument is the force flag, passed as false here.
        var result = await _updates.ApplyAsync(ct, false);
        if (result.Started)
        {
            // A start is recorded only when the installer actually started, so refused applies
            // never use up the start limit.
            _attempts.RecordStart(key, _now());
            return StepOutcome.Installing;
        }
        // An install that is already running is reported as installing and is not counted as a
        // failure.
        if (result.ReasonCode == "UPDATE_ALREADY_IN_PROGRESS")
        {
            _state.Set("installing", result.ReasonCode,
                decision.TargetVersion, attemptsSnapshot);
            return StepOutcome.RetryLater;
        }
        // Any other refusal counts toward MaxApplyAttempts.
        _failedApplies++;
        attemptsSnapshot = _failedApplies;
        _state.Set("retry_later", result.ReasonCode, decision.TargetVersion, attemptsSnapshot);
        _logger.LogWarning("LC_SCHEMA_AHEAD_RECOVERY_APPLY_FAILED reason={Reason} detail={Detail} attempt={Attempt}/{Max}",
            result.ReasonCode, result.Detail ?? string.Empty, attemptsSnapshot, MaxApplyAttempts);
        return StepOutcome.RetryLater;
    }

    // Installer başlatıldıktan sonra sabit süre bekler; bu sürede servis durdurulmadıysa
    // deneme başarısız sayılır ve sonraki turda yeniden denenir.
    private async Task<StepOutcome> WatchInstallerAsync(CancellationToken ct)
    {
        // Only the clock is watched. If the host stops during the wait, the cancellation
        // propagates and ExecuteAsync leaves its loop.
        var deadline = _now() + InstallerProgressTimeout;
        while (_now() < deadline)
        {
            await _delay(InstallerWatchPoll, ct);
        }
        // The target comes from the installing state that RunOnceAsync published before calling
        // ApplyAsync.
        var failed = ++_failedApplies;
        _state.Set("retry_later", "installer_not_progressing",
            _state.Current.TargetVersion, failed);
        _logger.LogWarning(
            "LC_SCHEMA_AHEAD_RECOVERY_INSTALLER_STALLED waited={Minutes} dk attempt={Attempt}/{Max} — installer servisi durdurmadı; yeniden denenecek.",
            InstallerProgressTimeout.TotalMinutes, failed, MaxApplyAttempts);
        return StepOutcome.RetryLater;
    }

    // Açılış kararını bekler: terminal bir aşamada true, servis dururken false döner.
    private async Task<bool> WaitForStartupVerdictAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            switch (_startup.Phase)
            {
                // Failed and Fatal also count as a verdict; the caller then checks the degraded
                // state itself.
                case StartupPhase.Ready or StartupPhase.Failed or StartupPhase.Fatal:
                    return true;
                case StartupPhase.Stopping:
                    return false;
                default:
                    // Any other phase is polled at the shared readiness interval until a verdict
                    // or cancellation.
                    try { await _delay(StartupReadiness.PollInterval, ct); }
                    catch (OperationCanceledException) { return false; }
                    break;
            }
        }
        return false;
    }

    private enum StepOutcome
    {
        Installing,
        RetryLater,
        ManualRequired,
    }
}
