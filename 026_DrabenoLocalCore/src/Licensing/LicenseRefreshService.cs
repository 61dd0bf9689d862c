/*
 * Brings the stored license state for this installation up to date, either by asking the license
 * provider or by applying a provider result passed in from outside. RefreshOnceAsync lets only one
 * refresh run at a time and can hand back the result of a run that began after the caller asked.
 * RefreshCoreAsync first checks for a clock rollback, then calls the provider, and on a provider
 * exception saves only fresh timestamps. Both the refresh path and ApplyProviderResultAsync end in
 * ApplyCoreAsync, which adopts a signed document only when it verifies, then saves the state and
 * logs any status change.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

public sealed class LicenseRefreshService : ILicenseRefreshService
{
    private readonly IInstallationIdentityService _identity;
    private readonly ILicenseRepository _repo;
    private readonly ILicenseEvaluationService _evaluationService;
    private readonly ILicenseProvider _provider;
    private readonly ILicenseDocumentVerifier _verifier;
    private readonly TimeProvider _clock;
    private readonly IMonotonicClock _monotonic;
    private readonly LicensingOptions _options;
    private readonly ILogger<LicenseRefreshService> _logger;

    public LicenseRefreshService(
        IInstallationIdentityService identity,
        ILicenseRepository repo,
        ILicenseEvaluationService evaluationService,
        ILicenseProvider provider,
        ILicenseDocumentVerifier verifier,
        TimeProvider clock,
        IMonotonicClock monotonic,
        LicensingOptions options,
        ILogger<LicenseRefreshService> logger)
    {
        _identity = identity;
        _repo = repo;
        _evaluationService = evaluationService;
        _provider = provider;
        _verifier = verifier;
        _clock = clock;
        _monotonic = monotonic;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// A single-slot gate shared by every RefreshOnceAsync call, so refreshes run one after another
    /// and never overlap.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Holds the Stopwatch tick at which the last completed run began. It starts at long.MinValue,
    /// so the first caller can never reuse a result.
    /// </summary>
    private long _lastCompletedRunStartedAt = long.MinValue;
    /// <summary>
    /// Holds the result of the last completed run, which may be null when no state was stored.
    /// </summary>
    private LocalLicenseStateRecord? _lastCompletedRunResult;

    public async Task<LocalLicenseStateRecord?> RefreshOnceAsync(CancellationToken ct)
    {
        // The timestamp is taken before waiting on the gate. Suppose a caller asks at tick 10 and
        // another run starts at tick 12 while this caller waits: since 12 > 10, it gets that run's
        // result. A run that started at tick 5 is not reused, because it began before the request.
        var requestedAt = Stopwatch.GetTimestamp();
        await _refreshGate.WaitAsync(ct);
        try
        {
            // Bu çağrının istek anından SONRA başlamış ve tamamlanmış bir çalışma varsa
            // sonucunu tekrar kullan, ikinci bir yenileme yapma.
            if (_lastCompletedRunStartedAt > requestedAt) return _lastCompletedRunResult;
            var startedAt = Stopwatch.GetTimestamp();
            var result = await RefreshCoreAsync(ct);
            _lastCompletedRunResult = result;
            // These fields are set only after RefreshCoreAsync returns. If it throws, they keep
            // their old values and the next caller runs a fresh refresh.
            _lastCompletedRunStartedAt = startedAt;
            return result;
        }
        finally
        {
            // Releasing in finally frees the gate even when the refresh throws or is cancelled.
            _refreshGate.Release();
        }
    }

    private async Task<LocalLicenseStateRecord?> RefreshCoreAsync(CancellationToken ct)
    {
        var installation = await _identity.EnsureInstallationAsync(ct);
        var state = await _repo.GetStateAsync(installation.InstallationId, ct);
        // When no state is stored there is nothing to refresh, so nothing is saved and null is
        // returned.
        if (state is null) return null;

        var now = _clock.GetUtcNow();
        var rollbackTolerance = TimeSpan.FromMinutes(_options.ClockRollbackToleranceMinutes);
        // The high-water mark is the latest of the stored highest time, now and the monotonic
        // floor. For example, stored 10:05, now 10:00 and floor 10:02 give 10:05.
        var hwm = Max(Max(state.HighestObservedUtc ?? now, now), _monotonic.MonotonicFloorUtc);

        // The rollback check runs before the provider is contacted, and only when a last known
        // local time exists.
        if (state.LastKnownLocalTimeUtc is { } lastKnown
            && _evaluationService.IsClockRollback(lastKnown, now, rollbackTolerance))
        {
            // A state that is already Suspended is returned unchanged, with no save and no new
            // event, so repeated refreshes during a rollback do not log the same event again.
            if (state.Status != LicenseStatus.Suspended)
            {
                var suspended = state with
                {
                    Status = LicenseStatus.Suspended,
                    LastKnownLocalTimeUtc = now,
                    HighestObservedUtc = hwm,
                    UpdatedAtUtc = now
                };
                var savedSusp = await _repo.SaveAsync(suspended, ct);
                await _repo.InsertEventAsync(installation.InstallationId, "ClockRollbackDetected",
                    state.Status.ToString(), "Suspended", "LICENSE_CLOCK_ROLLBACK_DETECTED",
                    $"Sistem saati geri alındı: son bilinen={lastKnown:O}, şimdi={now:O}.", null, "system", now, ct);
                _logger.LogWarning("Saat geri alma tespit edildi (installation_id={InstallationId}): SUSPENDED.", installation.InstallationId);
                return savedSusp;
            }
            return state;
        }

        // Any exception from the provider keeps the current status and document. Only the local
        // time, the high-water mark and the update time are saved, and LastProviderCheckAtUtc is
        // left as it was.
        LicenseProviderResult providerResult;
        try
        {
            providerResult = await _provider.RefreshLicenseAsync(installation.InstallationId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Lisans sağlayıcısına ulaşılamadı; son geçerli yerel durum kullanılıyor.");
            var saved = await _repo.SaveAsync(state with
            {
                LastKnownLocalTimeUtc = now,
                HighestObservedUtc = hwm,
                UpdatedAtUtc = now
            }, ct);
            return saved;
        }

        return await ApplyCoreAsync(installation, state, providerResult, now, hwm, ct);
    }

    /// <summary>
    /// This entry point takes a result that was obtained elsewhere. Unlike RefreshCoreAsync, it
    /// makes no rollback check, and it drops a result without a signed document before reading or
    /// saving any state.
    /// </summary>
    public async Task<LocalLicenseStateRecord?> ApplyProviderResultAsync(LicenseProviderResult providerResult, CancellationToken ct)
    {
        // İmzalı belge taşımayan sonuç uygulanmadan yoksayılır.
        if (providerResult is null
            || !providerResult.Success
            || providerResult.SignedDocumentJson is null
            || providerResult.SignedDocumentSignature is null)
        {
            return null;
        }

        var installation = await _identity.EnsureInstallationAsync(ct);
        var state = await _repo.GetStateAsync(installation.InstallationId, ct);
        if (state is null) return null;

        var now = _clock.GetUtcNow();
        var hwm = Max(Max(state.HighestObservedUtc ?? now, now), _monotonic.MonotonicFloorUtc);

        return await ApplyCoreAsync(installation, state, providerResult, now, hwm, ct);
    }

    private async Task<LocalLicenseStateRecord?> ApplyCoreAsync(
        InstallationRecord installation,
        LocalLicenseStateRecord state,
        LicenseProviderResult providerResult,
        DateTimeOffset now,
        DateTimeOffset hwm,
        CancellationToken ct)
    {
        // The timestamps are stamped up front, so the state is saved with a new check time even
        // when the result is unsuccessful or fails verification.
        var merged = state with
        {
            LastProviderCheckAtUtc = now,
            LastKnownLocalTimeUtc = now,
            HighestObservedUtc = hwm,
            UpdatedAtUtc = now
        };

        if (providerResult is not null
            && providerResult.Success
            && providerResult.SignedDocumentJson is not null
            && providerResult.SignedDocumentSignature is not null)
        {
            // When the result carries a KeyId, VerifyEnvelope checks it against that key.
            // Otherwise Verify is used. Both receive the installation id, the stored document
            // version and now.
            var verification = providerResult.KeyId is { } incomingKeyId
                ? _verifier.VerifyEnvelope(providerResult.SignedDocumentJson, providerResult.SignedDocumentSignature, incomingKeyId, installation.InstallationId, state.LicenseDocumentVersion, now)
                : _verifier.Verify(providerResult.SignedDocumentJson, providerResult.SignedDocumentSignature, installation.InstallationId, state.LicenseDocumentVersion, now);
            if (verification.IsValid && verification.Payload is { } payload)
            {
                // Schema v1 belgesi (modules yok) → grandfather modülleri izlenir.
                if (Modules.ModuleEntitlementResolver.IsLegacyDocument(payload))
                {
                    await _repo.InsertEventAsync(
                        installation.InstallationId, "LicenseLegacyDocumentUsed",
                        state.Status.ToString(), payload.Status, "LICENSE_LEGACY_USED",
                        "Lisans belgesi schema v1 (modules[] yok) — grandfather modül kümesi kullanılıyor.",
                        null, "system", now, ct);
                }
                // Status text is matched without regard to case. Text that names no LicenseStatus
                // makes Enum.Parse throw, and then nothing is saved.
                var newStatus = Enum.Parse<LicenseStatus>(payload.Status, ignoreCase: true);
                merged = merged with
                {
                    Status = newStatus,
                    Source = "Http",
                    LicenseStartedAtUtc = payload.LicenseStartsAt,
                    LicenseEndsAtUtc = payload.LicenseEndsAt,
                    GraceEndsAtUtc = payload.GraceEndsAt,
                    OfflineAllowedUntilUtc = payload.OfflineAllowedUntilUtc ?? state.OfflineAllowedUntilUtc,
                    IsPerpetual = payload.IsPerpetual,
                    LicenseDocumentJson = providerResult.SignedDocumentJson,
                    LicenseDocumentSignature = providerResult.SignedDocumentSignature,
                    LicenseDocumentVersion = payload.DocumentVersion,
                    LastSuccessfulValidationAtUtc = now,
                    FirstValidationCompleted = true,
                    OfflineRestrictedAfterUtc = payload.OfflineRestrictedAfterUtc,
                    LastKnownServerTimeUtc = payload.ServerTime ?? now
                };
                // The monotonic clock is anchored to the server time, or to local now when the
                // payload has no server time.
                _monotonic.Anchor(payload.ServerTime ?? now);
            }
            else
            {
                // A rejected document leaves merged with the previous status and document, so only
                // the timestamps change.
                _logger.LogError("Geçersiz lisans belgesi reddedildi: {ReasonCode}", verification.ReasonCode);
                await _repo.InsertEventAsync(
                    installation.InstallationId, "LicenseDocumentRejected",
                    state.Status.ToString(), state.Status.ToString(), verification.ReasonCode,
                    "Sunucudan alınan lisans belgesi doğrulanamadı.", null, "system", now, ct);
            }
        }

        var saved = await _repo.SaveAsync(merged, ct);
        // The status saved is compared with the status read at the start. The event's reason code
        // comes from evaluating the saved state at now.
        if (saved.Status != state.Status)
        {
            await _repo.InsertEventAsync(installation.InstallationId, "LicenseStatusChanged",
                state.Status.ToString(), saved.Status.ToString(), _evaluationService.Evaluate(saved, now).ReasonCode,
                "Lisans yenileme sonrası durum değişti.", null, "system", now, ct);
        }
        return saved;
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
