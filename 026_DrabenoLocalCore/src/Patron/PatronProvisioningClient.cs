/*
 * Provisions remote (Patron) access for an installation by calling a central HTTP API, and reports
 * expected failures as PatronProvisioningOutcome values instead of exceptions. ProvisionAsync
 * checks configuration and destination security first, then asks IProvisioningGrantSource for a
 * short-lived grant. It falls back to the legacy shared secret only when the grant was not issued,
 * was not explicitly denied, and a secret is configured. It then posts a JSON body and maps
 * transport errors, HTTP errors and malformed replies to stable failure codes, returning hostname
 * and tunnel data on success.
 */
using System.Net.Http.Json;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Patron;

public sealed class PatronProvisioningClient : IPatronProvisioningClient
{
    /// <summary>
    /// Passed to CreateClient, so whatever is registered under this name is the client the request
    /// goes through.
    /// </summary>
    public const string HttpClientName = "patron-provisioning";
    /// <summary>
    /// Sent as-is in the request body; the API receives this fixed value rather than a value read
    /// from the assembly.
    /// </summary>
    private const string AgentVersion = "0.1.0";
    private const string GatewayVersion = "0.1.0";

    /// <summary>
    /// Web defaults read response properties case-insensitively; the request record overrides the
    /// camelCase naming with explicit PascalCase names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PatronProvisioningOptions _options;
    private readonly IProvisioningGrantSource _grantSource;
    private readonly ILogger<PatronProvisioningClient> _logger;

    /// <summary>
    /// Merkez API'nin açıklanabilir hız sınırına çarptığı kararlı kod (yeniden deneme kabul edilmiyor).
    /// </summary>
    public const string RateLimitedCode = "PROVISIONING_RATE_LIMITED";

    public PatronProvisioningClient(
        IHttpClientFactory httpClientFactory,
        PatronProvisioningOptions options,
        IProvisioningGrantSource grantSource,
        ILogger<PatronProvisioningClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _grantSource = grantSource;
        _logger = logger;
    }

    public async Task<PatronProvisioningOutcome> ProvisionAsync(
        PatronProvisioningClientRequest request,
        CancellationToken ct)
    {
        // The checks run in a fixed order: configuration, then destination, then grant. No grant
        // is requested and no secret is sent until the first two pass.
        if (!_options.IsConfigured)
        {
            // API yapılandırılmamış: Patron erişimi atlanır, kurulum başarılı kalır.
            _logger.LogWarning("Patron provisioning yapılandırılmamış (Patron:Provisioning:ApiBaseUrl) — Cloudflare adımı atlanıyor.");
            return PatronProvisioningOutcome.NotConfigured();
        }

        if (!PatronProvisioningOptions.IsSecureDestination(_options.ApiBaseUrl))
        {
            _logger.LogError(
                "Patron provisioning hedefi güvenli değil ({BaseUrl}) — izin/sır düz-metin uzak host'a GÖNDERİLMEZ.",
                _options.ApiBaseUrl);
            return PatronProvisioningOutcome.InsecureDestination();
        }

        // Önce lisans sunucusundan kısa ömürlü izin al.
        var grant = await _grantSource.RequestAsync(request.TenantId, request.InstallationId, ct).ConfigureAwait(false);

        // An explicit denial returns at once, even when a legacy secret is configured; only the
        // non-denied failures below may fall back.
        if (grant.Outcome == ProvisioningGrantOutcome.Denied)
        {
            // Açık red durumunda eski ortak sıra düşülmez.
            _logger.LogWarning("Patron provisioning izni lisans sunucusunca reddedildi ({Reason}) — eski yola DÜŞÜLMEZ.", grant.ReasonCode);
            return PatronProvisioningOutcome.Failed(grant.ReasonCode!, "Lisans sunucusu bu kasa için uzaktan erişim iznini reddetti.");
        }

        // Any outcome other than Issued or Denied lands here; without a legacy secret the call
        // fails with a generic code instead of the grant's reason.
        if (grant.Outcome != ProvisioningGrantOutcome.Issued)
        {
            // İzin alınamadı (DeviceNotLinked / LicenseServerUnavailable / MissingState…). İzinsiz deneme ANINDA
            // reddedilir; yalnızca yapılandırılmış geçiş döneminde eski sır denenir.
            if (!_options.HasLegacySecret)
            {
                _logger.LogWarning("Patron provisioning izni alınamadı ({Reason}); eski sır da yok.", grant.ReasonCode);
                return PatronProvisioningOutcome.Failed(
                    "PROVISIONING_GRANT_UNAVAILABLE",
                    "Lisans sunucusundan uzaktan erişim izni alınamadı. İnternet bağlantısını ve lisans kaydını kontrol edip tekrar deneyin.");
            }

            _logger.LogWarning("Patron provisioning izni alınamadı ({Reason}) — geçiş dönemi: eski ortak sır kullanılıyor.", grant.ReasonCode);
        }

        HttpResponseMessage response;
        try
        {
            var httpClient = _httpClientFactory.CreateClient(HttpClientName);
            var body = new ProvisionRequestBody(
                LicenseKey: request.LicenseKey,
                TenantId: request.TenantId,
                InstallationId: request.InstallationId,
                StoreName: request.StoreName,
                AgentVersion: AgentVersion,
                GatewayVersion: GatewayVersion,
                DatabaseProvider: request.DatabaseProvider,
                RequestId: Ulid.NewUlid().ToString(),
                IdempotencyKey: Ulid.NewUlid().ToString(),
                NeedsTunnelToken: request.NeedsTunnelToken);

            using var message = new HttpRequestMessage(
                HttpMethod.Post,
                _options.ApiBaseUrl + "/api/v1/patron/installations/provision");
            message.Content = JsonContent.Create(body, options: JsonOptions);

            // A held grant token goes in the Authorization header under the ProvisioningGrant
            // scheme; only without one is the legacy secret header used, so the two are never sent
            // together.
            if (grant.Grant is not null)
            {
                message.Headers.TryAddWithoutValidation("Authorization", "ProvisioningGrant " + grant.Grant);
            }
            else
            {
                // Geçiş dönemi: eski ortak sır başlıkta gönderilir; sır asla LOG'lanmaz.
                message.Headers.Add("X-Provisioning-Client-Secret", _options.ClientSecret);
            }

            // Only the send is inside the try; network failures and TaskCanceledException, which
            // covers both timeouts and cancellation through ct, all become
            // PROVISIONING_UNREACHABLE.
            response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            _logger.LogWarning(ex, "Patron provisioning isteği merkezi API'ye ulaşamadı.");
            return PatronProvisioningOutcome.Failed("PROVISIONING_UNREACHABLE", "Merkezi Provisioning API'ye ulaşılamadı.");
        }

        // Disposes the response on every return path below, including the error and parse-failure
        // returns.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await TryReadErrorAsync(response, ct).ConfigureAwait(false);
                _logger.LogWarning(
                    "Patron provisioning başarısız (status={Status}, code={Code}, auth={Auth}).",
                    (int)response.StatusCode,
                    errorBody?.Code ?? "-",
                    grant.Grant is null ? "legacy-secret" : "grant");

                // A 429 always yields RateLimitedCode, whatever code the body carries, so callers
                // can recognise rate limiting by a single value.
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    return PatronProvisioningOutcome.Failed(
                        RateLimitedCode,
                        RateLimitedMessage(RetryAfterSeconds(response, errorBody)));
                }

                // Other failures pass the server's code and message through, each falling back on
                // its own default when the body gave none.
                return PatronProvisioningOutcome.Failed(
                    errorBody?.Code ?? "PROVISIONING_FAILED",
                    errorBody?.Message ?? $"Provisioning API {(int)response.StatusCode} döndürdü.");
            }

            ProvisionResponseBody? payload;
            try
            {
                // Only JsonException is mapped here; other exceptions from reading the body
                // propagate to the caller.
                payload = await response.Content.ReadFromJsonAsync<ProvisionResponseBody>(JsonOptions, ct).ConfigureAwait(false);
            }
            catch (System.Text.Json.JsonException ex)
            {
                _logger.LogWarning(ex, "Patron provisioning yanıtı çözümlenemedi.");
                return PatronProvisioningOutcome.Failed("PROVISIONING_INVALID_RESPONSE", "Provisioning API yanıtı geçersiz.");
            }

            // Hostname is the only field that is checked; tunnel id, token and API key are passed
            // on even when null or empty.
            if (payload is null || string.IsNullOrWhiteSpace(payload.Hostname))
            {
                return PatronProvisioningOutcome.Failed("PROVISIONING_INVALID_RESPONSE", "Provisioning API yanıtı geçersiz (hostname eksik).");
            }

            return PatronProvisioningOutcome.Ok(
                hostname: payload.Hostname,
                tunnelId: payload.TunnelId,
                tunnelToken: payload.TunnelToken,
                installationApiKey: payload.InstallationApiKey,
                alreadyProvisioned: payload.AlreadyProvisioned);
        }
    }

    /// <summary>
    /// Returns null when the body is not JSON, cannot be read as JSON, or has no code. For example,
    /// {"message":"busy"} with no code gives null, so the caller drops that message and uses its
    /// own defaults.
    /// </summary>
    private static async Task<ErrorBody?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorBody>(JsonOptions, ct).ConfigureAwait(false);
            return string.IsNullOrEmpty(error?.Code) ? null : error;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Kullanıcıya dönük açıklanabilir hız-sınırı mesajı.</summary>
    internal static string RateLimitedMessage(int? retryAfterSeconds)
    {
        // Seconds are rounded up to whole minutes: 90 gives ceil(1.5) = 2 minutes, 30 gives 1. A
        // null or non-positive value, such as 0 from a past Retry-After date, selects the generic
        // hint instead.
        var hint = retryAfterSeconds is > 0
            ? $"Yaklaşık {Math.Max(1, (int)Math.Ceiling(retryAfterSeconds.Value / 60.0))} dakika sonra tekrar deneyin."
            : "Bir süre (en fazla 1 saat) bekleyip tekrar deneyin.";

        return "Uzaktan erişim (Patron) kurulumu için kısa sürede çok fazla deneme yapıldı; merkez sunucu geçici olarak yeni deneme kabul etmiyor. Çalışan bağlantılar etkilenmez. " + hint;
    }

    /// <summary>
    /// The Retry-After header wins over the body: a delta is used first, then an absolute date, and
    /// only then the body's RetryAfterSeconds. For a date 61.2 seconds ahead the result is 62; for
    /// a date already past it is clamped to 0.
    /// </summary>
    private static int? RetryAfterSeconds(HttpResponseMessage response, ErrorBody? error)
    {
        var header = response.Headers.RetryAfter;
        if (header?.Delta is { } delta)
        {
            return (int)Math.Ceiling(delta.TotalSeconds);
        }

        if (header?.Date is { } date)
        {
            return Math.Max(0, (int)Math.Ceiling((date - DateTimeOffset.UtcNow).TotalSeconds));
        }

        return error?.RetryAfterSeconds;
    }

    /// <summary>
    /// Error payload from the API; it is only used when Code is non-empty, as enforced by
    /// TryReadErrorAsync.
    /// </summary>
    private sealed record ErrorBody(string Code, string Message, int? RetryAfterSeconds = null);

    private sealed record ProvisionRequestBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("LicenseKey")] string LicenseKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("TenantId")] string TenantId,
        [property: System.Text.Json.Serialization.JsonPropertyName("InstallationId")] string InstallationId,
        [property: System.Text.Json.Serialization.JsonPropertyName("StoreName")] string StoreName,
        [property: System.Text.Json.Serialization.JsonPropertyName("AgentVersion")] string AgentVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("GatewayVersion")] string GatewayVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("DatabaseProvider")] string DatabaseProvider,
        [property: System.Text.Json.Serialization.JsonPropertyName("RequestId")] string RequestId,
        [property: System.Text.Json.Serialization.JsonPropertyName("IdempotencyKey")] string IdempotencyKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("NeedsTunnelToken")] bool NeedsTunnelToken);

    /// <summary>
    /// InstallationId is deserialized but not passed into the outcome; the remaining fields go to
    /// PatronProvisioningOutcome.Ok unchanged.
    /// </summary>
    private sealed record ProvisionResponseBody(
        string InstallationId,
        string Hostname,
        string TunnelId,
        string TunnelToken,
        string InstallationApiKey,
        bool AlreadyProvisioned);
}
