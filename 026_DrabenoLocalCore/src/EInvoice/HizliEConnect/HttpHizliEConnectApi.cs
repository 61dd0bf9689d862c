/*
 * Calls the e-document provider's REST API and keeps one base URL and session token per tenant in
 * memory. Every business call goes through CallAsync. It logs in on demand through the tenant
 * overload of LoginAsync, sends the request with a bearer token, and retries once after dropping
 * the token if the result is Unauthorized. SendAsync turns transport errors, the timeout, status
 * codes and response parsing into an EConnectCall outcome, so callers never see those exceptions.
 * Cancellation by the caller still propagates as an exception.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Drabeno.LocalCore.EInvoice.HizliEConnect;

/// <summary>
/// eConnect REST istemcisi ("hizli-econnect" HttpClient). Kiracı başına oturum anahtarı saklanır; anahtar
/// reddedilirse (401) bir kez yeniden giriş yapılıp istek tekrarlanır.
/// Sonuç türleri: bağlanamadı → NotReached, zaman aşımı ya da 5xx → Indeterminate, 401/403 → Unauthorized,
/// diğer 4xx → Rejected (gövdedeki mesajla), okunamayan gövde → Failed.
/// </summary>
public sealed class HttpHizliEConnectApi : IHizliEConnectApi
{
    /// <summary>
    /// Every send resolves its client from the factory under this name.
    /// </summary>
    public const string HttpClientName = "hizli-econnect";

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads. The login body, request bodies
    /// and response parsing all share them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _http;
    private readonly HizliEConnectOptions _options;
    private readonly IEInvoiceCredentialSource _credentials;
    /// <summary>
    /// The key is the tenant id, compared ordinally. The value holds the base URL, normalized to
    /// end in exactly one slash, and the token. It is written only after a successful tenant login
    /// and removed on invalidation. Concurrent logins for one tenant simply overwrite each other.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string BaseUrl, string Token)> _sessions = new(StringComparer.Ordinal);

    public HttpHizliEConnectApi(IHttpClientFactory http, HizliEConnectOptions options, IEInvoiceCredentialSource credentials)
    {
        _http = http;
        _options = options;
        _credentials = credentials;
    }

    /// <summary>
    /// Checks the credentials before any network call. Missing values or a bad address return
    /// NotConfigured, and this overload never touches the session cache.
    /// </summary>
    public async Task<EConnectCall<LoginOutput>> LoginAsync(EConnectCredentials credentials, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(credentials.ApiKey) || string.IsNullOrWhiteSpace(credentials.UsernameEnc) || string.IsNullOrWhiteSpace(credentials.PasswordEnc))
            return new(EConnectCallOutcome.NotConfigured, null, "e-Belge kimlik bilgisi tanımlı değil.", null);
        // Yalnız HTTPS; düz HTTP yalnız geliştirmede AllowInsecureHttp ile.
        if (!Uri.TryCreate(credentials.BaseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || !(baseUri.Scheme == Uri.UriSchemeHttps || (baseUri.Scheme == Uri.UriSchemeHttp && _options.AllowInsecureHttp)))
            return new(EConnectCallOutcome.NotConfigured, null, "e-Belge adresi geçersiz (HTTPS olmalı).", null);
        var call = await SendAsync<LoginOutput>(() => new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "api/login"))
        {
            Content = JsonContent.Create(new { apiKey = credentials.ApiKey, username = credentials.UsernameEnc, password = credentials.PasswordEnc }, options: Json),
        }, _options.TimeoutSeconds, ct).ConfigureAwait(false);
        // A success without a token is downgraded to Failed, so an Ok login always carries a
        // non-empty token.
        return call.Ok && string.IsNullOrEmpty(call.Value?.Token)
            ? new(EConnectCallOutcome.Failed, null, "Login yanıtında oturum anahtarı yok.", null)
            : call;
    }

    /// <summary>
    /// Stores the session only on success, normalizing the address the same way as the validation
    /// above so relative paths resolve. A failed login leaves any existing cache entry as it was.
    /// </summary>
    public async Task<EConnectCall<LoginOutput>> LoginAsync(string tenantId, CancellationToken ct)
    {
        var credentials = await _credentials.LoadAsync(tenantId, ct).ConfigureAwait(false);
        var call = await LoginAsync(credentials, ct).ConfigureAwait(false);
        if (call.Ok)
            _sessions[tenantId] = (credentials.BaseUrl.Trim().TrimEnd('/') + "/", call.Value!.Token!);
        return call;
    }

    /// <summary>
    /// Removing a tenant with no session does nothing. The next CallAsync logs in again.
    /// </summary>
    public void InvalidateToken(string tenantId) => _sessions.TryRemove(tenantId, out _);

    /// <summary>
    /// String query values are escaped, while the integer appType is embedded as is.
    /// </summary>
    public Task<EConnectCall<GibUserList>> GetGibUserListAsync(string tenantId, int appType, string type, string identifier, CancellationToken ct) =>
        CallAsync<GibUserList>(tenantId, HttpMethod.Get,
            $"api/gib-users?appType={appType}&type={Uri.EscapeDataString(type)}&identifier={Uri.EscapeDataString(identifier)}", null, ct);

    /// <summary>
    /// The only call that overrides the default timeout, using the separate send timeout.
    /// </summary>
    public Task<EConnectCall<IReadOnlyList<OutputInvoiceModel>>> SendInvoiceModelAsync(string tenantId, IReadOnlyList<InputInvoiceModel> invoices, CancellationToken ct) =>
        CallAsync<IReadOnlyList<OutputInvoiceModel>>(tenantId, HttpMethod.Post, "api/invoices", invoices, ct, _options.SendTimeoutSeconds);

    /// <summary>
    /// The uuid list goes in the POST body as a JSON array.
    /// </summary>
    public Task<EConnectCall<DocumentList>> GetDocumentListGuidAsync(string tenantId, int appType, IReadOnlyList<string> guids, CancellationToken ct) =>
        CallAsync<DocumentList>(tenantId, HttpMethod.Post, $"api/documents/by-uuid?appType={appType}", guids, ct);

    /// <summary>
    /// The uuid is escaped because it forms a path segment.
    /// </summary>
    public Task<EConnectCall<DocumentContent>> GetDocumentFileAsync(string tenantId, int appType, string uuid, string tur, CancellationToken ct) =>
        CallAsync<DocumentContent>(tenantId, HttpMethod.Get,
            $"api/documents/{Uri.EscapeDataString(uuid)}/file?appType={appType}&type={Uri.EscapeDataString(tur)}", null, ct);

    public Task<EConnectCall<InvoiceIdAndDateModel>> GetLastInvoiceIdAndDateAsync(string tenantId, int appType, string seri, CancellationToken ct) =>
        CallAsync<InvoiceIdAndDateModel>(tenantId, HttpMethod.Get, $"api/series/last?appType={appType}&serial={Uri.EscapeDataString(seri)}", null, ct);

    public Task<EConnectCall<ResponseMessage>> CancelDocumentAsync(string tenantId, CancelDocumentInput input, CancellationToken ct) =>
        CallAsync<ResponseMessage>(tenantId, HttpMethod.Post, "api/documents/cancel", input, ct);

    /// <summary>
    /// The identifier is escaped into the path.
    /// </summary>
    public Task<EConnectCall<CreditInfo>> GetCustomerCreditCountAsync(string tenantId, string vknTckn, CancellationToken ct) =>
        CallAsync<CreditInfo>(tenantId, HttpMethod.Get, $"api/credits/{Uri.EscapeDataString(vknTckn)}", null, ct);

    /// <summary>Oturum (yoksa giriş) ile istek; 401 gelirse anahtar düşürülüp bir kez yeniden giriş yapılır.</summary>
    private async Task<EConnectCall<T>> CallAsync<T>(string tenantId, HttpMethod method, string path, object? body, CancellationToken ct, int? timeoutSeconds = null)
    {
        // The loop runs at most twice: the first attempt, then one retry after an Unauthorized
        // result.
        for (var attempt = 0; ; attempt++)
        {
            // The session is re-read from the cache after login because LoginAsync is what writes
            // it. If it is still absent, the login result is returned converted.
            if (!_sessions.TryGetValue(tenantId, out var session))
            {
                var login = await LoginAsync(tenantId, ct).ConfigureAwait(false);
                if (!login.Ok || !_sessions.TryGetValue(tenantId, out session))
                    return login.As<T>();
            }

            // The builder captures the current session, so the retry builds a new request with the
            // new token.
            var call = await SendAsync<T>(() =>
            {
                var request = new HttpRequestMessage(method, new Uri(new Uri(session.BaseUrl), path));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token);
                // Serializing by the runtime type writes the body's real members instead of
                // treating it as a plain object.
                if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
                return request;
            }, timeoutSeconds ?? _options.TimeoutSeconds, ct).ConfigureAwait(false);
            // A 403 also maps to Unauthorized and so also triggers the single relogin. A second
            // Unauthorized is returned to the caller.
            if (call.Outcome != EConnectCallOutcome.Unauthorized || attempt > 0)
                return call;
            // Dropping the token makes the next iteration log in fresh.
            InvalidateToken(tenantId);
        }
    }

    private async Task<EConnectCall<T>> SendAsync<T>(Func<HttpRequestMessage> build, int timeoutSeconds, CancellationToken ct)
    {
        // This token fires on caller cancellation or after timeoutSeconds. It bounds both the send
        // and the body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        using var request = build();
        HttpResponseMessage response;
        try
        {
            response = await _http.CreateClient(HttpClientName).SendAsync(request, timeout.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // A connection failure becomes NotReached, keeping the exception message as the
            // detail.
            return new(EConnectCallOutcome.NotReached, default, "e-Belge sağlayıcısına bağlanılamadı.", ex.Message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter lets caller cancellation escape as an exception. Only the internal
            // timeout becomes Indeterminate.
            return new(EConnectCallOutcome.Indeterminate, default, "e-Belge sağlayıcısı zamanında yanıt vermedi.", null);
        }

        using (response)
        {
            string text;
            try
            {
                // The body is read under the same timeout as the send.
                text = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                // Headers arrived but the body did not finish, so the call's effect is unknown and
                // the result is Indeterminate rather than Failed.
                return new(EConnectCallOutcome.Indeterminate, default, "e-Belge sağlayıcısının yanıtı yarıda kaldı.", null);
            }

            if (!response.IsSuccessStatusCode)
            {
                // For example, 403 gives Unauthorized, 503 gives Indeterminate and 404 or 422
                // gives Rejected. Codes are compared numerically, so every code of 500 or above is
                // Indeterminate.
                var outcome = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => EConnectCallOutcome.Unauthorized,
                    >= HttpStatusCode.InternalServerError => EConnectCallOutcome.Indeterminate,
                    _ => EConnectCallOutcome.Rejected,
                };
                // The detail field carries the numeric status as invariant text, for example
                // "404".
                return new(outcome, default, MessageOf(text), ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            try
            {
                // A literal JSON null yields a null value and the "empty" Failed result. Empty or
                // malformed text throws and yields the "unreadable" Failed result.
                var value = JsonSerializer.Deserialize<T>(text, Json);
                return value is null ? new(EConnectCallOutcome.Failed, default, "e-Belge sağlayıcısının yanıtı boş.", null) : EConnectCall<T>.Success(value);
            }
            catch (JsonException)
            {
                return new(EConnectCallOutcome.Failed, default, "e-Belge sağlayıcısının yanıtı okunamadı.", null);
            }
        }
    }

    /// <summary>Hata gövdesindeki "message" alanı; yoksa null.</summary>
    private static string? MessageOf(string text)
    {
        // An empty or invalid body, a non-object root, or a missing or non-string "message" all
        // return null.
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
