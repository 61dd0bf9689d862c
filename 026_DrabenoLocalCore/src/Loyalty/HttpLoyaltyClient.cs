/*
 * Sends every loyalty, catalog, order and command call to the platform as JSON over HTTP and turns
 * each response into a LoyaltyResult. All public methods go through SendAsync, most of them
 * through PostAsync. SendAsync resolves the tenant's settings, checks the base URL, adds the token
 * and protocol headers, sends the request and reads the body leniently. A 2xx response becomes Ok.
 * Other statuses go to ClassifyFailure, which uses ExtractError to read the error code and
 * message. Transport failures become Unavailable with status 0.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// DrabenoLoyaltyPlatform &lt;-&gt; POS Agent sadakat kanalının gerçek istemcisi (merkezin {BaseUrl}/api/pos/* altındaki sözleşmesi).
/// Token çözümlemesi ctor'da değil her çağrıda yapılır (config/yetki panelinden değişebilir).
/// <list type="bullet">
/// <item><b>Zarfsız JSON</b> — istek ve yanıt gövdeleri düz gönderilir/okunur; 2xx her zaman <see cref="LoyaltyResult.Ok"/>.</item>
/// <item><b>Sınıflandırma</b> — <c>400/404/409/422</c> ve 403'teki harcama-kanıtı kodları kural reddi
/// (<see cref="LoyaltyResult.Rejected"/>); geri kalan her şey (5xx, diğer 4xx, ağ hatası, zaman aşımı) yeniden denenebilir
/// (<see cref="LoyaltyResult.Unavailable(string?, int)"/>).</item>
/// </list>
/// </summary>
public sealed class HttpLoyaltyClient : ILoyaltyClient
{
    /// <summary>
    /// Passed to IHttpClientFactory.CreateClient on each request, so the named-client registration
    /// must use this exact string.
    /// </summary>
    public const string HttpClientName = "DrabenoLoyaltyPlatform";

    /// <summary>
    /// 403'te gelen ama kural reddi sayılan harcama-kanıtı kodları — <see cref="LoyaltyResult.Rejected"/>; yeniden denemek
    /// sonucu değiştirmez. Genel 403 buraya dahil değildir ve <see cref="LoyaltyResult.Unavailable(string?, int)"/>'da kalır.
    /// </summary>
    private static readonly HashSet<string> SpendProofRejections = new(StringComparer.Ordinal)
    {
        "REDEEM_PROOF_REQUIRED",
        "REDEEM_VERIFICATION_REQUIRED",
        "PROOF_MEMBER_MISMATCH",
        "WALLET_CARD_EARN_ONLY",
        "TENANT_MISMATCH",               // kanıt bu tenant'a ait değil
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LoyaltySettingsRepository _settings;
    /// <summary>
    /// Used only in TryGetBaseUri, where the Development environment relaxes the HTTPS requirement.
    /// </summary>
    private readonly IHostEnvironment _environment;
    private readonly Microsoft.Extensions.Logging.ILogger<HttpLoyaltyClient> _logger;

    public HttpLoyaltyClient(
        IHttpClientFactory httpClientFactory,
        LoyaltySettingsRepository settings,
        IHostEnvironment environment,
        Microsoft.Extensions.Logging.ILogger<HttpLoyaltyClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings;
        _environment = environment;
        _logger = logger;
    }

    // ============================================================
    // Çağrı yüzeyi — dokümandaki sözleşmenin aynısı (ILoyaltyClient açıklaması)
    // ============================================================
    public Task<LoyaltyResult> IdentifyAsync(string tenantId, object query, CancellationToken ct) => PostAsync(tenantId, "/pos/loyalty/identify", query, ct);

    public Task<LoyaltyResult> EnrollAsync(string tenantId, object member, CancellationToken ct) => PostAsync(tenantId, "/pos/loyalty/enroll", member, ct);

    public Task<LoyaltyResult> QuoteAsync(string tenantId, object snapshot, CancellationToken ct) => PostAsync(tenantId, "/pos/loyalty/quote", snapshot, ct);

    public Task<LoyaltyResult> ReserveAsync(string tenantId, object request, CancellationToken ct) => PostAsync(tenantId, "/pos/loyalty/reserve", request, ct);

    public Task<LoyaltyResult> CommitAsync(string tenantId, object request, CancellationToken ct) => PostAsync(tenantId, "/pos/loyalty/commit", request, ct);

    public Task<LoyaltyResult> CancelAsync(string tenantId, object request, CancellationToken ct) => PostAsync(tenantId, "/pos/loyalty/cancel", request, ct);

    public Task<LoyaltyResult> ReverseAsync(string tenantId, object request, CancellationToken ct) => PostAsync(tenantId, "/pos/loyalty/reverse", request, ct);

    public Task<LoyaltyResult> ScanPayAsync(string tenantId, object request, CancellationToken ct) => PostAsync(tenantId, "/pos/loyalty/scan-pay", request, ct);

    /// <summary>
    /// Catalog and option imports go through SendAsync with PUT, unlike the POST-based loyalty
    /// calls.
    /// </summary>
    public Task<LoyaltyResult> ImportCatalogAsync(string tenantId, object payload, CancellationToken ct) => SendAsync(tenantId, HttpMethod.Put, "/pos/catalog/import", payload, ct);

    public Task<LoyaltyResult> ImportOptionsAsync(string tenantId, object payload, CancellationToken ct) => SendAsync(tenantId, HttpMethod.Put, "/pos/catalog/options/import", payload, ct);

    public Task<LoyaltyResult> CheckCatalogImagesAsync(string tenantId, object body, CancellationToken ct) => PostAsync(tenantId, "/pos/catalog/images/check", body, ct);

    public Task<LoyaltyResult> LinkAppMemberAsync(string tenantId, object body, CancellationToken ct) => PostAsync(tenantId, "/pos/loyalty/link-app-member", body, ct);

    public Task<LoyaltyResult> PostClosedSaleAsync(string tenantId, object body, CancellationToken ct) => PostAsync(tenantId, "/pos/sales/closed", body, ct);

    public Task<LoyaltyResult> ReverseClosedSaleAsync(string tenantId, object body, CancellationToken ct) => PostAsync(tenantId, "/pos/sales/reverse", body, ct);

    /// <summary>
    /// The product id is escaped so it stays inside one path segment; for example "a/b" becomes
    /// "a%2Fb".
    /// </summary>
    public Task<LoyaltyResult> UploadCatalogImageAsync(string tenantId, string productId, object body, CancellationToken ct) => SendAsync(tenantId, HttpMethod.Put, $"/pos/catalog/images/{Uri.EscapeDataString(productId)}", body, ct);

    [Obsolete("Kullanılmıyor: /agents/heartbeat DrabenoPOS sözleşmesinde yok; komut kanalı PosHeartbeatAsync (/pos/heartbeat) kullanır.")]
    public Task<LoyaltyResult> HeartbeatAsync(string tenantId, object meta, CancellationToken ct) => PostAsync(tenantId, "/agents/heartbeat", meta, ct);

    /// <summary>
    /// A GET with a null body, so no content is attached; max and leaseSeconds are not checked
    /// here, and max=10, leaseSeconds=30 gives "/pos/commands/pull?max=10&amp;leaseSeconds=30".
    /// </summary>
    public Task<LoyaltyResult> PullCommandsAsync(string tenantId, int max, int leaseSeconds, CancellationToken ct) => SendAsync(tenantId, HttpMethod.Get, $"/pos/commands/pull?max={max}&leaseSeconds={leaseSeconds}", null, ct);

    /// <summary>
    /// Command ids are escaped like product ids; ack and nack differ only in the final path
    /// segment.
    /// </summary>
    public Task<LoyaltyResult> AckCommandAsync(string tenantId, string commandId, object result, CancellationToken ct) => PostAsync(tenantId, $"/pos/commands/{Uri.EscapeDataString(commandId)}/ack", result, ct);

    public Task<LoyaltyResult> NackCommandAsync(string tenantId, string commandId, object error, CancellationToken ct) => PostAsync(tenantId, $"/pos/commands/{Uri.EscapeDataString(commandId)}/nack", error, ct);

    public Task<LoyaltyResult> PostOrderEventAsync(string tenantId, string orderId, object evt, CancellationToken ct) => PostAsync(tenantId, $"/pos/orders/{Uri.EscapeDataString(orderId)}/events", evt, ct);

    public Task<LoyaltyResult> PostReservationEventAsync(string tenantId, string reservationId, object evt, CancellationToken ct) => PostAsync(tenantId, $"/pos/reservations/{Uri.EscapeDataString(reservationId)}/events", evt, ct);

    public Task<LoyaltyResult> PosHeartbeatAsync(string tenantId, object body, CancellationToken ct) => PostAsync(tenantId, "/pos/heartbeat", body, ct);

    /// <summary>
    /// Only fixes the method to POST; every other step is shared with SendAsync.
    /// </summary>
    private Task<LoyaltyResult> PostAsync(string tenantId, string path, object? body, CancellationToken ct) => SendAsync(tenantId, HttpMethod.Post, path, body, ct);

    private async Task<LoyaltyResult> SendAsync(string tenantId, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Both configuration checks run outside the try, so an exception from ResolveAsync reaches
        // the caller, while unusable settings or a bad URL return NotConfigured without any
        // network call.
        var settings = await _settings.ResolveAsync(tenantId, ct);
        if (!settings.IsUsable)
            return LoyaltyResult.NotConfigured();
        if (!TryGetBaseUri(settings.BaseUrl, out var baseUri))
            return LoyaltyResult.NotConfigured();

        try
        {
            // The client is not disposed here, because the factory manages the handler lifetime.
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(method, new Uri(baseUri, path.TrimStart('/')));
            // The return values are ignored, so the request goes out even if a header cannot be
            // added.
            request.Headers.TryAddWithoutValidation("x-agent-token", settings.AgentToken);
            request.Headers.TryAddWithoutValidation("x-drabeno-protocol", "1");
            // Uses the web-default options in Json, so request properties are written in
            // camelCase.
            if (body is not null)
                request.Content = JsonContent.Create(body, options: Json);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            // The whole body is read for every status, so success and failure results can both
            // carry the parsed JSON.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            JsonElement? parsed = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Clone detaches the element from the parsed document so the result can keep it
                // after this method returns.
                try { parsed = JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) { /* düz metin/HTML — ayrıştırılamıyor, sınıflandırma yalnız durum koduna bakar */ }
            }

            var status = (int)response.StatusCode;
            // A 2xx with an empty or non-JSON body is still Ok and carries a JSON null element;
            // for example, 204 with no body gives Ok(null element, 204).
            if (response.IsSuccessStatusCode)
                return LoyaltyResult.Ok(parsed ?? JsonDocument.Parse("null").RootElement, status);

            // Rule rejections are logged at Information with the platform code, and retryable
            // failures at Warning.
            var failed = ClassifyFailure(status, parsed);
            if (failed.Status == LoyaltyStatus.Rejected)
                _logger.LogInformation("Sadakat platformu reddetti ({Path} http={Status} code={Code}).", path, status, failed.ErrorCode);
            else
                _logger.LogWarning("Sadakat platformu isteği başarısız ({Path} http={Status}).", path, status);
            return failed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException or JsonException)
        {
            _logger.LogWarning(ex, "Sadakat platformuna ulaşılamadı ({Path}).", path);
            return LoyaltyResult.Unavailable(null, 0);
        }
    }

    /// <summary>Başarısız bir yanıtı sınıflandırır: 400/404/409/422 ve 403'teki harcama-kanıtı kodları kural reddi
    /// (<see cref="LoyaltyResult.Rejected"/>), geri kalanı yeniden denenebilir (<see cref="LoyaltyResult.Unavailable(string?, int)"/>).</summary>
    /// <param name="status">Bu başarısız ham durum kodu.</param>
    /// <param name="parsed">Hata teşhisinin bakacağı gövde.</param>
    /// <returns>Sınıflandırılmış sonuç.</returns>
    internal static LoyaltyResult ClassifyFailure(int status, JsonElement? parsed)
    {
        // The code matters for the decision only when the status is 403; for 400/404/409/422 it is
        // passed through as extracted.
        var (code, message) = ExtractError(parsed);

        // For example, 403 with "TENANT_MISMATCH" gives Rejected. A 403 with any other code or
        // none, or a 401, 429 or 500, gives Unavailable. Codes are matched with ordinal
        // comparison, so case must match exactly.
        var definitive = status is 400 or 404 or 409 or 422;
        if (definitive || (status == 403 && code is not null && SpendProofRejections.Contains(code)))
            return LoyaltyResult.Rejected(status, code, message, parsed);

        // The parsed body and extracted code are not carried into the retryable result; only the
        // status and a fixed message remain.
        return LoyaltyResult.Unavailable($"Platform yanıtı {status}.", status);
    }

    /// <summary>Hata gövdesindeki <c>code</c> ve <c>message</c> (metin, metin listesi veya <c>{ code, message | reason }</c> nesnesi) yorumu.</summary>
    /// <param name="body">Ayrıştırılmış yanıt gövdesi; nesne değilse kod ve ileti boş döner.</param>
    internal static (string? Code, string? Message) ExtractError(JsonElement? body)
    {
        // Null, array, string or number bodies yield neither code nor message.
        if (body is not { ValueKind: JsonValueKind.Object })
            return (null, null);

        // A top-level code is used only when it is a JSON string; a numeric code is ignored.
        string? code = body.Value.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;

        if (!body.Value.TryGetProperty("message", out var m))
            return (code, null);

        if (m.ValueKind == JsonValueKind.String)
            return (code, m.GetString());

        // An array message is treated as a validation list: {"message":["a","b"]} gives
        // ("VALIDATION_FAILED", "a; b"). Entries that are not strings are skipped. An empty array
        // keeps the default code but has a null message.
        if (m.ValueKind == JsonValueKind.Array)
        {
            var lines = m.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString())
                .ToArray();
            return (code ?? "VALIDATION_FAILED", lines.Length > 0 ? string.Join("; ", lines) : null);
        }

        // A nested object wins over the top level for code, and its message falls back to reason;
        // {"code":"X","message":{"reason":"r"}} gives ("X", "r").
        if (m.ValueKind == JsonValueKind.Object)
        {
            return (
                m.TryGetProperty("code", out var innerCode) && innerCode.ValueKind == JsonValueKind.String ? innerCode.GetString() : code,
                m.TryGetProperty("message", out var innerMessage) && innerMessage.ValueKind == JsonValueKind.String ? innerMessage.GetString()
                    : m.TryGetProperty("reason", out var innerReason) && innerReason.ValueKind == JsonValueKind.String ? innerReason.GetString()
                    : null);
        }

        // Number, boolean or null messages keep only the top-level code.
        return (code, null);
    }

    private bool TryGetBaseUri(string baseUrl, out Uri baseUri)
    {
        baseUri = null!;
        var normalized = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out baseUri!))
        {
            _logger.LogWarning("Loyalty:BaseUrl geçersiz ({BaseUrl}).", baseUrl);
            return false;
        }
        // Sır ve kişisel veri düz HTTP'den çıkmasın (geliştirme ortamı ve loopback hariç).
        if (!string.Equals(baseUri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            && !_environment.IsDevelopment() && !baseUri.IsLoopback)
        {
            _logger.LogError("HttpLoyaltyClient: Production'da yalnızca HTTPS kabul edilir ({BaseUrl}).", baseUrl);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Web defaults apply camelCase naming and case-insensitive reading; these options are used
    /// only for request bodies, since responses are parsed with JsonDocument.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
