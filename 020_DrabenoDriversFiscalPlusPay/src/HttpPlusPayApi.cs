using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>
/// PlusPay cloud REST client: auth, reads, cancel and POS payment. Explicit timeouts, secrets redacted
/// from returned details, and error envelopes mapped to a stable outcome. 401/403 triggers exactly one
/// guarded re-authentication retry.
/// <para>
/// Real/dev contract differences reconciled: <c>merchant_id</c> is sent in <c>POST auth</c> only when
/// configured, and dev errors wrapped at <c>response.error_code</c> (dev <c>GENERAL_ERROR</c>) are recognised.
/// </para>
/// </summary>
public sealed class HttpPlusPayApi : IPlusPayApi
{
    /// <summary>
    /// Named client with its own timeouts and pooling.
    /// </summary>
    public const string HttpClientName = "pluspay-cloud";

    private const int MaxDetail = 400;
    private static readonly TimeSpan TurkeyOffset = TimeSpan.FromHours(3);

    /// <summary>
    /// Bearer tokens cached per endpoint+key+secret, so a register does not log in once per request.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> Tokens = new(StringComparer.Ordinal);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PlusPayConnectionOptions _options;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Creates the client.
    /// </summary>
    /// <param name="httpClientFactory">Source of the named pooled client.</param>
    /// <param name="options">Snapshot of the connection settings.</param>
    /// <param name="clock">Time source, for token expiry checks that tests can drive.</param>
    public HttpPlusPayApi(IHttpClientFactory httpClientFactory, PlusPayConnectionOptions options, TimeProvider? clock = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Drops the process-wide token cache. Test support: the cache is shared across driver instances, and a
    /// test that needs to observe a login failure must not be skipped because an earlier one is cached.
    /// </summary>
    internal static void ClearTokenCache() => Tokens.Clear();

    /// <summary>
    /// The cache key carries only the first 16 hex characters of a SHA-256 of the secret, so the
    /// secret itself is never held in the key. A changed secret, key or base URL gets its own entry
    /// rather than reusing a token issued for other credentials.
    /// </summary>
    private string TokenKey => _options.BaseUrl.TrimEnd('/') + "|" + _options.ApiKey + "|" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_options.SecretKey)))[..16];

    /// <inheritdoc />
    public async Task<PlusPayCall<PlusPayOrderCreated>> CreateOrderAsync(PlusPayOrderRequest request, CancellationToken ct)
    {
        PlusPayCall<JsonElement?> call = await SendAsync(HttpMethod.Post, "v1/orders", JsonSerializer.Serialize(request, PlusPayJson.Options), ct);
        if (!call.Ok)
        {
            return call.As<PlusPayOrderCreated>();
        }

        JsonElement root = call.Value!.Value;
        JsonElement? total = PlusPayJson.Find(root, "total_amount");
        return PlusPayCall<PlusPayOrderCreated>.Success(
            new PlusPayOrderCreated(PlusPayJson.FindString(root, "id"), PlusPayJson.ParseAmountMinor(total), PlusPayJson.ParseAmountMinor(PlusPayJson.Find(root, "amount_due")), total?.GetRawText()),
            call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<PlusPayCall<PlusPayOrderState>> GetOrderStateAsync(string orderCode, CancellationToken ct)
    {
        // The order code is escaped so slashes or query characters in it stay inside a single path
        // segment.
        PlusPayCall<JsonElement?> call = await SendAsync(HttpMethod.Get, "v1/payment/" + Uri.EscapeDataString(orderCode) + "/result-transactions", null, ct);
        if (!call.Ok)
        {
            return call.As<PlusPayOrderState>();
        }

        return PlusPayCall<PlusPayOrderState>.Success(PlusPayJson.ToOrderState(call.Value!.Value), call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<PlusPayCall<bool>> CancelOrderAsync(string orderCode, CancellationToken ct)
    {
        PlusPayCall<JsonElement?> call = await SendAsync(HttpMethod.Delete, "v1/orders/" + Uri.EscapeDataString(orderCode), null, ct);
        if (call.Ok)
        {
            return PlusPayCall<bool>.Success(true, call.HttpStatus ?? 200);
        }

        // An order that is already gone, or a rejection whose message contains this phrase, yields
        // Success(false). That means nothing was cancelled by this call, rather than a failure.
        if (call.Outcome == PlusPayCallOutcome.NotFound || (call.Outcome == PlusPayCallOutcome.Rejected && call.Message is not null && call.Message.Contains("iptal edilmiş", StringComparison.OrdinalIgnoreCase)))
        {
            return PlusPayCall<bool>.Success(false, call.HttpStatus ?? 404);
        }

        return call.As<bool>();
    }

    /// <inheritdoc />
    public async Task<PlusPayCall<PlusPayPaymentResult>> StartPaymentAsync(string orderCode, PlusPayStartRequest request, CancellationToken ct)
    {
        PlusPayCall<JsonElement?> call = await SendAsync(HttpMethod.Post, "v1/payment/" + Uri.EscapeDataString(orderCode) + "/start", JsonSerializer.Serialize(request, PlusPayJson.Options), ct);
        if (!call.Ok)
        {
            return call.As<PlusPayPaymentResult>();
        }

        return PlusPayCall<PlusPayPaymentResult>.Success(PlusPayJson.ToPaymentResult(call.Value!.Value), call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<PlusPayCall<PlusPayPaymentResult>> GetPaymentResultAsync(string orderCode, string? transactionId, CancellationToken ct)
    {
        // The transaction_id query is added only when a non-blank id is given; otherwise the
        // server picks the result by order alone.
        string path = "v1/payment/" + Uri.EscapeDataString(orderCode) + "/result" + (string.IsNullOrWhiteSpace(transactionId) ? string.Empty : "?transaction_id=" + Uri.EscapeDataString(transactionId));
        PlusPayCall<JsonElement?> call = await SendAsync(HttpMethod.Get, path, null, ct);
        if (!call.Ok)
        {
            return call.As<PlusPayPaymentResult>();
        }

        return PlusPayCall<PlusPayPaymentResult>.Success(PlusPayJson.ToPaymentResult(call.Value!.Value), call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<PlusPayCall<PlusPayPaymentResult>> CancelPaymentAsync(string orderCode, PlusPayCancelRequest request, CancellationToken ct)
    {
        PlusPayCall<JsonElement?> call = await SendAsync(HttpMethod.Post, "v1/payment/" + Uri.EscapeDataString(orderCode) + "/cancel", JsonSerializer.Serialize(request, PlusPayJson.Options), ct);
        if (!call.Ok)
        {
            return call.As<PlusPayPaymentResult>();
        }

        return PlusPayCall<PlusPayPaymentResult>.Success(PlusPayJson.ToPaymentResult(call.Value!.Value), call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<PlusPayCall<IReadOnlyList<PlusPayPos>>> ListPosAsync(CancellationToken ct)
    {
        PlusPayCall<JsonElement?> call = await SendAsync(HttpMethod.Get, "v1/pos", null, ct);
        if (!call.Ok)
        {
            return call.As<IReadOnlyList<PlusPayPos>>();
        }

        IReadOnlyList<PlusPayPos> rows = PlusPayJson.Items(call.Value!.Value, "data", "items")
            .Select(e => new PlusPayPos(PlusPayJson.FindString(e, "id"), PlusPayJson.FindString(e, "title"), PlusPayJson.FindString(e, "terminal_id"), PlusPayJson.FindString(e, "serial_no"), PlusPayJson.FindString(e, "status")))
            .ToList();
        return PlusPayCall<IReadOnlyList<PlusPayPos>>.Success(rows, call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<PlusPayCall<PlusPayPosStatus>> GetPosStatusAsync(string serialNo, CancellationToken ct)
    {
        PlusPayCall<JsonElement?> call = await SendAsync(HttpMethod.Get, "v1/pos/status/" + Uri.EscapeDataString(serialNo), null, ct);
        if (!call.Ok)
        {
            return call.As<PlusPayPosStatus>();
        }

        // The status may arrive as a one element array or as a bare object.
        JsonElement root = call.Value!.Value;
        if (root.ValueKind == JsonValueKind.Array)
        {
            // An empty array yields a default element, so the lookups below receive an Undefined
            // value instead of throwing.
            root = root.EnumerateArray().FirstOrDefault();
        }

        // Both spellings of the battery field are accepted.
        return PlusPayCall<PlusPayPosStatus>.Success(
            new PlusPayPosStatus(PlusPayJson.FindBool(root, "online_status"), PlusPayJson.FindString(root, "app_version"), PlusPayJson.FindInt(root, "batery_status", "battery_status")),
            call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<PlusPayCall<bool>> EndOfDayAsync(string serialNo, CancellationToken ct)
    {
        PlusPayCall<JsonElement?> call = await SendAsync(HttpMethod.Get, "v1/pos/" + Uri.EscapeDataString(serialNo) + "/end-of-day", null, ct);
        if (!call.Ok)
        {
            return call.As<bool>();
        }

        // A body without an explicit completed flag, including an empty one, counts as completed.
        bool? completed = call.Value is { ValueKind: JsonValueKind.Object } result ? PlusPayJson.FindBool(result, "completed") : null;
        return PlusPayCall<bool>.Success(completed ?? true, call.HttpStatus ?? 200);
    }

    private async Task<PlusPayCall<string>> TokenAsync(bool forceRefresh, CancellationToken ct)
    {
        // A cached token is reused only while it has more than five minutes left. For example, a
        // token expiring at 12:04 is refreshed at 12:00, so it cannot lapse mid-request. A forced
        // refresh skips the cache entirely.
        if (!forceRefresh && Tokens.TryGetValue(TokenKey, out (string Token, DateTimeOffset Expires) cached) && cached.Expires > _clock.GetUtcNow().AddMinutes(5))
        {
            return PlusPayCall<string>.Success(cached.Token, 200);
        }

        Dictionary<string, string?> credentials = new()
        {
            ["api_key"] = _options.ApiKey,
            ["secret_key"] = _options.SecretKey,
            ["merchant_id"] = string.IsNullOrWhiteSpace(_options.MerchantId) ? null : _options.MerchantId
        };
        // Null entries are dropped before serialising, so an unset merchant_id is omitted from the
        // body rather than sent as null.
        string body = JsonSerializer.Serialize(credentials.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!), PlusPayJson.Options);

        PlusPayCall<JsonElement?> call = await SendRawAsync(HttpMethod.Post, "v1/auth", body, token: null, ct);
        if (!call.Ok)
        {
            // A rejected login is reported as Unauthorized so callers see a credential problem.
            // SendAsync returns this directly, so a failed login is never retried.
            return call.Outcome is PlusPayCallOutcome.Rejected or PlusPayCallOutcome.Unauthorized
                ? new PlusPayCall<string>(PlusPayCallOutcome.Unauthorized, null, call.HttpStatus, call.ErrorCode, call.Message, call.Detail)
                : call.As<string>();
        }

        JsonElement root = call.Value!.Value;
        string? token = PlusPayJson.FindString(root, "access_token");
        if (string.IsNullOrWhiteSpace(token))
        {
            return new PlusPayCall<string>(PlusPayCallOutcome.Unauthorized, null, call.HttpStatus, null, "token alınamadı", "POST v1/auth: access_token yok");
        }

        // `expires_in` is documented as a local datetime, not a duration. Parse tolerantly and fall back to
        // one hour, so a format slip cannot make every later request fail.
        string? expires = PlusPayJson.FindString(root, "expires_in");
        // The expiry is read as a wall-clock time at a fixed +03:00 offset. For example, a value
        // of 15:30 becomes 12:30 UTC. Any other format, or a missing value, falls back to one hour
        // from now.
        DateTimeOffset expiresAt = DateTime.TryParseExact(expires ?? string.Empty, ["yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            ? new DateTimeOffset(parsed, TurkeyOffset)
            : _clock.GetUtcNow().AddHours(1);

        Tokens[TokenKey] = (token, expiresAt);
        return PlusPayCall<string>.Success(token, 200);
    }

    private async Task<PlusPayCall<JsonElement?>> SendAsync(HttpMethod method, string relativePath, string? jsonBody, CancellationToken ct)
    {
        // At most two passes. The second forces a fresh login; any other outcome, or an
        // Unauthorized on the second pass, is returned as is.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            PlusPayCall<string> token = await TokenAsync(attempt > 0, ct);
            if (!token.Ok)
            {
                return token.As<JsonElement?>();
            }

            PlusPayCall<JsonElement?> call = await SendRawAsync(method, relativePath, jsonBody, token.Value, ct);
            if (call.Outcome != PlusPayCallOutcome.Unauthorized || attempt > 0)
            {
                return call;
            }

            // The server may discard a token before its advertised expiry. Re-authenticate once.
            Tokens.TryRemove(TokenKey, out _);
        }

        // Every path through the loop returns, so this line is never reached; it exists only so
        // the method compiles.
        throw new InvalidOperationException("unreachable");
    }

    private async Task<PlusPayCall<JsonElement?>> SendRawAsync(HttpMethod method, string relativePath, string? jsonBody, string? token, CancellationToken ct)
    {
        string root = _options.BaseUrl.TrimEnd('/') + "/";
        using HttpRequestMessage request = new(method, new Uri(new Uri(root), relativePath));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // These headers go on every call, the auth call included.
        request.Headers.TryAddWithoutValidation("lang", "tr");
        request.Headers.TryAddWithoutValidation("User-Agent", string.IsNullOrWhiteSpace(_options.Agent) ? "DrabenoPOS" : _options.Agent);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // The branch header goes on authenticated calls only, never on the auth call.
        if (token is not null && !string.IsNullOrWhiteSpace(_options.BranchCode))
        {
            request.Headers.TryAddWithoutValidation("branch_code", _options.BranchCode);
        }

        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        // A named client isolates pooling and timeouts from the rest of the process.
        HttpClient client = _httpClientFactory.CreateClient(HttpClientName);
        // HttpClient's own timeout is disabled so it cannot fire first and surface as a plain
        // cancellation indistinguishable from the caller's.
        client.Timeout = Timeout.InfiniteTimeSpan;

        // The timeout is enforced by the token below rather than by HttpClient.Timeout, so it stays visible
        // to the indeterminate/not-reached decision below.
        using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(Math.Clamp(_options.TimeoutSeconds, 3, 120)));
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        string what = $"{method} {relativePath}";
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new PlusPayCall<JsonElement?>(PlusPayCallOutcome.Indeterminate, null, null, null, "zaman aşımı", what);
        }
        catch (HttpRequestException http) when (http.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError or HttpRequestError.ProxyTunnelError)
        {
            return new PlusPayCall<JsonElement?>(PlusPayCallOutcome.NotReached, null, null, null, "bağlantı kurulamadı", $"{what}: {http.HttpRequestError}");
        }
        catch (HttpRequestException http)
        {
            return new PlusPayCall<JsonElement?>(PlusPayCallOutcome.Indeterminate, null, null, null, "yanıt alınamadı", $"{what}: {http.HttpRequestError}");
        }

        using (response)
        {
            string text;
            try
            {
                text = await response.Content.ReadAsStringAsync(linked.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException)
            {
                // Headers arrived but the body did not, so for a state-changing call the server may have
                // acted on it.
                return new PlusPayCall<JsonElement?>(response.IsSuccessStatusCode ? PlusPayCallOutcome.Indeterminate : PlusPayCallOutcome.ServerError, null, (int)response.StatusCode, null, "yanıt gövdesi okunamadı", what);
            }

            JsonElement? json = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    using JsonDocument document = JsonDocument.Parse(text);
                    // The clone is required because the document is disposed at the end of this
                    // block, which would invalidate its RootElement.
                    json = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // An unparseable body is treated as having no JSON. The status checks below
                    // decide whether that counts as Indeterminate or as an error.
                    json = null;
                }
            }

            int status = (int)response.StatusCode;
            (string? errorCode, string? errorMessage, int? envelopeStatus) = ExtractError(json);
            // Redaction runs before truncation, so a secret cut by the 400-character limit cannot
            // leave a partial copy in the detail.
            string detail = $"{what} → {status} {Truncate(Redact(text, token))}";

            // A missing `error_code` does not prove success: a non-JSON page served with HTTP 200 must be
            // `Indeterminate`, never `Ok`. Only a clean envelope on a good status is success.
            if (response.IsSuccessStatusCode && errorCode is null)
            {
                if (json is null)
                {
                    // An empty body on a success status is Ok with a default JsonElement whose
                    // ValueKind is Undefined. Callers must tolerate that; EndOfDayAsync, for
                    // instance, checks for an object first.
                    return string.IsNullOrWhiteSpace(text)
                        ? new PlusPayCall<JsonElement?>(PlusPayCallOutcome.Ok, default(JsonElement), status, null, null, null)
                        : new PlusPayCall<JsonElement?>(PlusPayCallOutcome.Indeterminate, null, status, null, "yanıt JSON değil", detail);
                }

                return new PlusPayCall<JsonElement?>(PlusPayCallOutcome.Ok, json, status, null, null, null);
            }

            // An error envelope under a 2xx status uses the envelope's own status. When the
            // envelope has none, 400 is assumed, which maps to Rejected below.
            int effective = response.IsSuccessStatusCode ? (envelopeStatus ?? 400) : status;
            string? redacted = errorMessage is null ? null : Redact(errorMessage, token);
            PlusPayCallOutcome outcome;
            if (effective is >= 400 and < 500)
            {
                outcome = effective switch
                {
                    401 or 403 => PlusPayCallOutcome.Unauthorized,
                    404 => PlusPayCallOutcome.NotFound,
                    409 => PlusPayCallOutcome.Conflict,
                    429 => PlusPayCallOutcome.RateLimited,
                    408 => PlusPayCallOutcome.Indeterminate,
                    _ => errorCode == "GENERAL_ERROR" ? PlusPayCallOutcome.ServerError : PlusPayCallOutcome.Rejected
                };
            }
            else
            {
                outcome = PlusPayCallOutcome.ServerError;
            }

            return new PlusPayCall<JsonElement?>(outcome, null, effective, errorCode, redacted, detail);
        }
    }

    /// <summary>
    /// Pulls <c>(error_code, message, status)</c> out of either the real envelope (<c>error_code</c> at the
    /// root), or the dev shape that wraps it under <c>response</c>, possibly under a NestJS
    /// <c>HttpError</c> wrapper.
    /// </summary>
    internal static (string? ErrorCode, string? Message, int? Status) ExtractError(JsonElement? json)
    {
        if (json is not { ValueKind: JsonValueKind.Object } root)
        {
            return (null, null, null);
        }

        string? rootCode = PlusPayJson.FindString(root, "error_code");
        if (rootCode is not null)
        {
            return (rootCode, PlusPayJson.FindString(root, "message"), PlusPayJson.FindInt(root, "status", "status_code"));
        }

        // The NestJS wrapper puts its own fields at the root and the business payload under `response`.
        // Recognising that shape by `name == HttpError`, or by an `error_code` one level down, keeps a
        // business-level `response.code` (which is a *success* marker) from being mistaken for an error.
        bool isWrapper = string.Equals(PlusPayJson.FindString(root, "name"), "HttpError", StringComparison.OrdinalIgnoreCase);
        JsonElement? nested = PlusPayJson.Find(root, "response");
        // Only the wrapper marker or an error_code nested under response signals an error. Any
        // other object is a normal payload.
        if (!isWrapper && (nested is not { ValueKind: JsonValueKind.Object } inner || PlusPayJson.FindString(inner, "error_code") is null))
        {
            return (null, null, null);
        }

        // A wrapper without an object-valued response reads its fields from the root. A missing
        // code becomes HTTP_ERROR so the result still counts as an error.
        JsonElement response = nested is { ValueKind: JsonValueKind.Object } r ? r : root;
        string code = PlusPayJson.FindString(response, "error_code") ?? "HTTP_ERROR";
        string? message = PlusPayJson.FindString(response, "message") ?? PlusPayJson.FindString(root, "message");
        // The root status is preferred over the nested one. Key spellings differ by level.
        int? status = PlusPayJson.FindInt(root, "status", "statusCode") ?? PlusPayJson.FindInt(response, "statusCode", "status");
        return (code, message, status);
    }

    private string Redact(string text, string? token)
    {
        foreach (string? secret in new[] { _options.SecretKey, token })
        {
            // Secrets shorter than four characters are not replaced. Masking every occurrence of
            // such a short string would garble unrelated text.
            if (!string.IsNullOrEmpty(secret) && secret.Length >= 4)
            {
                text = text.Replace(secret, "***", StringComparison.Ordinal);
            }
        }

        return text;
    }

    private static string Truncate(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        string flat = text.ReplaceLineEndings(" ");
        // Line breaks are flattened so the detail stays on one line. Anything beyond 400
        // characters is cut and marked with an ellipsis.
        return flat.Length <= MaxDetail ? flat : flat[..MaxDetail] + "…";
    }
}
