/*
 * Runs once at host startup to decide how a pending update ended, using the update marker left
 * before the update began. It compares the running version with the marker's target and source
 * versions. When the target is running, it polls the startup phase until Ready, Fatal or a clamped
 * timeout. On Ready it also waits for a matching installer completion record before counting the
 * update as a success. Each outcome is logged, written as a result through the marker store, and
 * sent to the reporter when the marker has a command id. Shutdown during either wait leaves the
 * marker untouched, so a later start evaluates it again.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security.Update;

public sealed class UpdateOutcomeCheckService : BackgroundService
{
    /// <summary>
    /// Allows a completion record stamped slightly before the marker's StartedUtc, for clock drift:
    /// 90 s before StartedUtc is accepted, 121 s before is rejected.
    /// </summary>
    private static readonly TimeSpan CompletionClockTolerance = TimeSpan.FromMinutes(2);

    private readonly UpdateMarkerStore _store;
    private readonly StartupState _startup;
    private readonly ILogger<UpdateOutcomeCheckService> _logger;
    private readonly IUpdateOutcomeReporter _reporter;
    /// <summary>
    /// Null means no relaunch is attempted after an outcome is decided.
    /// </summary>
    private readonly IPosRelauncher? _relauncher;
    /// <summary>
    /// Null means RepairInstallerLeftoversAsync does nothing.
    /// </summary>
    private readonly IInstallerRepair? _installerRepair;
    private readonly string _currentVersion;
    private readonly TimeSpan _healthGateTimeout;
    private readonly TimeSpan _installerCompletionTimeout;
    private readonly TimeSpan _pollInterval;

    public UpdateOutcomeCheckService(
        UpdateMarkerStore store, StartupState startup, IConfiguration configuration,
        ILogger<UpdateOutcomeCheckService> logger, IUpdateOutcomeReporter? reporter = null,
        IPosRelauncher? relauncher = null, IInstallerRepair? installerRepair = null)
    {
        _store            = store;
        _startup          = startup;
        _logger           = logger;
        // Falling back to a concrete reporter keeps _reporter non-null, so ReportSafeAsync needs
        // no null check.
        _reporter         = reporter ?? new NullUpdateOutcomeReporter();
        _relauncher       = relauncher;
        _installerRepair  = installerRepair;
        // Resolved once per service instance; every later version comparison uses this value.
        _currentVersion   = UpdateMarkerStore.ResolveRunningVersion();
        var section       = configuration.GetSection("Security:Update");
        // Missing setting gives 120 s; out-of-range values are clamped, so 5 becomes 10 and 1000
        // becomes 600.
        var timeoutSec    = Math.Clamp(section.GetValue("HealthGateTimeoutSeconds", 120), 10, 600);
        _healthGateTimeout = TimeSpan.FromSeconds(timeoutSec);
        // Missing setting gives 300 s, clamped to 1..1800 s.
        var installerTimeoutSec = Math.Clamp(section.GetValue("InstallerCompletionTimeoutSeconds", 300), 1, 1800);
        _installerCompletionTimeout = TimeSpan.FromSeconds(installerTimeoutSec);
        // Fixed 2 s interval, shared by the Ready poll and the installer completion poll.
        _pollInterval     = TimeSpan.FromSeconds(2);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        UpdateMarker? marker;
        try
        {
            // A read failure skips the whole check and leaves any marker in place.
            marker = _store.TryRead();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "LC_UPDATE_MARKER_READ_FAILED Güncelleme işareti okunamadı; sağlık denetimi atlandı.");
            return;
        }

        // No marker means no update is pending.
        if (marker == null)
            return;

        // Case-insensitive, so "1.2.0-RC" and "1.2.0-rc" count as the target version.
        if (string.Equals(_currentVersion, marker.ToVersion, StringComparison.OrdinalIgnoreCase))
        {
            await EvaluateTargetVersionAsync(marker, stoppingToken).ConfigureAwait(false);
            return;
        }

        // Yeni sürüm başlamadı: eski sürüm LocalCore'u yeniden başlattı.
        if (string.Equals(_currentVersion, marker.FromVersion, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "LC_UPDATE_INTERRUPTED updateFrom={FromVersion} updateTo={ToVersion} runningVersion={Current} startedUtc={StartedUtc} detail=installer_never_completed",
                marker.FromVersion, marker.ToVersion, _currentVersion, marker.StartedUtc);
            TryWriteResult(marker, "interrupted", "installer_never_completed");
            await ReportSafeAsync(
                marker, "FAILED", "UPDATE_INTERRUPTED", "installer_never_completed", stoppingToken).ConfigureAwait(false);
            TryDeleteMarker();
            return;
        }

        // The running version matches neither side, so the marker is dropped without a result file
        // or report.
        _logger.LogWarning(
            "LC_UPDATE_INTERRUPTED updateFrom={FromVersion} updateTo={ToVersion} runningVersion={Current} detail=running_version_unrelated_to_marker",
            marker.FromVersion, marker.ToVersion, _currentVersion);
        TryDeleteMarker();
    }

    /// <summary>
    /// A delete failure is only logged; the marker stays and ExecuteAsync reads it again on a later
    /// start.
    /// </summary>
    private void TryDeleteMarker()
    {
        try
        {
            _store.Delete();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "LC_UPDATE_MARKER_DELETE_FAILED Güncelleme işareti silinemedi; bir sonraki açılışta yeniden değerlendirilecek.");
        }
    }

    /// <summary>
    /// Çalışan sürüm işaretteki ToVersion ile aynı: yeni binary yükleme/migration/Ready
    /// aşamalarını geçiyor. Startup terminal duruma ulaşana kadar izlenir; Ready →
    /// installer tamamlanmışsa success, Fatal → unhealthy, yapılandırılan süre içinde
    /// terminal state'e gelinmezse de unhealthy.
    /// </summary>
    private async Task EvaluateTargetVersionAsync(UpdateMarker marker, CancellationToken stoppingToken)
    {
        // This deadline bounds only the wait for Ready or Fatal. The installer wait after Ready
        // has its own timeout, so with defaults the total can reach about 120 s + 300 s.
        var deadline = DateTimeOffset.UtcNow + _healthGateTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            var phase = _startup.Phase;
            if (phase == StartupPhase.Ready)
            {
                // Başlangıçta Ready görülmüş olabilir; installer yine de tamamlanmamış olabilir.
                var installerCompleted = await WaitForInstallerCompletionAsync(marker, stoppingToken)
                    .ConfigureAwait(false);
                // False means either the installer timeout or shutdown; the token tells the two
                // apart.
                if (!installerCompleted)
                {
                    // On shutdown the marker is kept unchanged so the next start repeats the
                    // evaluation.
                    if (stoppingToken.IsCancellationRequested)
                    {
                        _logger.LogInformation(
                            "LC_UPDATE_HEALTHGATE_ABORTED updateTo={ToVersion} detail=shutdown_before_installer_completed; işaret korunuyor.",
                            marker.ToVersion);
                        return;
                    }

                    // Order: RecordUnhealthy writes the result and rewrites the marker as
                    // unhealthy, then repair runs, then the report, then the relaunch. The marker
                    // is not deleted on this path.
                    RecordUnhealthy(marker, "installer_not_completed", null);
                    // Yarım kurulum onarımı denenir.
                    await RepairInstallerLeftoversAsync(stoppingToken).ConfigureAwait(false);
                    await ReportSafeAsync(
                        marker, "FAILED", "UPDATE_INSTALLER_INCOMPLETE",
                        "installer_not_completed", stoppingToken).ConfigureAwait(false);
                    _relauncher?.TryRelaunch("update_installer_incomplete");
                    return;
                }

                var durationMs = DurationMs(marker.StartedUtc);
                _logger.LogInformation(
                    "LC_UPDATE_SUCCESS updateFrom={FromVersion} updateTo={ToVersion} durationMs={DurationMs} detail=reached_ready",
                    marker.FromVersion, marker.ToVersion, durationMs);
                // Success path: the result is written and the marker deleted before the outcome is
                // reported and a relaunch is requested.
                TryWriteResult(marker, "success", "reached_ready");
                TryDeleteMarker();
                await ReportSafeAsync(
                    marker, "SUCCEEDED", null,
                    $"reached_ready durationMs={durationMs}", stoppingToken).ConfigureAwait(false);
                _relauncher?.TryRelaunch("update_success");
                return;
            }

            // Fatal reports failure without running repair or requesting a relaunch.
            if (phase == StartupPhase.Fatal)
            {
                RecordUnhealthy(marker, "startup_fatal", _startup.Detail);
                await ReportSafeAsync(
                    marker, "FAILED", "UPDATE_UNHEALTHY", "startup_fatal", stoppingToken).ConfigureAwait(false);
                return;
            }

            try
            {
                // Cancellation during the wait returns without writing anything, keeping the
                // marker.
                await Task.Delay(_pollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation(
                    "LC_UPDATE_HEALTHGATE_ABORTED updateTo={ToVersion} detail=shutdown_before_ready; işaret korunuyor.",
                    marker.ToVersion);
                return;
            }
        }

        // Reached only when the deadline passes before Ready or Fatal is seen.
        RecordUnhealthy(marker, "not_ready_within_timeout", _startup.Detail);
        await ReportSafeAsync(
            marker, "FAILED", "UPDATE_UNHEALTHY", "not_ready_within_timeout", stoppingToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Installer'ın tamamlanma kaydını bekler. Süre dolarsa ya da kapanış başlarsa false döner.
    /// CompletedUtc, marker.StartedUtc'ye göre 2 dk saat sapması toleransıyla doğrulanır.
    /// </summary>
    private async Task<bool> WaitForInstallerCompletionAsync(UpdateMarker marker, CancellationToken stoppingToken)
    {
        var deadline = DateTimeOffset.UtcNow + _installerCompletionTimeout;
        while (true)
        {
            var completion = _store.TryReadInstallCompletion();
            // A record counts only if its version equals ToVersion and it is not older than
            // StartedUtc minus the tolerance. This rejects a leftover record from an earlier
            // install.
            if (completion != null
                && string.Equals(completion.Version, marker.ToVersion, StringComparison.OrdinalIgnoreCase)
                && completion.CompletedUtc >= marker.StartedUtc - CompletionClockTolerance)
            {
                return true;
            }

            // The record is checked before the deadline test, so one found on the final poll still
            // counts.
            if (DateTimeOffset.UtcNow >= deadline)
            {
                // Yeni sürüm Ready ama installer bitmedi: yarım kurulum.
                _logger.LogError(
                    "LC_UPDATE_INSTALLER_INCOMPLETE updateTo={ToVersion} waitedSec={Waited} completionFile={Found} completionVersion={CompletionVersion} completionUtc={CompletionUtc} — yeni sürüm çalışıyor ama installer bitmedi (asılı/yarıda kaldı); watchdog/Patron/kısayol adımları eksik olabilir.",
                    marker.ToVersion, (int)_installerCompletionTimeout.TotalSeconds,
                    completion != null,
                    completion?.Version ?? "(none)",
                    completion?.CompletedUtc.ToString("o") ?? "(none)");
                return false;
            }

            try
            {
                await Task.Delay(_pollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The caller checks the token to separate this case from a timeout.
                return false; // kapanış sırasında: marker korunur, bir sonraki açılışta tekrar bakılır
            }
        }
    }

    /// <summary>
    /// Yarım kurulum onarımını arka planda çalıştırır; hatalar yalnız loglanır.
    /// </summary>
    private async Task RepairInstallerLeftoversAsync(CancellationToken ct)
    {
        if (_installerRepair == null) return;
        try
        {
            // Task.Run moves the synchronous Repair call off the caller. The token only stops it
            // from starting if cancellation has already been requested.
            await Task.Run(() => _installerRepair.Repair("installer_not_completed"), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "LC_UPDATE_INSTALLER_REPAIR_ERROR Yarım kurulum onarımı tamamlanamadı.");
        }
        catch (OperationCanceledException) { /* kapanışta yok sayılır */ }
    }

    /// <summary>
    /// The result is stamped with the current time. Only I/O and access errors are swallowed; any
    /// other exception reaches the caller.
    /// </summary>
    private void TryWriteResult(UpdateMarker marker, string outcome, string detail)
    {
        try
        {
            _store.WriteResult(new UpdateResult(
                marker.FromVersion, marker.ToVersion, outcome, detail, DateTimeOffset.UtcNow, marker.CommandId));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex,
                "LC_UPDATE_RESULT_WRITE_FAILED outcome={Outcome}", outcome);
        }
    }

    private async Task ReportSafeAsync(
        UpdateMarker marker, string status, string? reasonCode, string? detail, CancellationToken ct)
    {
        // Without a CommandId there is nothing to report against; otherwise the pattern binds its
        // non-null value.
        if (marker.CommandId is not { } commandId)
            return;
        try
        {
            await _reporter.ReportUpdateOutcomeAsync(commandId, status, reasonCode, detail, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex,
                "Güncelleme sonucu sunucuya bildirilemedi (commandId={CommandId}, status={Status}).",
                commandId, status);
        }
    }

    /// <summary>
    /// Writes an unhealthy result, logs it, and rewrites the marker with outcome fields. The
    /// marker's last-known-good installer is used when present; otherwise the store looks one up
    /// from FromVersion and InstallerPath.
    /// </summary>
    private void RecordUnhealthy(UpdateMarker marker, string detail, string? startupDetail)
    {
        var durationMs = DurationMs(marker.StartedUtc);
        TryWriteResult(marker, "unhealthy", detail);
        var lastKnownGood = marker.LastKnownGoodInstaller
                            ?? _store.FindLastKnownGoodInstaller(marker.FromVersion, marker.InstallerPath);
        _logger.LogError(
            "LC_UPDATE_UNHEALTHY updateFrom={FromVersion} updateTo={ToVersion} durationMs={DurationMs} phase={Phase} detail={Detail} startupDetail={StartupDetail} lastKnownGoodInstaller={LastKnownGood}",
            marker.FromVersion, marker.ToVersion, durationMs,
            _startup.PhaseCode, detail, startupDetail ?? "(none)", lastKnownGood ?? "(none)");
        try
        {
            // The with-expression keeps every other marker field, so FromVersion, ToVersion and
            // CommandId survive for the next start.
            _store.Write(marker with
            {
                Phase = "unhealthy",
                Outcome = "unhealthy",
                OutcomeDetail = detail,
                OutcomeUtc = DateTimeOffset.UtcNow,
                LastKnownGoodInstaller = lastKnownGood
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LC_UPDATE_UNHEALTHY işareti güncellenemedi (sonuç yine de loglandı).");
        }
    }

    private static long DurationMs(DateTimeOffset startedUtc)
    {
        var ms = (long)(DateTimeOffset.UtcNow - startedUtc).TotalMilliseconds;
        // Clamps to 0 when the clock reads earlier than StartedUtc, so durations are never
        // negative.
        return ms < 0 ? 0 : ms;
    }
}
