/*
 * Turns one request frame into an HTTP call to the local endpoint and streams the answer back as
 * frames through the supplied send delegate. ForwardAsync resolves the surface and path through
 * BridgeAllowlist. It then builds the message with BuildLocalRequest, which sets the body from the
 * inflight pipe, filters the headers and adds the bridge markers. After sending, it emits a
 * response frame, body frames of at most ChunkBytes each, and a final empty last frame. Failures
 * go to FailAsync, which sends a cancel frame, a 413 or a 502 JSON envelope. Exceptions raised
 * during session shutdown or after a cloud cancel are only logged.
 */
using System.Buffers;
using System.IO.Pipelines;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Bridge;

/// <summary>
/// Bir uzak köprü isteğini (<c>req</c>) yerel uca iletir ve yanıtı çerçevelere
/// dökerek bulut geçidine geri akıtır.
/// </summary>
public sealed class BridgeRequestForwarder
{
    /// <summary>
    /// Yerele yansıtılmaması gereken istek başlıkları: bağlantı/proxy başlıkları,
    /// <c>Content-Length</c>, <c>Accept-Encoding</c>, istemci IP iddiaları ve
    /// yönlendiricinin kendisinin eklediği köprü işaret başlıkları.
    /// </summary>
    private static readonly string[] DroppedRequestHeaders =
    [
        "Host",
        "Connection",
        "Keep-Alive",
        "Proxy-Connection",
        "Proxy-Authorization",
        "Proxy-Authenticate",
        "TE",
        "Trailer",
        "Transfer-Encoding",
        "Upgrade",
        "Content-Length",
        "Accept-Encoding",
        "Forwarded",
        "X-Real-IP",
        "True-Client-IP",
        "X-Drabeno-Waiter-Remote",
        "X-Drabeno-FieldSales-Remote",
        "X-Drabeno-Bridge-Remote",
        "X-Drabeno-Courier-Remote",
        "X-Drabeno-Client-Ip",
    ];

    /// <summary>
    /// Önekiyle düşürülen proxy başlıkları; istemci adresi yerele yalnız
    /// <c>X-Drabeno-Client-Ip</c> içinde taşınır.
    /// </summary>
    private static readonly string[] DroppedRequestHeaderPrefixes = ["X-Forwarded-", "CF-"];

    /// <summary>Yerel yanıttan buluta aktarılan başlıklar.</summary>
    private static readonly string[] ForwardedResponseHeaders =
    [
        "Content-Type",
        "Cache-Control",
        "Set-Cookie",
        "WWW-Authenticate",
        "Retry-After",
        "Content-Disposition",
    ];

    private readonly IHttpClientFactory _httpFactory;
    private readonly BridgeOptions _options;
    private readonly ILogger<BridgeRequestForwarder> _log;

    public BridgeRequestForwarder(
        IHttpClientFactory httpFactory,
        BridgeOptions options,
        ILogger<BridgeRequestForwarder> log)
    {
        _httpFactory = httpFactory;
        _options = options;
        _log = log;
    }

    /// <summary>
    /// Bir köprü isteğini yerele iletir ve yanıtı çerçevelere döker.
    /// </summary>
    internal async Task ForwardAsync(
        BridgeFrame request,
        BridgeInflight inflight,
        Func<BridgeFrame, CancellationToken, Task> send,
        CancellationToken sessionToken)
    {
        var id = inflight.Id;
        // All local I/O uses this token, which is cancelled by session end, a cloud cancel, Abort
        // or body overflow.
        var ct = inflight.Cancellation.Token;
        // Becomes true once a response frame is out. After that no second status can be sent, so
        // FailAsync falls back to a cancel frame.
        var responseStarted = false;
        try
        {
            // An unlisted surface, method or path is answered with 404, empty headers and no body.
            // That frame goes out on sessionToken.
            if (!BridgeAllowlist.TryResolve(request.Surface, request.Method, request.Path, out var surface, out var localPath))
            {
                await send(BridgeFrame.NewResponse(
                    id, StatusCodes.Status404NotFound, new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase), hasBody: false), sessionToken);
                return;
            }

            using var forwarded = BuildLocalRequest(request, inflight, surface, localPath);
            // Uses the named client configured in AddDrabenoBridge.
            var httpClient = _httpFactory.CreateClient("DrabenoBridgeLocal");
            // No client timeout, so the call lasts until it finishes or ct is cancelled.
            httpClient.Timeout = Timeout.InfiniteTimeSpan;
            using var response = await httpClient.SendAsync(
                forwarded, HttpCompletionOption.ResponseHeadersRead, ct);

            var status = (int)response.StatusCode;
            // HEAD, 204 and 304 carry no body. A null method counts as GET, matching the default
            // in BuildLocalRequest.
            var hasBody = !HttpMethods.IsHead(request.Method ?? "GET")
                && response.StatusCode != HttpStatusCode.NoContent
                && response.StatusCode != HttpStatusCode.NotModified;
            await send(BridgeFrame.NewResponse(id, status, CollectResponseHeaders(response), hasBody), ct);
            responseStarted = true;
            // Example: a 204 sends only the response frame with hasBody false and returns, with no
            // body frames and no last frame.
            if (!hasBody)
            {
                return;
            }

            await using var upstream = await response.Content.ReadAsStreamAsync(ct);
            var buffer = ArrayPool<byte>.Shared.Rent(_options.ChunkBytes);
            try
            {
                while (true)
                {
                    // The pool may hand back a larger array, so each read is bounded to
                    // ChunkBytes.
                    var read = await upstream.ReadAsync(buffer.AsMemory(0, _options.ChunkBytes), ct);
                    if (read == 0)
                    {
                        break;
                    }

                    // The slice is copied because the buffer is overwritten on the next read and
                    // returned to the pool afterwards.
                    await send(BridgeFrame.NewBody(id, buffer.AsSpan(0, read).ToArray(), last: false), ct);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // An empty body frame with last set marks the end of the stream.
            await send(BridgeFrame.NewBody(id, Array.Empty<byte>(), last: true), ct);
        }
        catch (Exception ex) when (sessionToken.IsCancellationRequested)
        {
            // Oturum zaten kapanıyor; karşı tarafa iletilecek bir şey kalmadı.
            _log.LogDebug(ex, "Köprü isteği {Id} oturum kapanırken bırakıldı.", id);
        }
        catch (Exception ex) when (inflight.CancelledByCloud)
        {
            // This filter is tested only after the session-shutdown filter fails, so a cloud
            // cancel is logged only while the session is still open.
            _log.LogDebug(ex, "Köprü isteği {Id} bulutun cancel çerçevesiyle iptal edildi.", id);
        }
        catch (Exception ex)
        {
            // Every other exception lands here, including cancellation caused by body overflow and
            // a URI that cannot be built.
            await FailAsync(request, inflight, responseStarted, ex, send, sessionToken);
        }
    }

    /// <summary>
    /// Yerel iletim başarısız olduğunda karşı tarafa tek çıktı gönderir: yanıt akışı
    /// başlamışsa cancel çerçevesi, gövde üst sınırı aşıldıysa 413 zarfı
    /// (<see cref="BridgeInflight.BodyTooLarge"/>), değilse <c>{ error, code }</c>
    /// biçiminde 502 zarfı.
    /// </summary>
    private async Task FailAsync(
        BridgeFrame request,
        BridgeInflight inflight,
        bool responseStarted,
        Exception ex,
        Func<BridgeFrame, CancellationToken, Task> send,
        CancellationToken sessionToken)
    {
        var id = inflight.Id;
        try
        {
            if (responseStarted)
            {
                _log.LogWarning("Köprü yanıt akışı yarıda kaldı ({Method} {Path}): {Reason}", request.Method, request.Path, ex.GetType().Name);
                await send(BridgeFrame.NewCancel(id, "store_error"), sessionToken);
                return;
            }

            // Only reached when no response was sent. AcceptChunk sets this flag and cancels ct in
            // the same step.
            if (inflight.BodyTooLarge)
            {
                await SendJsonAsync(
                    id, StatusCodes.Status413PayloadTooLarge, "BODY_TOO_LARGE",
                    "İstek gövdesi çok büyük (en fazla 10 MB).", send, sessionToken);
                return;
            }

            _log.LogWarning("Köprü: yerel uç yanıt vermedi ({Method} {Path}): {Reason}", request.Method, request.Path, ex.GetType().Name);
            await SendJsonAsync(
                id, StatusCodes.Status502BadGateway, "BRIDGE_LOCAL_UNAVAILABLE",
                "Kasa sistemi isteği şu anda işleyemiyor.", send, sessionToken);
        }
        catch (Exception ex2) when (ex2 is OperationCanceledException or System.Net.WebSockets.WebSocketException or ObjectDisposedException)
        {
            // Errors from send itself are logged at debug level. Any other exception type
            // propagates.
            _log.LogDebug(ex2, "Köprü hata yanıtı gönderilemedi ({Id}).", id);
        }
    }

    /// <summary>Üretilmiş bir JSON hata zarfını bir isteğe yanıt olarak gönderir.</summary>
    internal static async Task SendJsonAsync(
        string id,
        int status,
        string code,
        string message,
        Func<BridgeFrame, CancellationToken, Task> send,
        CancellationToken ct)
    {
        var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Content-Type"] = ["application/json; charset=utf-8"],
            ["Cache-Control"] = ["no-store"],
        };
        // The envelope uses two frames: headers with hasBody true, then a single body frame with
        // last set.
        await send(BridgeFrame.NewResponse(id, status, headers, hasBody: true), ct);
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new { error = message, code }, BridgeProtocol.Json);
        await send(BridgeFrame.NewBody(id, bytes, last: true), ct);
    }

    /// <summary>Bir köprü çerçevesinden yerel uca iletilecek mesajı kurar.</summary>
    private HttpRequestMessage BuildLocalRequest(
        BridgeFrame frame, BridgeInflight inflight, BridgeSurface surface, string localPath)
    {
        var query = frame.Query ?? string.Empty;
        // Example: "a=1" becomes "?a=1", "?a=1" is kept as is, and a null query becomes empty.
        if (query.Length > 0 && query[0] != '?')
        {
            query = "?" + query;
        }

        var message = new HttpRequestMessage(
            new HttpMethod(string.IsNullOrWhiteSpace(frame.Method) ? "GET" : frame.Method.ToUpperInvariant()),
            new Uri(_options.LocalBaseUrl + localPath + query, UriKind.Absolute));

        var body = inflight.Body;
        if (body != null)
        {
            // The stream ends when AcceptChunk completes the writer. It fails with the exception
            // passed to Complete on overflow or abort.
            message.Content = new StreamContent(body.Reader.AsStream());
        }

        if (frame.Headers is not null)
        {
            foreach (var (name, values) in frame.Headers)
            {
                // Removed before anything is added, so incoming marker and client-IP headers never
                // reach the local endpoint. Only the values set below do.
                if (IsDropped(name))
                {
                    continue;
                }

                // Request-level headers are tried first. Content headers such as Content-Type are
                // rejected there and go to the content instead.
                if (message.Headers.TryAddWithoutValidation(name, values))
                {
                    continue;
                }

                // Without a body there is no content object, so content headers are discarded.
                if (message.Content != null)
                {
                    message.Content.Headers.TryAddWithoutValidation(name, values);
                }
            }
        }

        // Waiter and Courier get their own marker, and every other surface gets the FieldSales
        // marker.
        message.Headers.TryAddWithoutValidation(surface switch
        {
            BridgeSurface.Waiter => "X-Drabeno-Waiter-Remote",
            BridgeSurface.Courier => "X-Drabeno-Courier-Remote",
            _ => "X-Drabeno-FieldSales-Remote",
        }, "1");
        // The generic marker always comes with a surface marker. BridgeSurfaceGuard rejects the
        // generic marker when it arrives alone.
        message.Headers.TryAddWithoutValidation("X-Drabeno-Bridge-Remote", "1");
        // Added after filtering, so this is the only X-Forwarded- header the local endpoint
        // receives.
        message.Headers.TryAddWithoutValidation("X-Forwarded-Proto", "https");
        var clientIp = (frame.ClientIp ?? string.Empty).Trim();
        if (IPAddress.TryParse(clientIp, out var parsedClientIp))
        {
            message.Headers.TryAddWithoutValidation("X-Drabeno-Client-Ip", parsedClientIp.ToString());
        }

        return message;
    }

    /// <summary>Bu adla gelen bir istek başlığı köprü gereği düşürülecek mi?</summary>
    internal static bool IsDropped(string name)
    {
        // Exact names are matched first, then prefixes, both ignoring case. "x-forwarded-for" and
        // "CF-Connecting-IP" are both dropped.
        foreach (var dropped in DroppedRequestHeaders)
        {
            if (name.Equals(dropped, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        foreach (var prefix in DroppedRequestHeaderPrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static Dictionary<string, string[]> CollectResponseHeaders(HttpResponseMessage response)
    {
        var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // Only the listed names are copied. Headers that are absent are left out.
        foreach (var name in ForwardedResponseHeaders)
        {
            // Response headers are checked first, then content headers, where Content-Type and
            // Content-Disposition live. All values are kept, so several Set-Cookie headers
            // survive.
            if (response.Headers.TryGetValues(name, out var values)
                || response.Content.Headers.TryGetValues(name, out values))
            {
                headers[name] = values.ToArray();
            }
        }

        return headers;
    }
}
