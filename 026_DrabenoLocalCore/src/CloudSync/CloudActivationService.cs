/*
 * Activates this install against the cloud. It first runs configuration and local-readiness
 * checks, then lets only one registration run at a time through a one-slot semaphore. The
 * registration POSTs either an activation code or the provisioning key, together with a freshly
 * generated device secret, and on a success status saves enabled settings holding that secret. A
 * counter read before queueing lets a waiting caller see that another activation finished
 * meanwhile and return an AlreadyOperational success instead of registering again. Failures come
 * back as CloudActivationOutcome values with a status, a reason code and a local message, and
 * LocalNotReady marks those caused by local state.
 */
using System.Text.Json;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Registers this install with the cloud, either with an operator-entered activation
/// code or with the configured provisioning key, and on success persists the generated
/// device secret.
/// </summary>
public sealed class CloudActivationService
{
    /// <summary>Default cloud-call timeout (seconds) when CloudSync:ActivationTimeoutSeconds is unset.</summary>
    public const int DefaultTimeoutSeconds = 15;

    private readonly IInstallationIdentityService _identity;
    private readonly CloudSyncSettingsStore _store;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<CloudActivationService> _log;
    private readonly ILicenseActivationService? _setup;
    /// <summary>
    /// One-slot gate, so at most one ActivateCoreAsync runs at a time; ActivateAsync releases it in
    /// finally, including after failures and cancellation.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Activation generation, incremented only after the new settings are saved; ActivateAsync
    /// compares it with the value read before waiting on the gate.
    /// </summary>
    private int _completedActivations;

    /// <summary>Reason code: kasa kimliği hâlâ varsayılan yer tutucu; LocalNotReady olarak işaretlenir.</summary>
    public const string PlaceholderIdentityCode = "PLACEHOLDER_IDENTITY";
    /// <summary>Reason code: kurulum henüz tamamlanmadı; LocalNotReady olarak işaretlenir.</summary>
    public const string SetupNotCompletedCode = "SETUP_NOT_COMPLETED";
    /// <summary>Reason code: kurulum durumu yerelde okunamadı; ASLA 'hazır' sayılmaz, LocalNotReady olarak yeniden denenir.</summary>
    public const string SetupStatusUnknownCode = "SETUP_STATUS_UNKNOWN";

    public CloudActivationService(IInstallationIdentityService identity, CloudSyncSettingsStore store,
        IHttpClientFactory httpFactory, IConfiguration config, ILogger<CloudActivationService> log,
        ILicenseActivationService? setup = null)
    {
        _identity = identity; _store = store; _httpFactory = httpFactory; _config = config; _log = log; _setup = setup;
    }

    /// <summary>
    /// Seconds from configuration, clamped to at least 1: unset gives 15, while 0 or a negative
    /// value gives a 1-second timeout.
    /// </summary>
    private TimeSpan Timeout => TimeSpan.FromSeconds(Math.Max(1, _config.GetValue<int>("CloudSync:ActivationTimeoutSeconds", DefaultTimeoutSeconds)));

    /// <summary>
    /// <paramref name="activationCode"/> varsa kod buluta POST edilir (provisioning key
    /// gönderilmez); boşsa sabit provisioning key ile kayıt yoluna gidilir. Eşzamanlı
    /// çağrılar tekilleştirilir: bekleyen çağrı, bu arada tamamlanan aktivasyonu yeniden yapmaz.
    /// </summary>
    public async Task<CloudActivationOutcome> ActivateAsync(string baseUrl, string? activationCode, CancellationToken ct)
    {
        // Checks run in a fixed order: base URL, tenant, local readiness, then a credential. Each
        // returns before the gate is taken, so rejected calls never queue behind a running
        // activation.
        if (string.IsNullOrWhiteSpace(baseUrl))
            return CloudActivationOutcome.Fail(500, "SERVER_MISCONFIGURED", "CloudSync:BaseUrl eksik.");

        var tenantId = _config["Terminal:TenantId"];
        if (string.IsNullOrWhiteSpace(tenantId))
            return CloudActivationOutcome.Fail(400, "NO_TENANT", "Terminal:TenantId yapılandırılmamış.") with { LocalNotReady = true };

        // Yerel ön kontroller — buluta gitmeden, operatöre net sebeple.
        var localNotReady = await LocalReadinessAsync(tenantId, ct);
        if (localNotReady is not null)
            return localNotReady;

        var provKey = _config["CloudSync:ProvisioningKey"];
        // A whitespace-only code trims to empty and falls back to the provisioning-key route.
        // Without a code or a key the call stops here.
        var code = activationCode?.Trim();
        var withCode = !string.IsNullOrEmpty(code);
        if (!withCode && string.IsNullOrWhiteSpace(provKey))
            return CloudActivationOutcome.Fail(400, "ACTIVATION_CODE_REQUIRED", "Lisans panelinden üretilen aktivasyon kodunu girin.");

        // Read before waiting. Example: this caller reads 2 and queues; the running caller saves
        // and increments to 3; after the wait this caller sees 3 != 2.
        var generation = Volatile.Read(ref _completedActivations);
        await _gate.WaitAsync(ct);
        try
        {
            // Skipping also needs the saved settings to be operational; if the counter moved but
            // the settings are not usable, this caller still registers.
            if (Volatile.Read(ref _completedActivations) != generation && await IsOperationalAsync(ct))
            {
                var current = await _identity.EnsureInstallationAsync(ct);
                var settings = await _store.GetAsync(ct);
                _log.LogInformation("Bulut aktivasyonu atlandı: başka bir aktivasyon az önce tamamlandı (installation={Installation}).", current.InstallationId);
                // The skip result reports the stored base URL rather than the baseUrl argument,
                // and carries no branch or business names.
                return new CloudActivationOutcome(true, 200, null, null, current.InstallationId, tenantId, settings?.BaseUrl, null, null)
                {
                    AlreadyOperational = true
                };
            }

            return await ActivateCoreAsync(baseUrl, code, withCode, provKey, tenantId, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Yerel kurulum kapısı — null dönerse devam edilir. Yer tutucu kimlik yalnız
    /// CloudSync:AllowPlaceholderIdentity=true ile geçer. Okunamayan kurulum durumu
    /// güvenli sayılmaz (SETUP_STATUS_UNKNOWN).
    /// </summary>
    private async Task<CloudActivationOutcome?> LocalReadinessAsync(string tenantId, CancellationToken ct)
    {
        // A placeholder tenant or terminal id blocks activation unless
        // CloudSync:AllowPlaceholderIdentity is true; this check runs even when no setup service
        // is injected.
        if (!_config.GetValue("CloudSync:AllowPlaceholderIdentity", false)
            && (TerminalPlaceholders.IsPlaceholderTenant(tenantId)
                || TerminalPlaceholders.IsPlaceholderTerminal(_config["Terminal:Id"])))
        {
            return CloudActivationOutcome.Fail(409, PlaceholderIdentityCode,
                "Kasa kimliği henüz atanmadı (varsayılan yer tutucu); bulut bağlantısı kurulum sihirbazı bitince kurulur.")
                with { LocalNotReady = true };
        }

        // Without a setup service, readiness rests only on the identity check above.
        if (_setup is null)
            return null;

        bool activated;
        // Only cancellation requested through ct propagates. Any other failure, including a
        // cancellation ct did not request, becomes SETUP_STATUS_UNKNOWN rather than counting as
        // activated.
        try
        {
            var status = await _setup.GetStatusAsync(ct);
            activated = status.IsActivated;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Bulut aktivasyonu: kurulum durumu okunamadı; kasa hazır sayılmadı.");
            return CloudActivationOutcome.Fail(409, SetupStatusUnknownCode,
                "Kurulum durumu okunamadı; bulut bağlantısı biraz sonra yeniden denenecek.") with { LocalNotReady = true };
        }

        if (!activated)
            return CloudActivationOutcome.Fail(409, SetupNotCompletedCode,
                "Kurulum sihirbazı tamamlanmadı; bulut bağlantısı sihirbaz bitince kurulur.")
                with { LocalNotReady = true };

        return null;
    }

    private async Task<bool> IsOperationalAsync(CancellationToken ct)
    {
        var settings = await _store.GetAsync(ct);
        // Operational means stored settings exist, are enabled, and hold both a base URL and a
        // device secret; only the skip decision in ActivateAsync uses this.
        return settings is not null && settings.Enabled
            && !string.IsNullOrWhiteSpace(settings.BaseUrl)
            && !string.IsNullOrWhiteSpace(settings.DeviceSecret);
    }

    private async Task<CloudActivationOutcome> ActivateCoreAsync(string baseUrl, string? code, bool withCode,
        string? provKey, string tenantId, CancellationToken ct)
    {
        var install = await _identity.EnsureInstallationAsync(ct);
        // A fallback identity must not be registered; refuse early so no secret is saved for it.
        if (install.IsFallback)
            return CloudActivationOutcome.Fail(503, "IDENTITY_NOT_READY", "Cihaz kimliği henüz hazır değil; birazdan tekrar deneyin.") with { LocalNotReady = true };

        // 24 random bytes give a 48-character lowercase hex secret, new on every attempt. It is
        // saved only after the cloud accepts the request, so every failure path leaves stored
        // settings untouched.
        var deviceSecret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // Kod yolu ayrı route'a gider ve provisioning key'i ASLA göndermez.
        var root = baseUrl.Trim().TrimEnd('/');
        string? branchName = null;
        string? businessName = null;
        // Cancels on either caller cancellation or the configured timeout; the catch below tells
        // them apart through ct.IsCancellationRequested.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        try
        {
            var http = _httpFactory.CreateClient("CloudSync");
            using var regReq = new HttpRequestMessage(HttpMethod.Post,
                withCode ? root + "/api/v1/installations/activate" : root + "/api/v1/installations");
            // The key header goes only on the provisioning route, where the body's code field is
            // null or empty.
            if (!withCode)
                regReq.Headers.TryAddWithoutValidation("X-Cloud-Provisioning-Key", provKey!);
            regReq.Content = JsonContent.Create(new
            {
                code,
                installationId = install.InstallationId,
                tenantId,
                fingerprintHash = install.DeviceFingerprintHash,
                deviceSecret,
                storeCode = _config["Terminal:StoreName"],
            });
            using var regResp = await http.SendAsync(regReq, timeout.Token);
            if (!regResp.IsSuccessStatusCode)
            {
                // On a failed code-route response, the body's "code" field is mapped to a local
                // message. Unmapped or unreadable codes, and every provisioning-route failure,
                // become 502 REGISTER_FAILED with the HTTP status in the text.
                var cloudCode = withCode ? ActivationCodeError(await ReadCodeAsync(regResp, timeout.Token)) : null;
                return cloudCode ?? CloudActivationOutcome.Fail(502, "REGISTER_FAILED", $"Bulut kaydı başarısız (HTTP {(int)regResp.StatusCode}).");
            }
            // Şube/işletme adı kod yolunun yanıtından okunur; JSON değilse adlar null kalır.
            if (withCode && await ReadJsonAsync(regResp, timeout.Token) is { ValueKind: JsonValueKind.Object } ok)
            {
                branchName = ok.TryGetProperty("branchName", out var bn) && bn.ValueKind == JsonValueKind.String
                    ? bn.GetString() : null;
                businessName = ok.TryGetProperty("businessName", out var biz) && biz.ValueKind == JsonValueKind.String
                    ? biz.GetString() : null;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A cancellation reaching here came from the linked timeout, not the caller; caller
            // cancellation and other exception types propagate.
            var timedOut = ex is OperationCanceledException;
            _log.LogWarning(ex, "Bulut aktivasyonu: buluta ulaşılamadı ({BaseUrl}, zaman aşımı={TimedOut}).", root, timedOut);
            return CloudActivationOutcome.Fail(502, "REGISTER_FAILED",
                timedOut ? $"Bulut {Timeout.TotalSeconds:0} sn içinde yanıt vermedi." : "Buluta ulaşılamadı.");
        }

        // Saving before incrementing means a queued caller that sees the new generation also finds
        // the new settings persisted for IsOperationalAsync.
        await _store.SaveAsync(enabled: true, baseUrl: root, deviceSecret: deviceSecret, ct);
        Interlocked.Increment(ref _completedActivations);
        _log.LogInformation("Bulut aktivasyonu tamamlandı (installation={Installation}, baseUrl={BaseUrl}, kodla={WithCode}).", install.InstallationId, root, withCode);
        return new CloudActivationOutcome(true, 200, null, null, install.InstallationId, tenantId, root, branchName, businessName);
    }

    /// <summary>Bulutun başarısız kod yanıtından yerel mesajlı sonuç — bulut metnini AYNEN dökmez; bilinmeyen kod null.</summary>
    private static CloudActivationOutcome? ActivationCodeError(string? cloudCode) => cloudCode switch
    {
        "INVALID_ACTIVATION_CODE" => CloudActivationOutcome.Fail(400, cloudCode, "Aktivasyon kodu geçersiz. Kodu kontrol edip yeniden yazın."),
        "ACTIVATION_CODE_EXPIRED" => CloudActivationOutcome.Fail(400, cloudCode, "Aktivasyon kodunun süresi dolmuş. Lisans panelinden yeni kod üretin."),
        "ACTIVATION_CODE_USED" => CloudActivationOutcome.Fail(409, cloudCode, "Bu aktivasyon kodu başka bir kasada kullanılmış. Lisans panelinden yeni kod üretin."),
        "ACTIVATION_CODE_REVOKED" => CloudActivationOutcome.Fail(400, cloudCode, "Aktivasyon kodu iptal edilmiş. Lisans panelinden yeni kod üretin."),
        "LOCAL_TENANT_BOUND_ELSEWHERE" => CloudActivationOutcome.Fail(409, cloudCode, "Bu kasa bulutta başka bir şubeye bağlı. Lisans panelinden doğru şube için kod üretin."),
        "BRANCH_STORE_MISMATCH" => CloudActivationOutcome.Fail(409, cloudCode, "Kodun şubesi başka bir mağazaya ait. Lisans panelinden bu mağazanın şubesi için kod üretin."),
        "STORE_IN_OTHER_BRANCH" => CloudActivationOutcome.Fail(409, cloudCode, "Bu mağazanın kasaları bulutta başka bir şubede. O şubenin kodunu kullanın."),
        _ => null,
    };

    /// <summary>JSON gövdeyi güvenle okur; JSON değilse/bozuksa null.</summary>
    private static async Task<JsonElement?> ReadJsonAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // A body that cannot be parsed as JSON, or whose content type is unsupported, yields null
        // instead of throwing.
        try { return await resp.Content.ReadFromJsonAsync<JsonElement>(ct); }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>Bulutun hata yanıtındaki "code" alanı; JSON değilse/alan yoksa null.</summary>
    private static async Task<string?> ReadCodeAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Example: {"code":"ACTIVATION_CODE_USED"} gives that string, while {"code":5} or an array
        // body gives null.
        var body = await ReadJsonAsync(resp, ct);
        return body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() : null;
    }
}
