/*
 * Sends order create, ready and cancel calls to an order display API over HTTP and returns a
 * CallerDisplaySendResult for each outcome instead of throwing. The three public methods only
 * choose an HTTP method, a path and an optional JSON body. SendAsync checks the target address
 * through TryBuildUri, adds the provider code and bearer token from the per-call config, and turns
 * a non-success response into a failure that carries the status and a shortened body from
 * SafeReadAsync. Only cancellation requested through the caller's token propagates; network and
 * other errors are logged at Debug and returned as failures.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>
/// Sipariş Ekranı API'sine oluşturma/hazır/iptal istekleri gönderen hafif HTTP istemcisi.
/// </summary>
public sealed class CallerDisplayClient
{
    /// <summary><see cref="IHttpClientFactory"/> ile kaydedilen istemci adı.</summary>
    public const string HttpClientName = "CallerDisplay";

    /// <summary>
    /// Web defaults write camelCase property names, so a payload property such as ExternalOrderId
    /// is sent as externalOrderId.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpFactory;
    private readonly CallerDisplayOptions _options;
    private readonly IHostEnvironment _env;
    private readonly ILogger<CallerDisplayClient> _log;

    public CallerDisplayClient(
        IHttpClientFactory httpFactory,
        CallerDisplayOptions options,
        IHostEnvironment env,
        ILogger<CallerDisplayClient> log)
    {
        _httpFactory = httpFactory;
        _options = options;
        _env = env;
        _log = log;
    }

    public Task<CallerDisplaySendResult> SendCreateAsync(CallerDisplayConfig config, CallerDisplayCreatePayload payload, CancellationToken ct)
        => SendAsync(config, HttpMethod.Post, "/api/pos/orders", payload, ct);

    /// <summary>
    /// The id is percent-escaped so it stays inside one path segment; for example "A/1" becomes
    /// "A%2F1". Ready and cancel send no body.
    /// </summary>
    public Task<CallerDisplaySendResult> SendReadyAsync(CallerDisplayConfig config, string externalOrderId, CancellationToken ct)
        => SendAsync(config, HttpMethod.Patch, $"/api/pos/orders/{Uri.EscapeDataString(externalOrderId)}/ready", null, ct);

    public Task<CallerDisplaySendResult> SendCancelAsync(CallerDisplayConfig config, string externalOrderId, CancellationToken ct)
        => SendAsync(config, HttpMethod.Patch, $"/api/pos/orders/{Uri.EscapeDataString(externalOrderId)}/cancel", null, ct);

    private async Task<CallerDisplaySendResult> SendAsync(
        CallerDisplayConfig config, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // An invalid or non-HTTPS address fails before any client is created, and the reason goes
        // back to the caller instead of being thrown.
        if (!TryBuildUri(config.BaseUrl, path, out var uri, out var reason))
            return CallerDisplaySendResult.Fail(reason);

        try
        {
            var http = _httpFactory.CreateClient(HttpClientName);
            // The timeout comes from options on every call, with a default of 8 seconds when
            // configuration has no value.
            http.Timeout = TimeSpan.FromSeconds(_options.HttpTimeoutSeconds);

            using var request = new HttpRequestMessage(method, uri);
            request.Headers.TryAddWithoutValidation("x-provider-code", config.ProviderCode);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", config.ApiToken);
            if (body is not null)
                request.Content = JsonContent.Create(body, options: Json);

            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // Any 2xx status counts as success, and its body is not read.
            if (response.IsSuccessStatusCode) return CallerDisplaySendResult.Ok();

            var detail = await SafeReadAsync(response, ct).ConfigureAwait(false);
            return CallerDisplaySendResult.Fail($"HTTP {(int)response.StatusCode} {response.StatusCode}: {detail}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // servis kapanışı — yutma, yukarı fırlat
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            // A TaskCanceledException that was not caused by the caller's token, such as an
            // HttpClient timeout, ends up here as a failure rather than a cancellation.
            _log.LogDebug(ex, "CallerDisplay: sipariş ekranına ulaşılamadı (backoff'a geçilecek).");
            return CallerDisplaySendResult.Fail(ex.Message);
        }
        catch (Exception ex)
        {
            // Every other exception also becomes a failure, so callers only need to handle the
            // result object and their own cancellation.
            _log.LogDebug(ex, "CallerDisplay: beklenmeyen push hatası (backoff'a geçilecek).");
            return CallerDisplaySendResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Base URL'i doğrular. HTTPS dışı adreslere yalnız Development'ta izin verilir.
    /// </summary>
    private bool TryBuildUri(string baseUrl, string path, out Uri uri, out string reason)
    {
        uri = null!;
        reason = string.Empty;

        if (!Uri.TryCreate(baseUrl.TrimEnd('/') + path, UriKind.Absolute, out var built))
        {
            reason = "Geçersiz base URL.";
            return false;
        }

        // Any scheme other than https, including plain http, is rejected unless the host
        // environment is Development.
        if (built.Scheme != Uri.UriSchemeHttps && !_env.IsDevelopment())
        {
            reason = "HTTPS dışı adres yalnızca Development'ta kabul edilir.";
            return false;
        }

        uri = built;
        return true;
    }

    /// <summary>
    /// A read failure that is not caused by the caller's cancellation returns a placeholder, so the
    /// HTTP status still reaches the result. If the token was cancelled, the exception propagates.
    /// </summary>
    private static async Task<string> SafeReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // For example, a 1,000-character error page adds only its first 300 characters to the
            // failure message.
            return text.Length > 300 ? text[..300] : text;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return "<gövde okunamadı>"; }
    }
}
