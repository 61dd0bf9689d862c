/*
 * Runs a background loop that checks the tenant's default fiscal device at intervals, after
 * startup readiness succeeds and a tenant is configured. Each round loads the profile and skips it
 * when the device is busy. Otherwise it probes the device under an exclusive lock and keeps an
 * in-memory count of consecutive failures for each profile. A degraded status is written to
 * fiscal_device_profiles only once that count reaches the threshold, and state changes are
 * optionally forwarded to the compliance service. The single FiscalHealthLogCadence instance
 * decides how often warnings are logged, and each round returns the delay before the next one.
 */
using System.Collections.Concurrent;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Infrastructure.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed class FiscalHealthCheckHostedService : BackgroundService
{
    /// <summary>
    /// Both optional dependencies default to null; a null compliance service disables transition
    /// forwarding.
    /// </summary>
    private readonly StartupState? _startup;
    private readonly Compliance.FiscalComplianceService? _compliance;

    public FiscalHealthCheckHostedService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IFiscalDeviceFactory deviceFactory,
        IFiscalSecretProtector protector,
        FiscalDeviceActivityGate deviceActivity,
        IConfiguration config,
        TimeProvider clock,
        ILogger<FiscalHealthCheckHostedService> log,
        StartupState? startup = null,
        Compliance.FiscalComplianceService? compliance = null)
    {
        _startup = startup;
        _compliance = compliance;
        _factory = factory; _dialect = dialect; _deviceFactory = deviceFactory; _protector = protector;
        _deviceActivity = deviceActivity;
        _config = config; _clock = clock; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // A false result ends ExecuteAsync, so no round ever runs in this process.
        var started = await StartupReadiness.WaitAsync(_startup, null, _log, "mali cihaz sağlık kontrolü", ct);
        if (!started)
        {
            return;
        }

        var tenantId = _config["Terminal:TenantId"];
        // A blank tenant or the literal "UNKNOWN" also ends the service for good, since the loop
        // below is never entered.
        if (string.IsNullOrWhiteSpace(tenantId) || tenantId == "UNKNOWN")
        {
            _log.LogInformation("Mali cihaz sağlık kontrolü atlandı: Terminal:TenantId yapılandırılmamış.");
            return;
        }

        var intervalMin = _config.GetValue("Fiscal:HealthCheckIntervalMinutes", 5);
        // Defaults to 5 minutes; zero or negative settings are raised to 1 minute.
        var interval = TimeSpan.FromMinutes(Math.Max(1, intervalMin));

        var retrySeconds = _config.GetValue("Fiscal:HealthCheckRetrySeconds", 15);
        // Defaults to 15 seconds and is clamped to 3–120; for example, a setting of 1 gives 3 s
        // and 300 gives 120 s.
        var retryInterval = TimeSpan.FromSeconds(Math.Clamp(retrySeconds, 3, 120));

        // At least 1, so with a setting of 0 the very first failure is already treated as
        // confirmed.
        var threshold = Math.Max(1,
            _config.GetValue("Fiscal:HealthUnreachableThreshold", 3));

        while (!ct.IsCancellationRequested)
        {
            // If the round throws, the normal interval is kept, so an unexpected error does not
            // trigger an immediate re-run.
            var nextDelay = interval;
            try
            {
                // Cancellation is excluded from the filter below and propagates out of
                // ExecuteAsync; any other exception is only logged and the loop continues.
                nextDelay = await CheckDefaultProfileAsync(tenantId, threshold, interval, retryInterval, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Mali cihaz sağlık kontrolü sırasında beklenmeyen hata.");
            }

            // A cancelled delay exits the loop.
            try { await Task.Delay(nextDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Tek bir tur: varsayılan profili bul, cihazı yokla, sürücünün hata kodunu
    /// <see cref="FiscalHealthLogCadence"/> üzerinden rozet sınıfına eşleyip
    /// log/persist et. Normalde <paramref name="interval"/> döner; cihaz meşgulse veya
    /// hata eşiğe ulaşmadıysa <paramref name="retryInterval"/> ile erken bakar.
    /// </summary>
    internal async Task<TimeSpan> CheckDefaultProfileAsync(
        string tenantId, int threshold, TimeSpan interval, TimeSpan retryInterval, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Only an enabled, non-deleted default profile for this tenant qualifies. With no such row
        // the result is null.
        var profile = await conn.QuerySingleOrDefaultAsync<FiscalDeviceProfileRow>(new CommandDefinition(
            FiscalDeviceProfileSql.SelectSql(_dialect) +
            " WHERE tenant_id=@TenantId AND is_default=1 AND enabled=1 AND deleted_at IS NULL LIMIT 1",
            new { TenantId = tenantId }, cancellationToken: ct));
        // No profile, or the mock provider, means no probe and no database write, and the round
        // waits the normal interval.
        if (profile == null || profile.Provider == "mock-fiscal")
            return interval;

        // Cihaz meşgulse cihaza hiç dokunmadan bu turu atla; mevcut rozet korunur.
        if (_deviceActivity.IsBusy(profile.Id))
            return SkipBusyTour(profile.Id, retryInterval);

        // The stored key is decrypted only when present; otherwise the device is created with a
        // null key.
        var apiKey = profile.ApiKeyEncrypted == null ? null : _protector.Unprotect(profile.ApiKeyEncrypted);
        var device = _deviceFactory.Create(profile, apiKey);
        FiscalResult<HealthStatus> health;
        // Yoklama cihaz üzerinde tekil kilit altında yapılır; kilit alınamazsa tur atlanır.
        using (var exclusive = await _deviceActivity.TryAcquireExclusiveAsync(profile.Id, TimeSpan.Zero, ct))
        {
            // A zero wait means the lock is tried once. If another holder has it, the round counts
            // as a busy skip just like the IsBusy check above.
            if (exclusive == null)
                return SkipBusyTour(profile.Id, retryInterval);
            // Recorded before the probe. This ends any busy-skip streak and becomes the reference
            // time for measuring future skip durations.
            _cadence.OnProbed(profile.Id, _clock.GetUtcNow());
            health = await device.HealthCheckAsync(ct);
        }
        // Taken after the probe returns, so the stored check time reflects when the result was
        // known.
        var now = _clock.GetUtcNow();
        if (health.IsSuccess)
        {
            // The previous count is read before the reset so the recovery log can report how many
            // failures preceded it.
            var priorFailures = _consecutiveFailures.TryGetValue(profile.Id, out var v) ? v : 0;
            _consecutiveFailures[profile.Id] = 0;
            // Returns a duration only when the outage was announced, meaning the threshold was
            // reached. Recovery from failures that stayed below the threshold logs nothing.
            if (_cadence.OnSuccess(profile.Id, now) is { } outageDuration)
                _log.LogInformation(
                    "Varsayılan mali cihaz ({Provider}) sağlık düzeldi (kesinti süre={Duration}, art arda {Failures} başarısız).",
                    profile.Provider, LifecycleMonitorWorker.Duration(outageDuration), priorFailures);
            // Success clears the masked error text along with setting the badge.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE fiscal_device_profiles SET last_health_status='Healthy', last_health_check_at=@Now, last_error_masked=NULL WHERE id=@Id",
                new { Id = profile.Id, Now = now }, cancellationToken: ct));
            // profile.LastHealthStatus still holds the value read at the start of the round, so
            // the compliance service receives both the old and the new status.
            await RecordComplianceTransitionAsync(tenantId, profile, "Healthy", ct);
        }
        else
        {
            // Starts at 1 and increments afterwards. With a threshold of 3, failures 1 and 2 take
            // the early-retry path and failure 3 is confirmed.
            var failures = _consecutiveFailures.AddOrUpdate(profile.Id, 1, (_, n) => n + 1);
            var code = health.Error.Code;
            // Called on every failure, including those below the threshold, so the outage start
            // time is the first failure rather than the confirming one.
            var decision = _cadence.OnFailure(profile.Id, code, failures, threshold, now);

            // Tek geçici aksama bozulma sayılmaz: eşiğe ulaşılana dek rozet korunur,
            // yalnızca kontrol zamanı yazılır ve tur erken tekrarlanır.
            if (failures < threshold)
            {
                _log.LogDebug(
                    "Mali cihaz ({Provider}) geçici sağlık hatası: {Code} ({Failures}/{Threshold}) — rozet korunuyor.",
                    profile.Provider, code, failures, threshold);
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE fiscal_device_profiles SET last_health_check_at=@Now WHERE id=@Id",
                    new { Id = profile.Id, Now = now }, cancellationToken: ct));
                // Below the threshold the badge and masked error stay as they were, nothing goes
                // to compliance, and the round repeats after the short retry interval.
                return retryInterval;
            }

            // Rozet sınıfı hata kodundan tek noktada seçilir.
            var status = FiscalHealthLogCadence.StatusFor(code);

            // Log sıklığı kadans politikasına göre seyreltilir; persist edilen rozet etkilenmez.
            LogConfirmedFailure(profile.Provider, code, status, failures, decision);

            // Whatever the log decision, each confirmed failure overwrites the status, check time
            // and masked error.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE fiscal_device_profiles SET last_health_status=@Status, last_health_check_at=@Now, last_error_masked=@Err WHERE id=@Id",
                new
                {
                    Id = profile.Id,
                    Status = status,
                    Now = now,
                    Err = health.Error.TechnicalDetailMasked
                }, cancellationToken: ct));
            await RecordComplianceTransitionAsync(tenantId, profile, status, ct);
        }
        // Both success and confirmed failure return the normal interval.
        return interval;
    }

    /// <summary>
    /// Kalıcı sağlık hatası ilk defa görüldüğünde veya hata kodu her değiştiğinde bir uyarı satırı;
    /// hatanın sürdüğü turlarda seyrek "hâlâ başarısız" satırı. Aynı kod ve
    /// <see cref="FiscalHealthLogCadence.SummaryInterval"/> altındaysa yalnızca Debug satırı yazılır.
    /// </summary>
    private void LogConfirmedFailure(string provider, string code, string status,
        int failures, FailureLog decision)
    {
        // The duration is formatted once and shared by all branches.
        var duration = LifecycleMonitorWorker.Duration(decision.Duration);
        switch (decision.Kind)
        {
            case FailureLogKind.FirstWarning:
                _log.LogWarning(
                    "Varsayılan mali cihaz ({Provider}) sağlık kontrolü başarısız: {Code} durum={Status} (art arda {Failures} kez).",
                    provider, code, status, failures);
                break;
            case FailureLogKind.CodeChanged:
                _log.LogWarning(
                    "Varsayılan mali cihaz ({Provider}) sağlık hatası değişti: {PreviousCode} → {Code} durum={Status} (art arda {Failures} kez, süre={Duration}).",
                    provider, decision.PreviousCode, code, status, failures, duration);
                break;
            case FailureLogKind.Summary:
                _log.LogWarning(
                    "Varsayılan mali cihaz ({Provider}) sağlık kontrolü hâlâ başarısız: {Code} durum={Status} (art arda {Failures} kez, süre={Duration}).",
                    provider, code, status, failures, duration);
                break;
            default:
                // Only Quiet reaches this branch in practice, because the caller returns before
                // logging while failures are below the threshold.
                _log.LogDebug(
                    "Varsayılan mali cihaz ({Provider}) sağlık kontrolü başarısız (sürüyor): {Code} durum={Status} (art arda {Failures} kez, süre={Duration}).",
                    provider, code, status, failures, duration);
                break;
        }
    }

    /// <summary>Sağlık durumu geçişini, yapılandırılmışsa uyum servisine iletir.</summary>
    private async Task RecordComplianceTransitionAsync(string tenantId, FiscalDeviceProfileRow profile, string currentStatus, CancellationToken ct)
    {
        // Forwarding is skipped when no compliance service was injected or Terminal:Id is blank.
        if (_compliance is null) return;
        var deviceId = _config["Terminal:Id"];
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        await _compliance.RecordDeviceHealthTransitionAsync(
            tenantId, deviceId, profile.Id, profile.Provider, profile.LastHealthStatus, currentStatus, ct);
    }

    private readonly Data.IDbConnectionFactory _factory;
    private readonly Data.SqlDialect _dialect;
    private readonly IFiscalDeviceFactory _deviceFactory;
    private readonly IFiscalSecretProtector _protector;
    private readonly FiscalDeviceActivityGate _deviceActivity;
    private readonly IConfiguration _config;
    private readonly TimeProvider _clock;
    private readonly ILogger<FiscalHealthCheckHostedService> _log;

    /// <summary>
    /// Counts live only in memory, so a restart resets every profile to zero failures.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _consecutiveFailures = new(StringComparer.Ordinal);

    // Log sıklığı ve hata kodu politikası; süreç ömrü boyunca tutulur.
    private readonly FiscalHealthLogCadence _cadence = new();

    /// <summary>Meşgul cihaz nedeniyle atlanan tur: kadans politikasına göre uyarı veya debug satırı yazar.</summary>
    private TimeSpan SkipBusyTour(string profileId, TimeSpan retryInterval)
    {
        // The cadence decides whether this skip warrants a warning, based on how many rounds and
        // how long the device has been skipped.
        var skipped = _cadence.OnSkipped(profileId, _clock.GetUtcNow());
        if (skipped.Warn)
            _log.LogWarning("LC_FISCAL_HEALTH_SKIPPED: profil={Profile} tur={Tours} süre={Duration}",
                profileId, skipped.Tours, LifecycleMonitorWorker.Duration(skipped.Duration));
        else
            _log.LogDebug("mali sağlık: cihaz meşgul, tur atlandı profil={Profile}", profileId);
        // A busy device is rechecked after the short retry interval instead of waiting a full
        // round.
        return retryInterval;
    }
}
