/*
 * Implements the bridge contract against a cloud basket API for one configured terminal. Every
 * call runs CallAsync, then TokenAsync (a cached client-credentials bearer guarded by a
 * semaphore), then SendAsync (one HTTP exchange with its own clamped timeout). Results travel as
 * BridgeCall values, and Forward retypes a failure without losing its kind, status or error code.
 * Business refusals (403, 404, 409, 400, 422) become successful "not ready" snapshots or "refused"
 * basket records, while transport and other failures are passed on. ToRecord maps cloud basket
 * JSON to BasketRecord, and basket outcomes are polled until settled.
 */
using System.Net.Http.Headers;
using Drabeno.TokenBridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>
/// Kablosuz hat: <see cref="ITokenBridgeClient"/> sözleşmesini Token bulut API'si üzerinden yazar.
/// Sepetleri bulut tutar; sonuç, sepet sonuçlanana dek <see cref="TokenCloudOptions.PollInterval"/>
/// aralıkla sorulur.
/// </summary>
public sealed class TokenCloudClient : ITokenBridgeClient
{
    private readonly IHttpClientFactory _factory;
    private readonly TokenCloudOptions _options;
    /// <summary>
    /// Fixed at construction and reported as the health start time.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Admits one caller at a time, so concurrent calls that find the token expired trigger a
    /// single fetch and the rest reuse its result.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    private string? _accessToken;
    /// <summary>
    /// Meaningful only while _accessToken is not null.
    /// </summary>
    private DateTime _tokenExpiresUtc;

    public TokenCloudClient(IHttpClientFactory factory, TokenCloudOptions options)
    {
        _factory = factory;
        _options = options;
    }

    public TokenChannel Channel => TokenChannel.Cloud;

    private string Mode => _options.IsTestEnvironment ? "cloud-test" : "cloud";

    /// <summary>
    /// The terminal id is escaped so that characters such as "/" or spaces stay within a single
    /// path segment.
    /// </summary>
    private string TerminalPath => "terminals/" + Uri.EscapeDataString(_options.TerminalId);

    /// <summary>
    /// Clamped to 3 to 60 seconds; for example, 0 becomes 3 s and 120 becomes 60 s.
    /// </summary>
    private TimeSpan Timeout => TimeSpan.FromSeconds(Math.Clamp(_options.TimeoutSeconds, 3, 60));

    public async Task<BridgeCall<BridgeHealth>> GetHealthAsync(CancellationToken ct)
    {
        // Missing configuration is a NotConfigured failure here, whereas the device and basket
        // methods report it as successful not-ready or refused data.
        if (_options.MissingConfiguration() is { } missing)
            return BridgeCall<BridgeHealth>.Fail(BridgeFailure.NotConfigured, missing + " eksik");
        // Health succeeds only if a token can be obtained; no terminal call is made, and the
        // remaining fields are fixed values.
        var token = await TokenAsync(ct);
        if (!token.Ok) return Forward<BridgeHealth, string>(token);
        return BridgeCall<BridgeHealth>.Success(new BridgeHealth
        {
            Version = "cloud",
            Mode = Mode,
            SdkPresent = true,
            SdkVersion = "Token Cloud",
            Is64BitProcess = Environment.Is64BitProcess,
            StartedUtc = _startedUtc,
        });
    }

    public async Task<BridgeCall<DeviceSnapshot>> GetDeviceAsync(CancellationToken ct)
    {
        // DeviceIndex stays -1 unless the terminal is actually read.
        var snapshot = new DeviceSnapshot { BridgeVersion = "cloud", Mode = Mode, SdkPresent = true, SdkVersion = "Token Cloud", DeviceIndex = -1 };
        if (_options.MissingConfiguration() is { } missing)
            return BridgeCall<DeviceSnapshot>.Success(NotReady(snapshot, "CLOUD_NOT_CONFIGURED", missing + " eksik"));

        var call = await CallAsync(HttpMethod.Get, TerminalPath, null, ct);
        if (!call.Ok)
        {
            // Terminal bilinmiyor ya da erişim yok: cihaz hazır değil olarak bildirilir.
            return RefusalReason(call) is { } reason
                ? BridgeCall<DeviceSnapshot>.Success(NotReady(snapshot, reason, call.Detail))
                : Forward<DeviceSnapshot, JToken>(call);
        }

        var terminal = call.Value!;
        // A missing "online" property counts as disconnected.
        snapshot.Connected = (bool?)terminal["online"] ?? false;
        snapshot.FiscalId = (string?)terminal["fiscalId"];
        snapshot.DeviceIndex = 0;
        snapshot.Model = TokenDeviceIndex.ModelName(0);
        snapshot.Sections = terminal["sections"]?.ToObject<List<SectionInfo>>() ?? new List<SectionInfo>();
        snapshot.FiscalInfoLoaded = snapshot.Sections.Count > 0;
        snapshot.InFlightBasketId = (string?)terminal["pendingBasketId"];
        // The first failing check wins, in order: connection, instant mode, fiscal sections,
        // pending basket. For example, online with "instantPayment" absent gives
        // TERMINAL_NOT_INSTANT_MODE, because null is not true.
        snapshot.ReadyReason = !snapshot.Connected ? "DEVICE_DISCONNECTED"
            : (bool?)terminal["instantPayment"] != true ? "TERMINAL_NOT_INSTANT_MODE"
            : !snapshot.FiscalInfoLoaded ? "FISCAL_INFO_NOT_LOADED"
            : snapshot.InFlightBasketId != null ? "BASKET_IN_FLIGHT"
            : null;
        snapshot.Ready = snapshot.ReadyReason == null;
        return BridgeCall<DeviceSnapshot>.Success(snapshot);
    }

    /// <summary>Bulutta ayrıca yenileme çağrısı yok; terminal yeniden okunur.</summary>
    public Task<BridgeCall<DeviceSnapshot>> RefreshDeviceAsync(CancellationToken ct) => GetDeviceAsync(ct);

    public async Task<BridgeCall<PostBasketResult>> PostBasketAsync(BasketRequest request, CancellationToken ct)
    {
        if (_options.MissingConfiguration() is { } missing)
            return BridgeCall<PostBasketResult>.Success(Refused(request, "CLOUD_NOT_CONFIGURED", missing + " eksik"));

        // The device transaction id is sent as "reference", which FindByTransactionAsync later
        // queries by.
        var body = new JObject
        {
            ["reference"] = request.DeviceTransactionId,
            ["saleId"] = request.SaleId,
            ["basket"] = JObject.Parse(TokenBasketJson.Build(request)),
        };
        var call = await CallAsync(HttpMethod.Post, TerminalPath + "/baskets", body, ct);
        if (!call.Ok)
        {
            return RefusalReason(call) is { } reason
                ? BridgeCall<PostBasketResult>.Success(Refused(request, reason, call.Detail))
                : Forward<PostBasketResult, JToken>(call);
        }
        // A posted basket is only Submitted; its final state is read later through GetBasketAsync.
        return BridgeCall<PostBasketResult>.Success(new PostBasketResult { Outcome = PostOutcome.Submitted, Record = ToRecord(call.Value!) });
    }

    public async Task<BridgeCall<BasketRecord>> GetBasketAsync(string basketId, TimeSpan wait, CancellationToken ct)
    {
        // Starts the wait budget. With a 5 s wait and a 2 s PollInterval, reads happen at about 0,
        // 2, 4 and 5 s; a zero wait means exactly one read.
        var started = DateTime.UtcNow;
        while (true)
        {
            var call = await CallAsync(HttpMethod.Get, TerminalPath + "/baskets/" + Uri.EscapeDataString(basketId), null, ct);
            if (!call.Ok) return Forward<BasketRecord, JToken>(call);
            var record = ToRecord(call.Value!);
            var remaining = wait - (DateTime.UtcNow - started);
            // Returns as soon as the state no longer HoldsSlot or the budget is spent, so a
            // still-pending record can come back as success.
            if (!record.State.HoldsSlot() || remaining <= TimeSpan.Zero) return BridgeCall<BasketRecord>.Success(record);
            // Sleeps for the shorter of the remaining budget and PollInterval. Cancellation during
            // the sleep returns the last record as success rather than throwing.
            try { await Task.Delay(remaining < _options.PollInterval ? remaining : _options.PollInterval, ct); }
            catch (OperationCanceledException) { return BridgeCall<BasketRecord>.Success(record); }
        }
    }

    public async Task<BridgeCall<BasketRecord>> FindByTransactionAsync(string deviceTransactionId, CancellationToken ct)
    {
        var list = await ListAsync("reference=" + Uri.EscapeDataString(deviceTransactionId), ct);
        if (!list.Ok) return Forward<BasketRecord, IReadOnlyList<BasketRecord>>(list);
        // Only the first match is used. No match is reported as a NotConfigured failure with
        // status 404.
        return list.Value!.Count > 0
            ? BridgeCall<BasketRecord>.Success(list.Value[0])
            : BridgeCall<BasketRecord>.Fail(BridgeFailure.NotConfigured, "kayıt bulunamadı", 404);
    }

    public Task<BridgeCall<IReadOnlyList<BasketRecord>>> ListUnresolvedAsync(CancellationToken ct) => ListAsync("status=PENDING", ct);

    public async Task<BridgeCall<BasketRecord>> AbandonAsync(string basketId, AbandonRequest request, CancellationToken ct)
    {
        // The abandon body is the request object serialized by JObject.FromObject.
        var call = await CallAsync(HttpMethod.Post, TerminalPath + "/baskets/" + Uri.EscapeDataString(basketId) + "/abandon", JObject.FromObject(request), ct);
        return call.Ok ? BridgeCall<BasketRecord>.Success(ToRecord(call.Value!)) : Forward<BasketRecord, JToken>(call);
    }

    private async Task<BridgeCall<IReadOnlyList<BasketRecord>>> ListAsync(string query, CancellationToken ct)
    {
        var call = await CallAsync(HttpMethod.Get, TerminalPath + "/baskets?" + query, null, ct);
        if (!call.Ok) return Forward<IReadOnlyList<BasketRecord>, JToken>(call);
        // A body that is not a JSON array yields an empty list.
        return BridgeCall<IReadOnlyList<BasketRecord>>.Success((call.Value as JArray ?? new JArray()).Select(ToRecord).ToList());
    }

    /// <summary>Bulut sepet durumunu köprünün sepet kaydına çevirir.</summary>
    private static BasketRecord ToRecord(JToken b)
    {
        // Missing fields fall back to empty strings, 0, an empty list or default time, so a sparse
        // cloud object still produces a record.
        var record = new BasketRecord
        {
            BasketId = (string?)b["basketId"] ?? string.Empty,
            DeviceTransactionId = (string?)b["reference"] ?? string.Empty,
            SaleId = (string?)b["saleId"] ?? string.Empty,
            TotalMinor = (long?)b["totalMinor"] ?? 0,
            PaymentTypes = b["paymentTypes"]?.ToObject<List<int>>() ?? new List<int>(),
            CreatedUtc = (DateTime?)b["createdUtc"] ?? default,
            FinishedUtc = (DateTime?)b["finishedUtc"],
            ReceiptNo = (long?)b["receiptNo"],
            ZNo = (long?)b["zNo"],
            ReceiptUuid = (string?)b["uuid"],
            Detail = (string?)b["message"],
        };
        // The cloud status picks state, reason and callback status. COMPLETED counts as Completed
        // only with a receipt number above 0, otherwise as Conflict. An unknown value such as "X"
        // gives Conflict with reason "CLOUD_STATUS_X".
        var status = (string?)b["status"];
        (record.State, record.Reason, record.CallbackStatus) = status switch
        {
            "PENDING" => (BasketState.Accepted, "AWAITING_CALLBACK", (int?)null),
            "COMPLETED" when (record.ReceiptNo ?? 0) > 0 => (BasketState.Completed, "CALLBACK_STATUS_0", 0),
            "COMPLETED" => (BasketState.Conflict, "CALLBACK_SUCCESS_WITHOUT_RECEIPT_NO", 0),
            "FAILED" => (BasketState.Failed, "CALLBACK_STATUS_-1", -1),
            "CANCELLED" => (BasketState.Failed, "CALLBACK_CANCELLED_ON_DEVICE", -1),
            "VOIDED" => (BasketState.Voided, "CALLBACK_STATUS_99", 99),
            "ABANDONED" => (BasketState.Abandoned, "OPERATOR_ABANDONED", null),
            _ => (BasketState.Conflict, "CLOUD_STATUS_" + status, null),
        };
        return record;
    }

    /// <summary>
    /// Builds a record from the request alone, for baskets the cloud never accepted.
    /// </summary>
    private static BasketRecord NewRecord(BasketRequest request) => new()
    {
        BasketId = request.BasketId,
        DeviceTransactionId = request.DeviceTransactionId,
        SaleId = request.SaleId,
        TotalMinor = request.ExpectedTotalMinor,
        PaymentTypes = request.Payments.Select(p => p.Type).ToList(),
        CreatedUtc = DateTime.UtcNow,
    };

    private static PostBasketResult Refused(BasketRequest request, string reason, string? detail)
    {
        var record = NewRecord(request);
        record.State = BasketState.NotSent;
        record.Reason = reason;
        record.Detail = detail;
        // Setting FinishedUtc equal to CreatedUtc marks the refused record as closed the moment it
        // was made.
        record.FinishedUtc = record.CreatedUtc;
        return new PostBasketResult { Outcome = PostOutcome.Refused, Record = record };
    }

    private static DeviceSnapshot NotReady(DeviceSnapshot snapshot, string reason, string? problem)
    {
        snapshot.Ready = false;
        snapshot.ReadyReason = reason;
        snapshot.Problem = problem;
        return snapshot;
    }

    /// <summary>Bulutun iş kuralıyla verdiği ret: 403 erişim, 404 terminal yok, 409 kendi kodu, diğer 4xx biçim.</summary>
    private static string? RefusalReason<T>(BridgeCall<T> call) => call.HttpStatus switch
    {
        403 => "CLOUD_FORBIDDEN",
        404 => "TERMINAL_NOT_FOUND",
        409 => call.ErrorCode ?? "REQUEST_REJECTED",
        400 or 422 => "REQUEST_REJECTED",
        _ => null,
    };

    /// <summary>
    /// Retypes a failed call, keeping failure kind, detail (empty if null), HTTP status and error
    /// code.
    /// </summary>
    private static BridgeCall<TOut> Forward<TOut, TIn>(BridgeCall<TIn> call)
        => BridgeCall<TOut>.Fail(call.Failure, call.Detail ?? string.Empty, call.HttpStatus) with { ErrorCode = call.ErrorCode };

    /// <summary>client_credentials ile erişim anahtarı; süresi dolana dek saklanır.</summary>
    private async Task<BridgeCall<string>> TokenAsync(CancellationToken ct)
    {
        // Waiting honours cancellation; the finally below releases the gate only after it was
        // acquired.
        await _tokenGate.WaitAsync(ct);
        try
        {
            // Reuses the cached token while it is before the stored expiry.
            if (_accessToken != null && DateTime.UtcNow < _tokenExpiresUtc) return BridgeCall<string>.Success(_accessToken);
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _options.ClientId,
                ["client_secret"] = _options.ClientSecret,
                ["resource"] = _options.ApplicationResource,
            });
            // The token request itself carries no bearer and is form-encoded.
            var call = await SendAsync(HttpMethod.Post, Combine(_options.AuthBaseUrl, "oauth/token"), form, null, ct);
            if (!call.Ok)
            {
                // Kimlik reddi (400 invalid_client / 401) yetki hatasıdır.
                return call.HttpStatus is 400 or 401
                    ? BridgeCall<string>.Fail(BridgeFailure.Auth, "CLOUD_AUTH_FAILED: " + call.Detail, call.HttpStatus)
                    : Forward<string, JToken>(call);
            }
            // A response without access_token leaves _accessToken null, so the next call fetches
            // again.
            _accessToken = (string?)call.Value!["access_token"];
            if (_accessToken == null) return BridgeCall<string>.Fail(BridgeFailure.BadResponse, "access_token yok", 200);
            // Süre dolmadan 30 sn önce yenilenir.
            _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(((int?)call.Value["expires_in"] ?? 300) - 30);
            // With expires_in 3600 the token is reused for 3570 s, and without expires_in for 270
            // s. A value under 30 leaves the expiry already past, so the next call fetches again.
            return BridgeCall<string>.Success(_accessToken);
        }
        finally
        {
            // Released in finally so that a failed or cancelled fetch never blocks later callers.
            _tokenGate.Release();
        }
    }

    private async Task<BridgeCall<JToken>> CallAsync(HttpMethod method, string path, JToken? body, CancellationToken ct)
    {
        // Every API call needs a token first; a token failure is forwarded with its kind and
        // status.
        var token = await TokenAsync(ct);
        if (!token.Ok) return Forward<JToken, string>(token);
        // The body is compact UTF-8 JSON; GET calls pass null and send no content.
        using var content = body == null ? null : new StringContent(body.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json");
        var call = await SendAsync(method, Combine(_options.BasketBaseUrl, path), content, token.Value, ct);
        // Reddedilen anahtar bir sonraki çağrıda yeniden alınır.
        if (call.HttpStatus == 401) _accessToken = null;
        // The 401 call itself is still returned as a failure; only the next call benefits from the
        // refetched token.
        return call;
    }

    private async Task<BridgeCall<JToken>> SendAsync(HttpMethod method, Uri url, HttpContent? content, string? bearer, CancellationToken ct)
    {
        HttpResponseMessage response;
        string text;
        try
        {
            // The client timeout is disabled so that only the linked source's clamped Timeout
            // limits the exchange.
            var client = _factory.CreateClient(nameof(TokenCloudClient));
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Timeout);
            using var request = new HttpRequestMessage(method, url) { Content = content };
            if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            response = await client.SendAsync(request, cts.Token);
            text = await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This branch runs only when the clamped timeout fired and the caller did not cancel.
            return BridgeCall<JToken>.Fail(BridgeFailure.Unreachable, $"Token bulutu yanıt vermedi ({Timeout.TotalSeconds:0} sn)");
        }
        catch (Exception x)
        {
            // Every other exception, including a cancellation requested by the caller, becomes a
            // NotReached failure instead of propagating.
            return BridgeCall<JToken>.Fail(BridgeFailure.NotReached, x.Message);
        }

        var status = (int)response.StatusCode;
        JToken? json = null;
        // An unparseable body is ignored so that the error path can still report the raw text.
        try { json = text.Length == 0 ? null : JToken.Parse(text); }
        catch (JsonException) { }

        if (!response.IsSuccessStatusCode)
        {
            // The message is taken from "message", then "error", then the raw body; the cloud's
            // "code" becomes ErrorCode.
            var message = (string?)(json as JObject)?["message"] ?? (string?)(json as JObject)?["error"] ?? text;
            return BridgeCall<JToken>.Fail(FailureKind.Classify(status), $"{status}: {message}", status) with { ErrorCode = (string?)(json as JObject)?["code"] };
        }
        // A 2xx reply with an empty or non-JSON body is a BadResponse.
        return json == null
            ? BridgeCall<JToken>.Fail(BridgeFailure.BadResponse, "boş ya da okunamayan yanıt", status)
            : BridgeCall<JToken>.Success(json);
    }

    private static Uri Combine(string baseUrl, string path) => new(new Uri(baseUrl.TrimEnd('/') + "/"), path);
}
