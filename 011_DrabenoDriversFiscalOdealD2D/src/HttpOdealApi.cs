/*
 * Wraps the ODEAL d2d HTTP API behind IOdealApi: each public method builds a path, an optional
 * JSON body and optional extra headers, then passes them to SendAsync. SendAsync sends one request
 * and sorts the outcome into an OdealCallOutcome. On success it returns the parsed root element.
 * Each public method then either forwards a failed call unchanged through As or reads its own
 * fields from that element. ExtractError, Redact and Truncate support SendAsync by pulling the
 * provider's error code and message out of the body and masking the configured keys in diagnostic
 * text.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// <see cref="IOdealApi"/> implementasyonu — ODEAL d2d API'sini HTTP üzerinden çağırır.
/// </summary>
/// <remarks>
/// Her istekte üç kimlik başlığı gönderilir: <c>X-ODEAL-MERCHANT-KEY</c> + <c>X-ODEAL-SECRET-KEY</c>
/// + <c>X-ODEAL-AGENT</c>. Gövde yalnızca bir JSON metni verildiğinde eklenir.
/// </remarks>
public sealed class HttpOdealApi : IOdealApi
{
    /// <summary>
    /// ODEAL için adlandırılmış <see cref="System.Net.Http.HttpClient"/> adı.
    /// </summary>
    public const string HttpClientName = "odeal-d2d";

    /// <summary>Tanı metni için üst sınır (karakter).</summary>
    private const int MaxDetail = 400;

    /// <summary>
    /// The factory and options are only read after construction, so one instance can serve
    /// concurrent calls; each call creates its own request, client and token sources.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly OdealConnectionOptions _options;

    /// <summary>Örnek oluşturur.</summary>
    /// <param name="httpClientFactory">İstemci fabrikası; zaman aşımı istemcide değil, her istekte
    /// iptal belirteciyle uygulanır.</param>
    /// <param name="options">ODEAL bağlantı ayarları (bkz. <see cref="OdealConnectionOptions"/>).</param>
    public HttpOdealApi(IHttpClientFactory httpClientFactory, OdealConnectionOptions options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    /// <inheritdoc />
    public async Task<OdealCall<long?>> CreateBasketAsync(OdealBasketRequest request, CancellationToken ct)
    {
        // A successful post whose body has no object-valued "result" still counts as success, but
        // with a null basket id; callers must handle a missing id.
        var json = JsonSerializer.Serialize(request, OdealJson.Options);
        var call = await SendAsync(HttpMethod.Post, "basket", json, null, ct);
        if (!call.Ok) return call.As<long?>();

        long? basketId = null;
        if (call.Value is { } root)
        {
            var result = OdealJson.Find(root, "result");
            if (result is { ValueKind: JsonValueKind.Object })
                basketId = OdealJson.FindLong(result.Value, "id");
        }

        // When no status is recorded, 200 is assumed; the same fallback is used in the other read
        // methods.
        return OdealCall<long?>.Success(basketId, call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<OdealCall<IReadOnlyList<OdealOpenBasket>>> ListOpenBasketsAsync(string? referenceCode, CancellationToken ct)
    {
        // A blank code lists without a filter ("basket/list"); otherwise the code is escaped, so
        // "A B" becomes "basket/list?referenceCode=A%20B".
        var path = "basket/list" + (string.IsNullOrWhiteSpace(referenceCode)
            ? string.Empty
            : "?referenceCode=" + Uri.EscapeDataString(referenceCode));
        // The device key travels as a request header named externalDeviceKey, not as a query
        // parameter.
        var call = await SendAsync(HttpMethod.Get, path, null,
            new Dictionary<string, string> { ["externalDeviceKey"] = _options.ExternalDeviceKey }, ct);
        if (!call.Ok) return call.As<IReadOnlyList<OdealOpenBasket>>();

        const string refKey = "referenceCode";
        // Each item of the "baskets" array becomes one OdealOpenBasket whose reference is looked
        // up under any of the listed alternative names; an empty or unparsable body yields an
        // empty list.
        var baskets = call.Value is { } root
            ? OdealJson.ArrayItems(root, "baskets")
                .Select(e => new OdealOpenBasket(OdealJson.FindString(e, refKey, "basketReferenceCode", "basketRefCode", "refCode")))
                .ToList()
            : new List<OdealOpenBasket>();
        return OdealCall<IReadOnlyList<OdealOpenBasket>>.Success(baskets, call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<OdealCall<bool>> DeleteBasketAsync(string referenceCode, CancellationToken ct)
    {
        // Both the reference code and the device key are sent as headers; the request has no body.
        var call = await SendAsync(HttpMethod.Delete, "basket/delete", null,
            new Dictionary<string, string>
            {
                ["referenceCode"] = referenceCode,
                ["externalDeviceKey"] = _options.ExternalDeviceKey,
            }, ct);

        // true means this call removed the basket; the branch below returns false for a basket
        // that was already gone, so callers see success in both cases.
        if (call.Ok) return OdealCall<bool>.Success(true, call.HttpStatus ?? 204);

        // 404 ya da 60017 → kayıt zaten silinmiş.
        if (call.HttpStatus == (int)HttpStatusCode.NotFound || call.ErrorCode == OdealCodeMap.UnmatchedRecord)
            return OdealCall<bool>.Success(false, call.HttpStatus ?? (int)HttpStatusCode.NotFound);

        // Any other failure is passed through with its original outcome, code and detail.
        return call.As<bool>();
    }

    /// <inheritdoc />
    public async Task<OdealCall<IReadOnlyList<OdealTransactionRow>>> GetTransactionsAsync(string basketReferenceCode, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Both dates are formatted with the invariant culture as year-month-day, so the current
        // culture cannot change digits or separators; the basket code is URI-escaped.
        var path = "report/transactions?beginDate=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            + "&endDate=" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            + "&basketReferenceCode=" + Uri.EscapeDataString(basketReferenceCode);
        var call = await SendAsync(HttpMethod.Get, path, null, null, ct);
        if (!call.Ok) return call.As<IReadOnlyList<OdealTransactionRow>>();

        // Rows are read from the "transactions" array, with "report" accepted as an alternative
        // name.
        var rows = call.Value is { } root
            ? OdealJson.ArrayItems(root, "transactions", "report").Select(ToRow).ToList()
            : new List<OdealTransactionRow>();
        return OdealCall<IReadOnlyList<OdealTransactionRow>>.Success(rows, call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<OdealCall<OdealProfile>> GetProfileAsync(CancellationToken ct)
    {
        var call = await SendAsync(HttpMethod.Get, "profile/details", null, null, ct);
        if (!call.Ok) return call.As<OdealProfile>();

        // An empty or non-JSON success body leaves a default element here rather than a null.
        var root = call.Value.GetValueOrDefault();
        var result = OdealJson.Find(root, "result");
        // Profile fields are read from "result" when it is an object, otherwise straight from the
        // root.
        var profile = result is { ValueKind: JsonValueKind.Object } r ? r : root;

        return OdealCall<OdealProfile>.Success(new OdealProfile(
            OdealJson.FindString(profile, "profileType"),
            OdealJson.FindLong(profile, "terminalId"),
            OdealJson.FindLong(profile, "organisationId")), call.HttpStatus ?? 200);
    }

    /// <inheritdoc />
    public async Task<OdealCall<string?>> CancelPaymentAsync(string basketReferenceCode, CancellationToken ct)
    {
        // The anonymous object yields a single basketReferenceCode property, serialized with the
        // shared OdealJson options.
        var json = JsonSerializer.Serialize(new { basketReferenceCode }, OdealJson.Options);
        var call = await SendAsync(HttpMethod.Put, "payment/cancel", json, null, ct);
        if (!call.Ok) return call.As<string?>();

        // The message stays null unless the response carries an object-valued "result".
        string? message = null;
        if (call.Value is { } root && OdealJson.Find(root, "result") is { ValueKind: JsonValueKind.Object } result)
            message = OdealJson.FindString(result, "message");

        return OdealCall<string?>.Success(message, call.HttpStatus ?? 200);
    }

    /// <summary>
    /// The amount is kept twice: parsed into minor units and as raw text. The raw text is the
    /// string content for a JSON string, the JSON text for any other kind, and null when the field
    /// is missing.
    /// </summary>
    private static OdealTransactionRow ToRow(JsonElement e)
    {
        var amount = OdealJson.Find(e, "amount");
        return new OdealTransactionRow(
            BasketReferenceCode: OdealJson.FindString(e, "basketReferenceCode", "basketRefCode", "referenceCode"),
            PaymentId: OdealJson.FindString(e, "paymentId", "paymentRefCode"),
            CurrentStatus: OdealJson.FindString(e, "currentStatus", "status"),
            AmountMinor: OdealJson.ParseAmountMinor(amount),
            AmountRaw: amount is { ValueKind: JsonValueKind.String } sElem ? sElem.GetString() : amount?.GetRawText(),
            InvoiceNumber: OdealJson.FindString(e, "invoiceNumber"),
            BasketStatus: OdealJson.FindString(e, "basketStatus"));
    }

    /// <summary>
    /// Tek bir HTTP çağrısı: isteği kur → gönder → yanıtı parse et → <see cref="OdealCallOutcome"/>'a sınıflandır.
    /// </summary>
    /// <remarks>
    /// Zaman aşımı ve yanıtın alınamadığı durumlar sonucu belirsiz sayılır; bağlantının hiç kurulamadığı
    /// durumlar ağ hatasıdır.
    /// </remarks>
    /// <param name="method">HTTP yöntemi.</param>
    /// <param name="relativePath"><see cref="OdealConnectionOptions.BaseUrl"/>'e göreli yol.</param>
    /// <param name="jsonBody">Gövde JSON'u; <see langword="null"/> ise gövdesiz istek.</param>
    /// <param name="extraHeaders">İstek başlıklarına ek olarak eklenecek başlıklar (ör. <c>externalDeviceKey</c>).</param>
    /// <param name="ct">Dış iptal belirteci.</param>
    private async Task<OdealCall<JsonElement?>> SendAsync(HttpMethod method, string relativePath, string? jsonBody, Dictionary<string, string>? extraHeaders, CancellationToken ct)
    {
        // These are declared outside the try so the finally block can dispose whatever was created
        // before an early return or exception.
        HttpRequestMessage? request = null;
        CancellationTokenSource? timeoutCts = null;
        CancellationTokenSource? linkedCts = null;
        HttpResponseMessage? response = null;
        try
        {
            var baseUrl = _options.BaseUrl.TrimEnd('/') + "/";
            request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl), relativePath));
            request.Headers.TryAddWithoutValidation("X-ODEAL-MERCHANT-KEY", _options.MerchantKey);
            request.Headers.TryAddWithoutValidation("X-ODEAL-SECRET-KEY", _options.SecretKey);
            request.Headers.TryAddWithoutValidation("X-ODEAL-AGENT",
                string.IsNullOrWhiteSpace(_options.Agent) ? "DrabenoPOS" : _options.Agent);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Extra headers are added after the fixed identity headers and, like them, are not
            // format-validated.
            if (extraHeaders is not null)
                foreach (var (name, value) in extraHeaders)
                    request.Headers.TryAddWithoutValidation(name, value);
            if (jsonBody is not null)
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            // Zaman aşımı istemcide değil, aşağıdaki belirteçle uygulanır.
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // With the client timeout disabled, the linked token below is the only time limit on
            // sending and reading.
            client.Timeout = Timeout.InfiniteTimeSpan;

            // Zaman aşımı dış iptalden ayrı tutulur; yalnızca zaman aşımı bir sonuç olarak döner.
            timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Clamp(_options.TimeoutSeconds, 3, 120)));
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            try
            {
                // If the caller's token is cancelled, the OperationCanceledException is not caught
                // by the filtered handler below and propagates to the caller.
                response = await client.SendAsync(request, linkedCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A timeout is reported as Unknown, not as a failure, because the request may
                // already have reached the provider.
                return new OdealCall<JsonElement?>(OdealCallOutcome.Unknown, null, null, null,
                    "zaman aşımı", $"{method} {relativePath}");
            }
            catch (HttpRequestException ex) when (ex.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError or HttpRequestError.ProxyTunnelError)
            {
                // These errors mean no connection was made, so the request cannot have been
                // processed; this is the only path that yields NetworkError.
                return new OdealCall<JsonElement?>(OdealCallOutcome.NetworkError, null, null, null,
                    "bağlantı kurulamadı", $"{method} {relativePath}: {ex.HttpRequestError}");
            }
            catch (HttpRequestException ex)
            {
                return new OdealCall<JsonElement?>(OdealCallOutcome.Unknown, null, null, null,
                    "yanıt alınamadı", $"{method} {relativePath}: {ex.HttpRequestError}");
            }

            // The response is disposed here, not in the finally block; on earlier returns it is
            // still null.
            using (response)
            {
                string? body;
                try
                {
                    body = await response.Content.ReadAsStringAsync(linkedCts.Token);
                }
                catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException)
                {
                    // If the body cannot be read, a 2xx status makes the result Unknown because
                    // the operation may have succeeded; any other status is treated as a
                    // ProviderError.
                    return new OdealCall<JsonElement?>(
                        response.IsSuccessStatusCode ? OdealCallOutcome.Unknown : OdealCallOutcome.ProviderError,
                        null, (int)response.StatusCode, null,
                        "yanıt gövdesi okunamadı", $"{method} {relativePath}");
                }

                JsonElement? json = null;
                if (!string.IsNullOrWhiteSpace(body))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        // Clone detaches the root from the JsonDocument, which is disposed at the
                        // end of this block.
                        json = doc.RootElement.Clone();
                    }
                    catch (JsonException)
                    {
                        // A body that is not valid JSON is treated like an empty one, so
                        // classification below rests on the status code alone.
                        json = null;
                    }
                }

                var status = (int)response.StatusCode;
                var (errorCode, errorText) = ExtractError(json);
                var rawSummary = errorText is null ? null : Redact(errorText);
                // The detail text carries the method, path, status and the body, with the keys
                // masked and the body flattened and truncated; the error message gets the same
                // masking.
                var detail = $"{method} {relativePath} → {status} {Truncate(Redact(body))}";

                // 2xx yanıtta 59990-60099 aralığında bir hata kodu varsa ve `result` alanı yoksa çağrı başarısız sayılır.
                if (response.IsSuccessStatusCode)
                {
                    // Example: a 200 response with {"errorCode":60017} and no "result" becomes
                    // Rejected, or CredentialProblem if the code is mapped that way. The same code
                    // next to a "result" field still counts as Ok.
                    if (errorCode is >= 59990 and <= 60099
                        && (json is null || OdealJson.Find(json.Value, "result") is null))
                    {
                        return new OdealCall<JsonElement?>(OdealCodeMap.IsCredentialProblem(errorCode)
                                ? OdealCallOutcome.CredentialProblem
                                : OdealCallOutcome.Rejected, null, status, errorCode, rawSummary, detail);
                    }

                    return new OdealCall<JsonElement?>(OdealCallOutcome.Ok, json, status, null, null, null);
                }

                // 401/403 ya da kimlik bilgisi kökenli hata kodu.
                if (status is 401 or 403 || OdealCodeMap.IsCredentialProblem(errorCode))
                    return new OdealCall<JsonElement?>(OdealCallOutcome.CredentialProblem, null, status, errorCode, rawSummary, detail);

                // 408 dışındaki 4xx: istek reddedildi; geri kalanı sağlayıcı hatası.
                if (status is >= 400 and < 500 and not 408)
                    return new OdealCall<JsonElement?>(OdealCallOutcome.Rejected, null, status, errorCode, rawSummary, detail);

                // Non-success statuses outside 400–499, and 408, end here, including 5xx and any
                // 3xx response that reaches this point.
                return new OdealCall<JsonElement?>(OdealCallOutcome.ProviderError, null, status, errorCode, rawSummary, detail);
            }
        }
        finally
        {
            // The linked source is disposed before the timeout source it depends on.
            linkedCts?.Dispose();
            timeoutCts?.Dispose();
            request?.Dispose();
        }
    }

    /// <summary>
    /// Yanıt gövdesinden hata kodunu ve mesajını çıkarır; önce <c>error</c>/<c>errors</c> düğümüne,
    /// sonra köke bakar.
    /// </summary>
    internal static (int? Code, string? Message) ExtractError(JsonElement? json)
    {
        // Anything but a JSON object, including null, an array or an unparsed body, yields no code
        // and no message.
        if (json is not { ValueKind: JsonValueKind.Object } root)
            return (null, null);

        var node = root;
        // An object under "error" or "errors" is used first; failing that, the first element of an
        // array under those names is used if it is an object. Otherwise fields are read from the
        // root.
        if (OdealJson.Find(root, "error", "errors") is { ValueKind: JsonValueKind.Object } errObj)
        {
            node = errObj;
        }
        else if (OdealJson.Find(root, "error", "errors") is { ValueKind: JsonValueKind.Array } arr
            && arr.GetArrayLength() > 0 && arr[0].ValueKind == JsonValueKind.Object)
        {
            node = arr[0];
        }

        // Example: {"error":{"code":60017,"message":"x"}} gives code 60017 from the node. If the
        // node has no code, the root's errorCode or code is tried.
        var code = OdealJson.FindLong(node, "errorCode", "code", "statusCode", "status") ?? OdealJson.FindLong(root, "errorCode", "code");
        var message = OdealJson.FindString(node, "userMessage", "message", "errorMessage", "description", "detail", "error")
                      ?? OdealJson.FindString(root, "userMessage", "message", "errorMessage");
        // A code outside the int range is dropped rather than wrapped: 5000000000 gives a null
        // code.
        int? narrowCode = code is >= int.MinValue and <= int.MaxValue ? (int)code.Value : null;
        return (narrowCode, message);
    }

    /// <summary>
    /// <see cref="OdealConnectionOptions.SecretKey"/> ve <see cref="OdealConnectionOptions.MerchantKey"/> değerlerini
    /// metinde <c>***</c> ile değiştirir (4 karakterden kısa değerler atlanır).
    /// </summary>
    private string Redact(string text)
    {
        foreach (var secret in new[] { _options.SecretKey, _options.MerchantKey })
        {
            // Values shorter than four characters are left unmasked, so a very short key does not
            // blank out every matching fragment of the text.
            if (string.IsNullOrEmpty(secret) || secret.Length < 4)
                continue;
            // Matching is ordinal and case-sensitive; the secret key is masked before the merchant
            // key.
            text = text.Replace(secret, "***", StringComparison.Ordinal);
        }

        return text;
    }

    private static string Truncate(string text)
    {
        // Null or empty input gives an empty string, so the detail line stays well-formed.
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        var singleLine = text.ReplaceLineEndings(" ");
        // Line breaks become spaces first. A 450-character text is cut to 400 characters plus "…",
        // 401 in total; text of 400 characters or fewer is returned whole.
        return singleLine.Length <= MaxDetail ? singleLine : singleLine[..MaxDetail] + "…";
    }
}
