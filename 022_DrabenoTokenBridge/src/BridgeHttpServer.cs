/*
 * Serves a small JSON API over HTTP/1.1 on the loopback interface, turning each request into calls
 * on a TokenBridgeEngine or, when one is given, a mock control. Start opens the listener and
 * launches an accept loop that hands every connection to its own task. HandleAsync reads exactly
 * one request, RouteAsync picks the handler by path segments and method, and exceptions are mapped
 * to status codes before one JSON response is written and the connection is closed. A single
 * cancellation source is shared by the accept loop, request reads and long polls, so Dispose ends
 * all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Drabeno.TokenBridge
{
    /// <summary>
    /// Loopback HTTP/JSON sunucu (+ opsiyonel mock denetim ucu). Ağ-bağımsız, test edilebilir, bağımlılıksız.
    /// Protokol: kısa ömürlü HTTP/1.1 bağlantıları (Connection: close), UTF-8 JSON.
    ///
    /// Uçlar:
    ///   GET  /health
    ///   GET  /device   |  POST /device/refresh  |  POST /device/reconnect
    ///   POST /baskets                      body: BasketRequest        → {outcome}
    ///   GET  /baskets?unresolved=true&amp;take=   |  GET /baskets/by-transaction/{id}
    ///   GET  /baskets/{id}[?waitSeconds=]  |  POST /baskets/{id}/abandon  body: {acknowledged}
    ///   GET  /orphans
    ///   POST /mock/connected  {value}  ·  /mock/device-index  {value}  ·  /mock/script  {behaviors}
    ///
    /// Hatalar: TokenBridgeRefusalException → 409 {code,message}; ArgumentException/JSON → 400;
    /// yönetişim (Content-Type/anahtar) → 415/401.
    /// </summary>
    public sealed class BridgeHttpServer : IDisposable
    {
        /// <summary>Uzun sorgu üst sınırı.</summary>
        private static readonly TimeSpan MaxLongPoll = TimeSpan.FromMinutes(10);
        /// <summary>
        /// A Content-Length above this makes ReadRequestAsync return null, so the connection is
        /// closed with no response.
        /// </summary>
        private const int MaxBodyBytes = 1 * 1024 * 1024;
        /// <summary>
        /// Compared against every byte buffered while searching for the blank line, including any
        /// body bytes that arrived in the same reads.
        /// </summary>
        private const int MaxHeaderBytes = 32 * 1024;

        private readonly TokenBridgeEngine _engine;
        private readonly BridgeHealth _health;
        private readonly IMockControl? _mock;
        /// <summary>
        /// Null turns off the x-bridge-key check; the constructor also turns an empty key into
        /// null.
        /// </summary>
        private readonly string? _apiKey;
        private readonly IBridgeLog _log;
        /// <summary>
        /// Port 0 lets the system choose a port; after Start, the chosen port is exposed through
        /// Port.
        /// </summary>
        private readonly int _requestedPort;

        /// <summary>
        /// Shared by the accept loop, every request read and every long poll; Dispose cancels it to
        /// end them all.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private TcpListener? _listener;
        private Task? _acceptLoop;
        private int _disposed;

        public BridgeHttpServer(TokenBridgeEngine engine, BridgeHealth health, int port, string? apiKey = null, IMockControl? mock = null, IBridgeLog? log = null)
        {
            _engine = engine;
            _health = health;
            _requestedPort = port;
            _apiKey = string.IsNullOrEmpty(apiKey) ? null : apiKey;
            _mock = mock;
            _log = log ?? NullBridgeLog.Instance;
        }

        /// <summary>Gerçek dinlenen port (port:0 istenince ayrılan).</summary>
        public int Port { get; private set; }

        /// <summary>
        /// Must run before clients can connect; it binds synchronously, so a port already in use
        /// throws here rather than in the background loop.
        /// </summary>
        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
            _listener.Start();
            // Read after Start so that a requested port of 0 is replaced by the port actually
            // bound.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Runs on the thread pool; Start returns as soon as the listener is bound.
            _acceptLoop = Task.Run(AcceptLoopAsync);
            _log.Info($"Köprü HTTP dinliyor: http://127.0.0.1:{Port}/ (anahtar: {(_apiKey == null ? "YOK" : "var")}, mod: {_engine.Mode})");
        }

        private async Task AcceptLoopAsync()
        {
            var listener = _listener!;
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // The accept has no cancellation token; Dispose stops the listener, which
                    // makes this await throw so the filtered clause below ends the loop.
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    // This clause is checked first, so any exception raised during shutdown exits
                    // quietly instead of being logged.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException ex)
                {
                    _log.Warn("Accept hatası: " + ex.Message);
                    // A socket error outside shutdown is logged, and the loop keeps accepting.
                    continue;
                }

                // Not awaited: connections are served concurrently, and HandleAsync catches its
                // own exceptions.
                _ = Task.Run(() => HandleAsync(client));
            }
        }

        /// <summary>
        /// Serves exactly one request per connection; the using disposes the client after the
        /// response, matching the Connection: close header.
        /// </summary>
        private async Task HandleAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Turns off Nagle so the small response is sent at once.
                    client.NoDelay = true;
                    var stream = client.GetStream();
                    var req = await ReadRequestAsync(stream, _stop.Token).ConfigureAwait(false);
                    // Null covers a closed, malformed or oversized request; the connection is
                    // dropped without any response.
                    if (req == null)
                    {
                        return;
                    }

                    (int Status, object Body) response;
                    // Catch clauses are tried in order: argument and JSON errors become 400,
                    // refusals and InvalidOperationException become 409, and anything else is
                    // logged and becomes a generic 500 that hides the detail.
                    try
                    {
                        response = await RouteAsync(req).ConfigureAwait(false);
                    }
                    catch (ArgumentException ex)
                    {
                        response = (400, new ErrorBody { Code = "BAD_REQUEST", Message = ex.Message });
                    }
                    catch (JsonException ex)
                    {
                        response = (400, new ErrorBody { Code = "BAD_JSON", Message = ex.Message });
                    }
                    catch (TokenBridgeRefusalException ex)
                    {
                        response = (409, new ErrorBody { Code = ex.Code, Message = ex.Message });
                    }
                    catch (InvalidOperationException ex)
                    {
                        response = (409, new ErrorBody { Code = "CONFLICT", Message = ex.Message });
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"İstek işlenemedi: {req.Method} {req.Path}", ex);
                        response = (500, new ErrorBody { Code = "INTERNAL", Message = "Köprü iç hatası." });
                    }

                    // Write failures caused by a departed client are absorbed by the outer
                    // filtered catch.
                    await WriteResponseAsync(stream, response.Status, response.Body).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is OperationCanceledException)
                {
                    // İstemci bağlantıyı kesti — sessizce düş.
                }
            }
        }

        /// <summary>
        /// Checks authorization and content type before any route, then matches path segments and
        /// method; anything unmatched falls through to a 404.
        /// </summary>
        private async Task<(int Status, object Body)> RouteAsync(HttpReq req)
        {
            // Yönetişim — anahtar (varsa) ve gövdeli isteklerde Content-Type.
            if (_apiKey != null && !string.Equals(req.Header("x-bridge-key"), _apiKey, StringComparison.Ordinal))
            {
                // The key is compared ordinally and case-sensitively, and this check also guards
                // /health; the header name itself matches in any case.
                return (401, new ErrorBody { Code = "UNAUTHORIZED", Message = "Geçersiz köprü anahtarı." });
            }

            // Applies to every POST, even those that ignore the body such as /device/refresh; a
            // substring match accepts "application/json; charset=utf-8".
            if (req.Method == "POST" && (req.Header("content-type") ?? string.Empty).IndexOf("application/json", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return (415, new ErrorBody { Code = "UNSUPPORTED_MEDIA_TYPE", Message = "Content-Type application/json olmalı." });
            }

            // Empty entries are removed, so "/baskets/abc/abandon/" and "//baskets/abc/abandon"
            // both give ["baskets","abc","abandon"]; segments stay percent-encoded until a handler
            // decodes them.
            var segments = req.Path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var method = req.Method;

            // GET /health
            if (segments.Length == 1 && segments[0] == "health" && method == "GET")
            {
                // Copies the engine's current mode and SDK details onto the shared health object
                // just before it is serialized.
                _health.Mode = _engine.Mode;
                _health.SdkPresent = _engine.SdkPresent;
                _health.SdkVersion = _engine.SdkVersion;
                return (200, _health);
            }

            // /device[...]
            if (segments.Length >= 1 && segments[0] == "device")
            {
                // A /device path that matches none of these three branches, such as GET
                // /device/refresh, falls through to the final 404.
                if (segments.Length == 1 && method == "GET")
                {
                    return (200, _engine.GetDevice());
                }

                if (segments.Length == 2 && segments[1] == "refresh" && method == "POST")
                {
                    _engine.RequestRefresh();
                    return (200, _engine.GetDevice());
                }

                if (segments.Length == 2 && segments[1] == "reconnect" && method == "POST")
                {
                    _engine.Reconnect();
                    return (200, _engine.GetDevice());
                }
            }

            // /baskets[...]
            if (segments.Length >= 1 && segments[0] == "baskets")
            {
                // POST /baskets — sepeti teslim al
                if (segments.Length == 1 && method == "POST")
                {
                    // A body that deserializes to null, such as the literal null, is rejected with
                    // 400; malformed JSON throws a JsonException, which also becomes 400.
                    var request = JsonConvert.DeserializeObject<BasketRequest>(req.Body) ?? throw new ArgumentException("Gövde boş.");
                    // Rezervasyon bloke olabilir (ilk key) — salma iş parçacığını tutmasın.
                    var result = await Task.Run(() => _engine.PostBasket(request)).ConfigureAwait(false);
                    return (200, result);
                }

                // GET /baskets?unresolved=&take=
                if (segments.Length == 1 && method == "GET")
                {
                    // Only the text "true", in any case, turns the filter on; "1" or a missing
                    // value leaves it off.
                    var unresolved = string.Equals(req.Query("unresolved"), "true", StringComparison.OrdinalIgnoreCase);
                    // Clamped to the range 1..500, with 50 as the fallback: take=1000 gives 500,
                    // take=0 or take=-3 gives 1, and take=abc gives 50.
                    var take = int.TryParse(req.Query("take"), out var t) ? Math.Max(1, Math.Min(t, 500)) : 50;
                    return (200, _engine.ListBaskets(unresolved, take));
                }

                // GET /baskets/by-transaction/{deviceTransactionId}
                if (segments.Length == 3 && segments[1] == "by-transaction" && method == "GET")
                {
                    // The id segment is percent-decoded, so "/baskets/by-transaction/a%2Fb" looks
                    // up "a/b".
                    var record = _engine.FindByDeviceTransactionId(Uri.UnescapeDataString(segments[2]));
                    return record == null ? NotFound("Bu işlem anahtarıyla sepet yok.") : (200, record);
                }

                if (segments.Length == 2 && method == "GET")
                {
                    var id = Uri.UnescapeDataString(segments[1]);
                    var wait = TimeSpan.Zero;
                    // Parsed with the invariant culture, so "1.5" means one and a half seconds in
                    // any locale; zero, negative or unparsable values mean no waiting.
                    if (double.TryParse(req.Query("waitSeconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ws) && ws > 0)
                    {
                        wait = TimeSpan.FromSeconds(ws);
                        // Caps the wait at MaxLongPoll: waitSeconds=900 becomes a 600-second wait.
                        if (wait > MaxLongPoll)
                        {
                            wait = MaxLongPoll;
                        }
                    }

                    // The long poll observes the server's stop token, so Dispose releases clients
                    // that are waiting.
                    var record = wait > TimeSpan.Zero
                        ? await _engine.WaitForResultAsync(id, wait, _stop.Token).ConfigureAwait(false)
                        : _engine.GetBasket(id);
                    return record == null ? NotFound("Sepet bulunamadı.") : (200, record);
                }

                // POST /baskets/{id}/abandon  body: {acknowledged:true}
                if (segments.Length == 3 && segments[2] == "abandon" && method == "POST")
                {
                    // A body of null yields a default AbandonRequest and leaves the decision to
                    // the engine; malformed JSON still fails with 400.
                    var ack = JsonConvert.DeserializeObject<AbandonRequest>(req.Body) ?? new AbandonRequest();
                    // A null result means the id is unknown; refusals thrown by the engine reach
                    // HandleAsync and become 409.
                    var record = _engine.Abandon(Uri.UnescapeDataString(segments[1]), ack);
                    return record == null ? NotFound("Sepet bulunamadı.") : (200, record);
                }
            }

            // GET /orphans
            if (segments.Length == 1 && segments[0] == "orphans" && method == "GET")
            {
                return (200, _engine.GetOrphans());
            }

            // /mock/* — yalnız mock modunda
            if (segments.Length == 2 && segments[0] == "mock" && method == "POST")
            {
                // Without a mock control these paths answer 404, just like an unknown route.
                if (_mock == null)
                {
                    return NotFound("Mock denetimi yalnız mock modunda açıktır.");
                }

                // Malformed or non-object JSON throws a JsonReaderException, which HandleAsync
                // maps to 400.
                var body = JObject.Parse(req.Body);
                switch (segments[1])
                {
                    case "connected":
                    {
                        // A missing value or an explicit null casts to null and is rejected with
                        // 400.
                        var value = (bool?)body["value"] ?? throw new ArgumentException("value (bool) zorunlu.");
                        _mock.SetConnected(value);
                        return (200, _engine.GetDevice());
                    }

                    case "device-index":
                    {
                        var value = (int?)body["value"] ?? throw new ArgumentException("value (int) zorunlu.");
                        _mock.SetDeviceIndex(value);
                        return (200, _engine.GetDevice());
                    }

                    case "script":
                    {
                        var behaviors = new List<MockBehavior>();
                        // A missing or non-array behaviors field throws; every name is checked
                        // before anything is queued, so one unknown or null entry queues nothing.
                        var names = (body["behaviors"] as JArray)?.Select(x => (string?)x).ToList() ?? throw new ArgumentException("behaviors dizisi zorunlu.");
                        foreach (var name in names)
                        {
                            if (!Enum.TryParse<MockBehavior>(name, ignoreCase: true, out var behavior))
                            {
                                throw new ArgumentException("Bilinmeyen davranış: " + name);
                            }
                            behaviors.Add(behavior);
                        }

                        _mock.Enqueue(behaviors);
                        // Reports the number of behaviors queued; two valid names give queued = 2.
                        return (200, new { queued = behaviors.Count });
                    }
                }
            }

            // Reached by any unmatched path or method, including an unknown /mock command.
            return NotFound("Bilinmeyen uç nokta.");
        }

        private static (int, object) NotFound(string message) => (404, new ErrorBody { Code = "NOT_FOUND", Message = message });

        /// <summary>
        /// Holds one parsed request; header and query lookups ignore case, and a repeated name
        /// keeps its last value.
        /// </summary>
        private sealed class HttpReq
        {
            public string Method { get; set; } = string.Empty;
            public string Path { get; set; } = string.Empty;
            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> QueryString { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body { get; set; } = string.Empty;

            public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;

            public string? Query(string name) => QueryString.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>
        /// Returns null on any framing problem: the connection closed early, the header is over the
        /// limit, the request line is bad, Content-Length is bad or out of range, or the body is
        /// cut short.
        /// </summary>
        private static async Task<HttpReq?> ReadRequestAsync(NetworkStream stream, CancellationToken ct)
        {
            var buffer = new byte[8192];
            var headBytes = new List<byte>();
            int headerEnd = -1;

            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // One 30-second budget covers the whole header and body read; when it or the
                // server stop takes effect, the read can throw OperationCanceledException, which
                // HandleAsync absorbs.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                while (headerEnd < 0)
                {
                    var n = await ReadAsync(stream, buffer, timeout.Token).ConfigureAwait(false);
                    // Zero bytes means the client closed the connection before finishing the
                    // header.
                    if (n == 0)
                    {
                        return null;
                    }

                    for (var i = 0; i < n; i++)
                    {
                        headBytes.Add(buffer[i]);
                    }

                    // Checked before looking for the terminator, so a chunk that pushes the
                    // buffered total past 32 KiB ends the request even if it contains the blank
                    // line.
                    if (headBytes.Count > MaxHeaderBytes)
                    {
                        return null;
                    }

                    // Rescans the whole buffer each time, so a terminator split across two reads
                    // is still found.
                    headerEnd = IndexOfHeaderEnd(headBytes);
                }

                var bytes = headBytes.ToArray();
                // Only the header bytes before the terminator are decoded; ASCII decoding turns
                // any non-ASCII byte into '?'.
                var headText = Encoding.ASCII.GetString(bytes, 0, headerEnd);
                var lines = headText.Split(new[] { "\r\n" }, StringSplitOptions.None);
                // "GET /health HTTP/1.1" splits into method, target and version; the version is
                // ignored, and fewer than two parts drops the request.
                var requestLine = lines[0].Split(' ');
                if (requestLine.Length < 2)
                {
                    return null;
                }

                // Uppercased so that "get" matches routes written as "GET".
                var req = new HttpReq { Method = requestLine[0].ToUpperInvariant() };
                var target = requestLine[1];
                var q = target.IndexOf('?');
                // "/baskets?unresolved=true&take=20" gives Path "/baskets" and two query entries;
                // the path itself is not percent-decoded.
                req.Path = q >= 0 ? target.Substring(0, q) : target;
                if (q >= 0)
                {
                    foreach (var pair in target.Substring(q + 1).Split('&'))
                    {
                        if (pair.Length == 0)
                        {
                            continue;
                        }
                        var eq = pair.IndexOf('=');
                        // A pair without '=' is stored with an empty value; UnescapeDataString
                        // leaves '+' as a literal plus rather than a space.
                        var k = Uri.UnescapeDataString(eq >= 0 ? pair.Substring(0, eq) : pair);
                        var v = eq >= 0 ? Uri.UnescapeDataString(pair.Substring(eq + 1)) : string.Empty;
                        req.QueryString[k] = v;
                    }
                }

                // Lines without a colon, or beginning with one, are skipped; names and values are
                // trimmed.
                for (var i = 1; i < lines.Length; i++)
                {
                    var colon = lines[i].IndexOf(':');
                    if (colon > 0)
                    {
                        req.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                    }
                }

                var contentLength = 0;
                // A missing Content-Length means an empty body; a non-numeric one drops the
                // request.
                if (req.Headers.TryGetValue("Content-Length", out var cl) && !int.TryParse(cl, out contentLength))
                {
                    return null;
                }

                if (contentLength < 0 || contentLength > MaxBodyBytes)
                {
                    return null;
                }

                // Skips the four terminator bytes: a headerEnd of 120 puts the body at index 124.
                var bodyStart = headerEnd + 4;
                var body = new byte[contentLength];
                // Body bytes that arrived with the header are copied first; any bytes beyond
                // Content-Length are discarded.
                var have = Math.Min(contentLength, bytes.Length - bodyStart);
                if (have > 0)
                {
                    Array.Copy(bytes, bodyStart, body, 0, have);
                }

                // Reads the remainder straight into the body array, still under the same timeout.
                while (have < contentLength)
                {
                    var n = await ReadAsync(stream, body, have, contentLength - have, timeout.Token).ConfigureAwait(false);
                    if (n == 0)
                    {
                        return null;
                    }
                    have += n;
                }

                // Decoded as UTF-8 only after the full Content-Length has arrived, so multibyte
                // characters are never split.
                req.Body = Encoding.UTF8.GetString(body);
                return req;
            }
        }

        private static Task<int> ReadAsync(NetworkStream s, byte[] buf, CancellationToken ct) => ReadAsync(s, buf, 0, buf.Length, ct);

        private static Task<int> ReadAsync(NetworkStream s, byte[] buf, int offset, int count, CancellationToken ct) => s.ReadAsync(buf, offset, count, ct);

        /// <summary>
        /// Returns the index of the first '\r' of the CR LF CR LF sequence, which equals the header
        /// length, or -1 if the sequence is not yet present.
        /// </summary>
        private static int IndexOfHeaderEnd(List<byte> b)
        {
            for (var i = 3; i < b.Count; i++)
            {
                if (b[i - 3] == '\r' && b[i - 2] == '\n' && b[i - 1] == '\r' && b[i] == '\n')
                {
                    return i - 3;
                }
            }

            return -1;
        }

        private static async Task WriteResponseAsync(NetworkStream stream, int status, object body)
        {
            // Enum values are written as their names rather than numbers.
            var json = JsonConvert.SerializeObject(body, Formatting.None, new Newtonsoft.Json.Converters.StringEnumConverter());
            var payload = Encoding.UTF8.GetBytes(json);
            var head = $"HTTP/1.1 {status} {Reason(status)}\r\n"
                + "Content-Type: application/json; charset=utf-8\r\n"
                + $"Content-Length: {payload.Length}\r\n"
                + "Cache-Control: no-store\r\n"
                + "Connection: close\r\n"
                + "\r\n";
            var headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Covers the statuses this server produces; any other code, including 500, gets "Internal
        /// Server Error".
        /// </summary>
        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 404: return "Not Found";
                case 409: return "Conflict";
                case 415: return "Unsupported Media Type";
                default: return "Internal Server Error";
            }
        }

        /// <summary>
        /// Only the first call proceeds. Cancelling before stopping the listener lets the accept
        /// loop see the stop request when its pending accept fails.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            _stop.Cancel();
            try
            {
                _listener?.Stop();
            }
            catch (SocketException)
            {
                // yut
            }

            try
            {
                // Waits at most two seconds for the loop; request handlers still in flight are not
                // awaited.
                _acceptLoop?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // yut
            }

            _stop.Dispose();
        }
    }
}
