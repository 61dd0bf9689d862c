/*
 * Handles cloud-sync directives that arrive with heartbeats, and builds the cloud-sync report that
 * is sent back on them. HandleAsync checks several things in order: whether the connection is
 * already live, whether the directive has expired, whether its base URL passes the allow-list, and
 * whether a backoff window is still open. Only after all of these does it call the activation
 * service. Real failures raise a counter that sets an exponential wait, while a local-not-ready
 * result neither counts as a failure nor delays the next attempt. While the connection is not
 * operational, CollectReportAsync reports the last activation error, which is held in an instance
 * field.
 */
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync;

public sealed class CloudSyncDirectiveHandler
{
    /// <summary>
    /// Floor of the retry delay; the first failure waits exactly this long.
    /// </summary>
    public static readonly TimeSpan MinBackoff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Cap on the retry delay; from the eighth consecutive failure on, the doubled value (640
    /// minutes) exceeds it and the cap is used instead.
    /// </summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(6);

    private readonly ICloudSyncRuntime _runtime;
    private readonly CloudActivationService _activation;
    private readonly OutboxSyncRepository? _outbox;
    private readonly IInstallationIdentityService _identity;
    private readonly IConfiguration _config;
    private readonly TimeProvider _clock;
    private readonly ILogger<CloudSyncDirectiveHandler> _log;
    private readonly StoreIdentityReader? _store;
    private readonly Drabeno.LocalCore.Bridge.BridgeState? _bridge;

    /// <summary>
    /// Counts failures since the last successful activation. Only RecordFailure raises it and only
    /// success resets it, so expired, disallowed-URL and local-not-ready outcomes leave it
    /// unchanged.
    /// </summary>
    private int _consecutiveFailures;
    /// <summary>
    /// MinValue means no wait is pending, so the backoff check in HandleAsync always passes.
    /// </summary>
    private DateTimeOffset _nextAttemptAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Last activation error text, reported as LastError in the heartbeat while the connection is
    /// not operational; cleared on success.
    /// </summary>
    private string? _lastActivationError;
    /// <summary>
    /// Code of the last local-not-ready warning written, so that repeats of the same code log only
    /// at debug level.
    /// </summary>
    private string? _lastNotReadyLogged;

    public CloudSyncDirectiveHandler(
        ICloudSyncRuntime runtime,
        CloudActivationService activation,
        IInstallationIdentityService identity,
        IConfiguration config,
        TimeProvider clock,
        ILogger<CloudSyncDirectiveHandler> log,
        OutboxSyncRepository? outbox = null,
        StoreIdentityReader? store = null,
        Drabeno.LocalCore.Bridge.BridgeState? bridge = null)
    {
        _runtime = runtime;
        _activation = activation;
        _identity = identity;
        _config = config;
        _clock = clock;
        _log = log;
        _outbox = outbox;
        _store = store;
        _bridge = bridge;
    }

    /// <summary>Bir sonraki aktivasyon denemesinin en erken zamanı.</summary>
    public DateTimeOffset NextAttemptAt => _nextAttemptAt;

    public int ConsecutiveFailures => _consecutiveFailures;

    /// <summary>1→5 dk, 2→10, 3→20… üst sınır <see cref="MaxBackoff"/> (6 sa). Saf — testlenebilir.</summary>
    public static TimeSpan BackoffFor(int consecutiveFailures)
    {
        // Zero or negative counts act as one, and the exponent stops at 16 so the power of two
        // stays small before the cap applies.
        var exp = Math.Clamp(consecutiveFailures, 1, 16);
        // Doubles from the floor: 4 failures give 5 × 2³ = 40 minutes, and 7 failures give 320
        // minutes.
        var minutes = MinBackoff.TotalMinutes * Math.Pow(2d, exp - 1);
        // The cap is applied in minutes, so 8 failures (640 minutes) return 6 hours.
        return TimeSpan.FromMinutes(Math.Min(minutes, MaxBackoff.TotalMinutes));
    }

    /// <summary>
    /// Returns an outcome rather than throwing, except when the caller's token is cancelled; a null
    /// directive means the heartbeat carried none.
    /// </summary>
    public async Task<CloudSyncDirectiveOutcome> HandleAsync(CloudSyncDirective? directive, CancellationToken ct)
    {
        if (directive is null) return CloudSyncDirectiveOutcome.None;

        try
        {
            // Idempotent: bulut bağlantısı zaten çalışıyorsa hiçbir iş yapma.
            if (IsOperational())
            {
                return CloudSyncDirectiveOutcome.AlreadyOperational;
            }

            // One timestamp serves the expiry check, the backoff check and the base of any new
            // backoff.
            var now = _clock.GetUtcNow();

            // Son kullanma — kodun geçerlilik penceresi bittiyse denemiyoruz.
            if (directive.ExpiresAtUtc is { } expiresAt && expiresAt <= now)
            {
                _log.LogWarning(
                    "Bulut yönergesi: aktivasyon kodunun süresi geçmiş ({ExpiresAt:o}); denenmedi.", expiresAt);
                return CloudSyncDirectiveOutcome.Expired;
            }

            // Kaynak sunucu güveni — açık izin listesi.
            var suffix = _config["CloudSync:AllowedBaseUrlSuffix"] ?? "pos-cloud.example";
            // A rejected URL records an error for the heartbeat but does not count as a failure or
            // start a backoff, so the same directive is rejected again each time with no delay.
            if (!StoreCommandExecutor.IsAllowedBaseUrl(directive.BaseUrl, suffix))
            {
                _lastActivationError = "BASE_URL_NOT_ALLOWED";
                _log.LogError(
                    "Bulut yönergesi reddedildi: adres izinli değil ({BaseUrl}; https + '{Suffix}' gerekli).",
                    directive.BaseUrl, suffix);
                return CloudSyncDirectiveOutcome.BaseUrlNotAllowed;
            }

            // Ardışık hatalardan sonra geri çekilme süresi dolmadan yeniden denenmez.
            if (now < _nextAttemptAt)
            {
                _log.LogDebug("Bulut yönergesi: önceki hata sonrası geri çekilme sürüyor ({Next:o}'a dek).", _nextAttemptAt);
                return CloudSyncDirectiveOutcome.BackingOff;
            }

            // Reached only when the connection is not operational, the directive is unexpired, the
            // URL is allowed and no backoff window is open.
            var outcome = await _activation.ActivateAsync(directive.BaseUrl, directive.ActivationCode, ct);

            if (outcome.Ok)
            {
                // Success clears all failure and logging state, so a later failure starts again
                // from the five-minute floor.
                _consecutiveFailures = 0;
                _nextAttemptAt = DateTimeOffset.MinValue;
                _lastActivationError = null;
                _lastNotReadyLogged = null;

                if (outcome.AlreadyOperational)
                {
                    // Yarış: bağlantı bu arada başka bir yoldan açılmış.
                    return CloudSyncDirectiveOutcome.AlreadyOperational;
                }

                _log.LogInformation(
                    "Bulut yönergesi: kasa buluta otomatik bağlandı ({BaseUrl}); senkron yeniden başlatmasız açılıyor.",
                    outcome.BaseUrl);
                return CloudSyncDirectiveOutcome.Activated;
            }

            // Local not-ready is a wait, not a failure: the counter and next attempt time stay as
            // they are, so the next heartbeat retries at once.
            if (outcome.LocalNotReady)
            {
                _lastActivationError = outcome.Code + ": " + outcome.Message;
                // Ordinal comparison on the code: a new or changed reason logs one warning, and
                // the same reason again drops to debug.
                if (!string.Equals(_lastNotReadyLogged, outcome.Code, StringComparison.Ordinal))
                {
                    _lastNotReadyLogged = outcome.Code;
                    _log.LogWarning(
                        "LC_CLOUD_LOCAL_NOT_READY: neden={Code} tenant={Tenant} terminal={Terminal}; bulut yönergesi buluta kayıt yapmadan bekletildi, sonraki heartbeat'te yeniden denenecek.",
                        outcome.Code, _config["Terminal:TenantId"], _config["Terminal:Id"]);
                }
                else
                {
                    _log.LogDebug("Bulut yönergesi: kasa hâlâ hazır değil ({Code}).", outcome.Code);
                }
                return CloudSyncDirectiveOutcome.LocalNotReady;
            }

            // Reset so that if the terminal later becomes not ready again, that is logged as a
            // warning.
            _lastNotReadyLogged = null;
            RecordFailure(now, outcome.Code + ": " + outcome.Message);
            return CloudSyncDirectiveOutcome.Failed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token propagates; a cancellation from any
            // other source falls through to the general handler and counts as a failure.
            throw;
        }
        catch (Exception ex)
        {
            // Unexpected errors take the same backoff path as failed activations, with the
            // exception type name and message as the error text.
            RecordFailure(_clock.GetUtcNow(), ex.GetType().Name + ": " + ex.Message);
            _log.LogError(ex, "Bulut yönergesi işlenemedi; heartbeat etkilenmedi, sonraki heartbeat'te yeniden denenecek.");
            return CloudSyncDirectiveOutcome.Failed;
        }
    }

    /// <summary>
    /// Increments before computing the wait, so the first failure yields BackoffFor(1), five
    /// minutes after now.
    /// </summary>
    private void RecordFailure(DateTimeOffset now, string error)
    {
        _consecutiveFailures++;
        var wait = BackoffFor(_consecutiveFailures);
        _nextAttemptAt = now + wait;
        _lastActivationError = error;
        _log.LogWarning(
            "Bulut yönergesi: otomatik aktivasyon başarısız ({Error}); {Wait} sonra yeniden denenecek (ardışık {Count}).",
            error, wait, _consecutiveFailures);
    }

    /// <summary>Bulut bağlantısı faal ve cihaz sırrı varsa true.</summary>
    private bool IsOperational()
    {
        var eff = _runtime.Current();
        // A live flag without a non-blank device secret is not treated as operational.
        return eff.IsOperational && !string.IsNullOrWhiteSpace(eff.DeviceSecret);
    }

    /// <summary>
    /// Heartbeat ile gönderilecek bulut senkron raporu. Okunamazsa null döner — heartbeat yine iletilir.
    /// <see cref="CloudSyncHeartbeat.Enabled"/> yalnız gerçek faal bağlantıda (base-url + cihaz sırrı) true'dur.
    /// </summary>
    public async Task<CloudSyncHeartbeat?> CollectReportAsync(CancellationToken ct)
    {
        try
        {
            var eff = _runtime.Current();
            // Base-url: trim + sondaki '/' yok.
            var baseUrl = string.IsNullOrWhiteSpace(eff.BaseUrl) ? null : eff.BaseUrl.Trim().TrimEnd('/');
            // Store and bridge are read before the operational check so both report shapes carry
            // them. ReadStoreAsync handles its own errors, so a store failure cannot null the
            // whole report.
            var store = await ReadStoreAsync(ct);
            var bridge = ReadBridge();

            // Same test as IsOperational, applied to the snapshot already read.
            if (!eff.IsOperational || string.IsNullOrWhiteSpace(eff.DeviceSecret))
            {
                // Bağlantı faal değil: son aktivasyon hatası bildirilir, Enabled false kalır.
                return new CloudSyncHeartbeat(
                    Enabled: false, BaseUrl: baseUrl, CloudInstallationId: null,
                    LastPushAtUtc: null, LastError: _lastActivationError,
                    StoreId: store?.StoreId, StoreName: store?.StoreName,
                    Bridge: bridge);
            }

            // An exception here is caught below and makes the whole report null.
            var install = await _identity.EnsureInstallationAsync(ct);
            DateTimeOffset? lastSuccess = null;
            string? lastError = null;
            // Without an outbox repository, push time and push error stay null.
            if (_outbox is not null)
            {
                var (last, error) = await _outbox.GetPushStatusAsync(ct);
                // Push time arrives as text; an unparseable value is reported as null rather than
                // failing the report.
                lastSuccess = ParseUtc(last);
                // TENANT_MISMATCH önekli hatalar sabit koda indirgenir.
                lastError = string.IsNullOrWhiteSpace(error) ? null
                    : error.StartsWith("TENANT_MISMATCH", StringComparison.Ordinal) ? "TENANT_MISMATCH"
                    : error;
            }

            // Yedek (fallback) kurulum kimliği gönderilmez.
            return new CloudSyncHeartbeat(
                Enabled: true, BaseUrl: baseUrl,
                CloudInstallationId: install.IsFallback ? null : install.InstallationId,
                LastPushAtUtc: lastSuccess, LastError: lastError,
                StoreId: store?.StoreId, StoreName: store?.StoreName,
                Bridge: bridge);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Heartbeat için bulut senkron raporu okunamadı; alan gönderilmeyecek.");
            // Any other error drops the cloud-sync section; the caller still sends the heartbeat.
            return null;
        }
    }

    /// Mağaza kimliği okunamazsa storeId de gönderilmez — gönderilen storeId hiçbir zaman uydurma değildir.
    private async Task<StoreIdentity?> ReadStoreAsync(CancellationToken ct)
    {
        // With no store reader registered, the report carries no storeId or store name.
        if (_store is null)
        {
            return null;
        }
        try
        {
            return await _store.ReadAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Heartbeat için mağaza kimliği okunamadı; storeId gönderilmeyecek.");
            return null;
        }
    }

    /// BridgeStatus → sözleşmenin <see cref="Licensing.BridgeHeartbeat"/> görünümü. Bridge servisi DI'da kayıtsızsa null.
    private Licensing.BridgeHeartbeat? ReadBridge()
    {
        if (_bridge is null)
        {
            return null;
        }
        // All three reported fields come from one Snapshot call.
        var status = _bridge.Snapshot();
        return new Licensing.BridgeHeartbeat(
            Enabled: status.Enabled,
            Connected: status.Connected,
            // Bağlı değilken "since" gönderilmez.
            Since: status.Connected ? status.Since : null);
    }

    /// UTC zaman damgası; parse edilemezse null (güvenli düşüş).
    private static DateTimeOffset? ParseUtc(string? raw)
    {
        // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
        // text that has one, so a time ending in +03:00 comes back at offset zero, three clock
        // hours earlier.
        return string.IsNullOrWhiteSpace(raw)
                   || !DateTimeOffset.TryParse(
                       raw,
                       System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AssumeUniversal
                       | System.Globalization.DateTimeStyles.AdjustToUniversal,
                       out var parsed)
            ? null
               : parsed;
    }
}
