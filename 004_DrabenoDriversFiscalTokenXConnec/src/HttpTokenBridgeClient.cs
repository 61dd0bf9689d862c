/*
 * Wraps the token bridge's HTTP endpoints as typed calls that return a BridgeCall instead of
 * throwing, except when the caller's own token is cancelled. Every public method builds a path and
 * timeout and goes through SendAsync, which sends JSON, reads the whole body and maps the outcome
 * to a failure kind, detail, status and optional error code. Basket posting adds a bounded retry
 * loop, and single-basket lookups report 404 separately.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Drabeno.TokenBridge;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;

namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>
/// Gerçek uygulama. <see cref="ITokenBridgeClient"/> sözleşmesini köprü hizmetinin
/// HTTP uçlarıyla yazar.
/// </summary>
public sealed class HttpTokenBridgeClient : ITokenBridgeClient
{
    /// <summary>POST'un en fazla kaç kez deneneceği.</summary>
    private const int PostAttempts = 3;

    private static readonly TimeSpan PostRetryDelay = TimeSpan.FromMilliseconds(400);

    private readonly IHttpClientFactory _factory;
    private readonly TokenConnectionOptions _options;

    public HttpTokenBridgeClient(IHttpClientFactory factory, TokenConnectionOptions options)
    {
        _factory = factory;
        _options = options;
    }

    public Task<BridgeCall<BridgeHealth>> GetHealthAsync(CancellationToken ct)
        => SendAsync<BridgeHealth>(HttpMethod.Get, "/health", null, ShortTimeout, ct);

    public Task<BridgeCall<DeviceSnapshot>> GetDeviceAsync(CancellationToken ct)
        => SendAsync<DeviceSnapshot>(HttpMethod.Get, "/device", null, ShortTimeout, ct);

    public Task<BridgeCall<DeviceSnapshot>> RefreshDeviceAsync(CancellationToken ct)
        => SendAsync<DeviceSnapshot>(HttpMethod.Post, "/device/refresh", new { }, ShortTimeout, ct);

    /// <summary>
    /// Stops at once on success or on NotReached/Unreachable; any other failure, such as an error
    /// status or a response whose body could not be read, is retried after PostRetryDelay, up to
    /// PostAttempts tries.
    /// </summary>
    public async Task<BridgeCall<PostBasketResult>> PostBasketAsync(BasketRequest request, CancellationToken ct)
    {
        var anyIndeterminate = false;
        var last = BridgeCall<PostBasketResult>.Fail(BridgeFailure.NotReached, "denenmedi");
        for (var attempt = 1; attempt <= PostAttempts; attempt++)
        {
            last = await SendAsync<PostBasketResult>(HttpMethod.Post, "/baskets", request, TimeSpan.FromSeconds(30), ct);
            if (last.Ok || last.Failure is BridgeFailure.NotReached or BridgeFailure.Unreachable)
                break;

            // Remembers that some attempt may have reached the bridge, so a later NotReached
            // cannot hide that the basket's fate is unknown.
            anyIndeterminate |= last.Failure == BridgeFailure.Indeterminate;
            if (attempt < PostAttempts)
            {
                try { await Task.Delay(PostRetryDelay, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        // Example: attempt 1 is Indeterminate, attempt 2 is NotReached; the loop stops and the
        // caller gets Indeterminate with attempt 2's detail.
        if (!last.Ok && last.Failure == BridgeFailure.NotReached && anyIndeterminate)
            return BridgeCall<PostBasketResult>.Fail(BridgeFailure.Indeterminate,
                "önceki deneme yanıtsız kaldı, sonraki denemelerde köprüye ulaşılamadı: " + last.Detail);
        return last;
    }

    public async Task<BridgeCall<BasketRecord>> GetBasketAsync(string basketId, TimeSpan wait, CancellationToken ct)
    {
        var path = $"/baskets/{Uri.EscapeDataString(basketId)}";
        // A wait of 12.5 seconds gives "?waitSeconds=12.5"; invariant culture keeps the dot as
        // separator on any locale.
        if (wait > TimeSpan.Zero)
            path += $"?waitSeconds={wait.TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}";
        // The timeout covers the wait plus 20 seconds, so 12.5 becomes 32.5; with no wait
        // ShortTimeout applies.
        var timeout = wait > TimeSpan.Zero ? wait + TimeSpan.FromSeconds(20) : ShortTimeout;
        var call = await SendAsync<BasketRecord>(HttpMethod.Get, path, null, timeout, ct, allowNotFound: true);
        // Success is rebuilt with status 200; a failure keeps its kind, detail and status.
        return call.Ok ? BridgeCall<BasketRecord>.Success(call.Value!) : BridgeCall<BasketRecord>.Fail(call.Failure, call.Detail, call.HttpStatus);
    }

    public async Task<BridgeCall<BasketRecord>> FindByTransactionAsync(string deviceTransactionId, CancellationToken ct)
    {
        var path = $"/baskets/by-transaction/{Uri.EscapeDataString(deviceTransactionId)}";
        var call = await SendAsync<BasketRecord>(HttpMethod.Get, path, null, ShortTimeout, ct, allowNotFound: true);
        return call.Ok ? BridgeCall<BasketRecord>.Success(call.Value!) : BridgeCall<BasketRecord>.Fail(call.Failure, call.Detail, call.HttpStatus);
    }

    public async Task<BridgeCall<IReadOnlyList<BasketRecord>>> ListUnresolvedAsync(CancellationToken ct)
    {
        var call = await SendAsync<List<BasketRecord>>(HttpMethod.Get, "/baskets?unresolved=true&take=50", null, ShortTimeout, ct);
        return call.Ok
            ? BridgeCall<IReadOnlyList<BasketRecord>>.Success(call.Value ?? new List<BasketRecord>())
            : BridgeCall<IReadOnlyList<BasketRecord>>.Fail(call.Failure, call.Detail, call.HttpStatus);
    }

    public async Task<BridgeCall<BasketRecord>> AbandonAsync(string basketId, AbandonRequest request, CancellationToken ct)
    {
        var path = $"/baskets/{Uri.EscapeDataString(basketId)}/abandon";
        var call = await SendAsync<BasketRecord>(HttpMethod.Post, path, request, ShortTimeout, ct, allowNotFound: true);
        if (!call.Ok)
        {
            var fail = BridgeCall<BasketRecord>.Fail(call.Failure, call.Detail, call.HttpStatus);
            // Fail leaves ErrorCode unset, so the bridge's error code is copied over here.
            return fail with { ErrorCode = call.ErrorCode };
        }
        return BridgeCall<BasketRecord>.Success(call.Value!);
    }

    /// <summary>
    /// TimeoutSeconds clamped to 3..60, e.g. 0 gives 3 seconds and 120 gives 60.
    /// </summary>
    private TimeSpan ShortTimeout => TimeSpan.FromSeconds(Math.Clamp(_options.TimeoutSeconds, 3, 60));

    private async Task<BridgeCall<T>> SendAsync<T>(HttpMethod method, string path, object? body, TimeSpan timeout,
        CancellationToken ct, bool allowNotFound = false)
    {
        HttpResponseMessage? response = null;
        string text;
        try
        {
            var client = _factory.CreateClient(BridgeConnections.Usb);
            // The client's own timeout is disabled so that the linked token source below, driven
            // by the timeout argument, is the only limit on the call.
            client.Timeout = Timeout.InfiniteTimeSpan;
            // Keeps a base address the factory already set; otherwise BridgeBaseUrl is used.
            client.BaseAddress ??= new Uri(_options.BridgeBaseUrl);
            client.DefaultRequestHeaders.Add("X-Bridge-Key", _options.BridgeKey);

            // Linking to ct lets the filters below tell a caller cancellation, which propagates,
            // from the timeout firing, which becomes Unreachable.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);

            using var request = new HttpRequestMessage(method, path);
            if (body is not null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");

            response = await client.SendAsync(request, cts.Token);
            text = await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return BridgeCall<T>.Fail(BridgeFailure.Unreachable, $"köprü yanıt vermedi ({timeout.TotalSeconds:0} sn)");
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            // No response means sending failed, classified NotReached; a response whose body then
            // failed to read is Indeterminate.
            return BridgeCall<T>.Fail(response is null ? BridgeFailure.NotReached : BridgeFailure.Indeterminate, x.Message);
        }

        // Only with allowNotFound does a 404 become NotConfigured; otherwise it is classified like
        // any other error status.
        if (response.StatusCode == HttpStatusCode.NotFound && allowNotFound)
            return BridgeCall<T>.Fail(BridgeFailure.NotConfigured, "kayıt bulunamadı", (int)HttpStatusCode.NotFound);

        // Parsed as an error body for every status, so its message and code can replace the raw
        // text.
        var parsed = TryParse<ErrorBody>(text);

        // 408 skips this branch unless its body carries an error, so a readable body can still be
        // parsed; otherwise it is classified below.
        if (!response.IsSuccessStatusCode && (response.StatusCode != HttpStatusCode.RequestTimeout || parsed?.Code is not null || parsed?.Message is not null))
        {
            var failure = FailureKind.Classify((int)response.StatusCode);
            return BridgeCall<T>.Fail(failure, parsed?.Message ?? $"{(int)response.StatusCode}: {Truncate(text)}", (int)response.StatusCode) with { ErrorCode = parsed?.Code };
        }

        // Reached for success statuses and for a 408 without code or message in its body; either
        // returns Success if the body parses as T.
        var result = TryParse<T>(text);
        if (result is null)
        {
            // Başarı kodu geldi ama yanıt beklenen modele çözülemedi (boş gövde ya da sözleşme uyumsuzluğu).
            if ((int)response.StatusCode is >= 200 and < 300 or 428 or 492 or 490 or 493 or 494)
                return BridgeCall<T>.Fail(BridgeFailure.BadResponse, text.Length == 0 ? "boş yanıt" : $"beklenmeyen yanıt → {Truncate(text)}", (int)response.StatusCode);

            // After the branches above only a 408 whose body did not parse arrives here.
            return BridgeCall<T>.Fail(FailureKind.Classify((int)response.StatusCode), $"{(int)response.StatusCode}: {Truncate(text)}", (int)response.StatusCode);
        }

        return BridgeCall<T>.Success(result);
    }

    /// <summary>
    /// Only JsonException is caught; a body that does not deserialize yields default, which
    /// SendAsync treats as an unparsed response.
    /// </summary>
    private static T? TryParse<T>(string text)
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(text);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static string Truncate(string text) => text.Length <= 300 ? text : text[..300];
}
