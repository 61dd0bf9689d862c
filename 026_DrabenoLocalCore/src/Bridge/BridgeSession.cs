/*
 * Runs one bridge WebSocket session. RunAsync starts a receive loop and a watchdog on a linked
 * token, then returns as soon as one of three things happens: the receive loop ends, the store
 * asks to close, or the watchdog reports silence. The receive loop reassembles each message,
 * decodes it and dispatches it. Request frames start background forwarding tasks that are tracked
 * in the in-flight map, while body and cancel frames go to the matching entry by id. Every
 * outgoing frame passes through SendAsync, which serializes writes on the one socket.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Bridge;

/// <summary>
/// Tek köprü WebSocket oturumu: çerçeveleri okur, AYNI soketten yanıtları yazar, en çok
/// MaxConcurrent eş zamanlı istek taşır, sessizlik/pong denetimini yürütür.
/// </summary>
internal sealed partial class BridgeSession
{
    private readonly WebSocket _socket;
    private readonly BridgeSessionLimits _limits;
    private readonly BridgeRequestForwarder _forwarder;
    private readonly BridgeState _state;
    private readonly ILogger _log;
    /// <summary>
    /// Allows one send at a time, because a WebSocket accepts only one outstanding send. Receives
    /// happen only in the receive loop.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Holds in-flight requests keyed by frame id, compared ordinally. Entries are added only by
    /// StartRequest in the receive loop and removed by the forwarding task when it ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, BridgeInflight> _inflight =
        new(StringComparer.Ordinal);
    /// <summary>Buluttan son tam mesaj alındığından beri geçen süre; her alınan mesajda sıfırlanır.</summary>
    private readonly Stopwatch _sinceReceive = Stopwatch.StartNew();
    /// <summary>Son giden çerçeveden beri geçen süre.</summary>
    private readonly Stopwatch _sinceSend = Stopwatch.StartNew();
    /// <summary>
    /// Set by RunAsync before the loops start. A send issued before RunAsync has no session
    /// cancellation, and one issued after the session ends is cancelled.
    /// </summary>
    private CancellationToken _sessionToken;

    public BridgeSession(
        WebSocket socket,
        BridgeSessionLimits limits,
        BridgeRequestForwarder forwarder,
        BridgeState state,
        ILogger log)
    {
        _socket = socket;
        _limits = limits;
        _forwarder = forwarder;
        _state = state;
        _log = log;
    }

    public int InflightCount => _inflight.Count;

    /// <summary>
    /// storeCloseRequested completes with a close reason when the store side wants the session
    /// ended. The returned outcome says how the session ended so the caller can decide whether to
    /// reconnect.
    /// </summary>
    public async Task<BridgeSessionOutcome> RunAsync(Task<string> storeCloseRequested, CancellationToken ct)
    {
        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _sessionToken = sessionCts.Token;
        var watchdog = WatchdogAsync(sessionCts.Token);
        var receive = ReceiveLoopAsync(sessionCts.Token);
        try
        {
            // Dış CancellationToken'ın iptalini burada gözlemlemiyoruz: iptal, alma/denetleyici
            // görevlerinin bağlı (linked) belirtecini de iptal eder, onlar zaten hızla çözülür.
            var winner = await Task.WhenAny(receive, storeCloseRequested, watchdog);
            // If a store close coincides with outer cancellation, it falls through to
            // ThrowIfCancellationRequested, so shutdown wins and is reported as cancellation.
            if (winner == storeCloseRequested && !ct.IsCancellationRequested)
            {
                var reason = await storeCloseRequested;
                await CloseQuietlyAsync(WebSocketCloseStatus.NormalClosure, reason);
                return new BridgeSessionOutcome(WebSocketCloseStatus.NormalClosure, reason, null)
                {
                    ClosedByStore = true,
                };
            }
            // When the watchdog wins, it normally carries the idle message from WatchdogAsync,
            // which becomes the outcome's error after an EndpointUnavailable close.
            if (winner == watchdog)
            {
                var reason = await watchdog;
                await CloseQuietlyAsync(WebSocketCloseStatus.EndpointUnavailable, "idle");
                return new BridgeSessionOutcome(null, null, reason);
            }
            // Reached when the receive loop finished first, or when outer cancellation made one of
            // the tasks finish.
            ct.ThrowIfCancellationRequested();
            return await receive;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Tells the peer the endpoint is going away before the cancellation is rethrown.
            await CloseQuietlyAsync(WebSocketCloseStatus.EndpointUnavailable, "shutdown");
            throw;
        }
        finally
        {
            // Runs on every exit path. It stops whichever loop is still running, then aborts the
            // remaining in-flight requests so their forwarding tasks can unwind.
            sessionCts.Cancel();
            foreach (var pending in _inflight.Values)
            {
                pending.Abort();
            }
            try
            {
                // Waits at most five seconds. CancellationToken.None keeps this wait from being
                // cut short by the tokens that were just cancelled.
                await Task.WhenAll(receive, watchdog).WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
            }
            catch
            {
                // Alma/denetleyici görevinin hatası dış döngünün gerekçesini bozmasın.
            }
        }
    }

    public async Task SendAsync(BridgeFrame frame, CancellationToken waitToken)
    {
        // Encoding happens before the lock, so only the socket write is serialized. waitToken
        // bounds the wait for the lock, while the write itself is bounded by the session token.
        var payload = BridgeProtocol.Encode(frame);
        await _sendLock.WaitAsync(waitToken);
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, endOfMessage: true, _sessionToken);
            // Records outgoing activity so the watchdog does not send pings while other frames are
            // flowing.
            _sinceSend.Restart();
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Returns an outcome instead of throwing for a peer close, an oversize message, a protocol
    /// error, a socket failure or cancellation. One buffer is reused across messages.
    /// </summary>
    private async Task<BridgeSessionOutcome> ReceiveLoopAsync(CancellationToken ct)
    {
        var writer = new ArrayBufferWriter<byte>(16384);
        while (!ct.IsCancellationRequested)
        {
            writer.Clear();
            try
            {
                WebSocketReceiveResult result;
                do
                {
                    // ReceiveAsync takes an ArraySegment, so the writer's memory must be
                    // array-backed. Each fragment asks for at least 16384 free bytes.
                    var memory = writer.GetMemory(16384);
                    if (!MemoryMarshal.TryGetArray<byte>(memory, out var segment))
                    {
                        throw new InvalidOperationException("Köprü alma tamponu dizi tabanlı değil.");
                    }
                    result = await _socket.ReceiveAsync(segment, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Answers the peer's close handshake. DescribeClose turns the peer's code
                        // and text into an error message, or into null for a normal close.
                        await CloseQuietlyAsync(WebSocketCloseStatus.NormalClosure, string.Empty);
                        return new BridgeSessionOutcome(
                            result.CloseStatus,
                            result.CloseStatusDescription,
                            DescribeClose(result.CloseStatus, result.CloseStatusDescription));
                    }
                    writer.Advance(result.Count);
                    // Checked after each fragment, so an oversize message is rejected once the
                    // running total passes 1 MiB rather than up front.
                    if (writer.WrittenCount > 1024 * 1024)
                    {
                        await CloseQuietlyAsync(WebSocketCloseStatus.MessageTooBig, "message too big");
                        return new BridgeSessionOutcome(
                            WebSocketCloseStatus.MessageTooBig,
                            null,
                            "Buluttan 1 MiB üstü köprü mesajı geldi.");
                    }
                }
                while (!result.EndOfMessage);
            }
            catch (WebSocketException ex)
            {
                return new BridgeSessionOutcome(null, null, "Köprü bağlantısı koptu: " + ex.Message);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new BridgeSessionOutcome(null, null, null);
            }
            // Restarted only after a complete message, so a partial message still arriving does
            // not count as activity for the idle timeout.
            _sinceReceive.Restart();
            BridgeFrame frame;
            try
            {
                frame = BridgeProtocol.Decode(writer.WrittenSpan);
            }
            catch (BridgeProtocolException ex)
            {
                await CloseQuietlyAsync(WebSocketCloseStatus.ProtocolError, "protocol");
                return new BridgeSessionOutcome(WebSocketCloseStatus.ProtocolError, null, ex.Message);
            }
            try
            {
                // Dispatch is awaited, so a ping reply is sent before the next message is read.
                // Request handling itself runs on background tasks.
                await DispatchAsync(frame, ct);
            }
            catch (WebSocketException ex)
            {
                return new BridgeSessionOutcome(null, null, "Köprü bağlantısı koptu: " + ex.Message);
            }
        }
        return new BridgeSessionOutcome(null, null, null);
    }

    /// <summary>
    /// Body and cancel frames for unknown ids are dropped. Frame types not listed here, including
    /// pong, cause no action.
    /// </summary>
    private async Task DispatchAsync(BridgeFrame frame, CancellationToken ct)
    {
        switch (frame.Type)
        {
            case "request":
                StartRequest(frame, ct);
                break;
            case "body":
                if (frame.Id is not null && _inflight.TryGetValue(frame.Id, out var pending))
                {
                    // Last is nullable, and only an explicit true marks the final chunk.
                    pending.AcceptChunk(frame.Chunk, frame.Last == true);
                }
                break;
            case "cancel":
                if (frame.Id is not null && _inflight.TryGetValue(frame.Id, out var cancelled))
                {
                    cancelled.CancelFromCloud();
                }
                break;
            case "ping":
                try
                {
                    // The pong echoes the ping's T value. Cancellation during shutdown is ignored,
                    // while socket errors reach the receive loop's handler.
                    await SendAsync(BridgeFrame.NewPong(frame.T), ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
                break;
            // pong: alma zaman damgası _sinceReceive'i zaten yeniledi; başka bir eylem yok.
        }
    }

    private void StartRequest(BridgeFrame frame, CancellationToken ct)
    {
        // A request with a blank id, or with an id already in flight, is ignored without a reply.
        if (string.IsNullOrWhiteSpace(frame.Id) || _inflight.ContainsKey(frame.Id))
        {
            return;
        }
        var id = frame.Id;
        // The limit is checked before adding. With MaxConcurrent 4 and four entries present, a
        // fifth request gets the 429 reply and is never tracked.
        if (_inflight.Count >= _limits.MaxConcurrent)
        {
            // Eş zamanlı istek sınırı aşıldı: BRIDGE_BUSY yanıtı best-effort gönderilir;
            // gönderilemezse yalnızca günlüğe yazılır.
            _ = BridgeRequestForwarder.SendJsonAsync(id, 429, "BRIDGE_BUSY",
                    "Kasa şu anda çok fazla isteği işliyor, lütfen tekrar deneyin.", SendAsync, ct)
                .ContinueWith(t => _log.LogDebug(t.Exception, "BRIDGE_BUSY yanıtı gönderilemedi."),
                    TaskContinuationOptions.OnlyOnFaulted);
            return;
        }
        var inflight = new BridgeInflight(id, frame.HasBody == true, _limits.MaxBodyBytes, ct);
        // If the id is already present at this point, the new entry is disposed and the request is
        // dropped.
        if (!_inflight.TryAdd(id, inflight))
        {
            inflight.Dispose();
            return;
        }
        // This increment is matched by the decrement in the task's finally block, so the shared
        // counter follows the live forwarding tasks.
        _state.IncrementInflight();
        // Forwarding runs off the receive loop so further frames, such as body chunks for this
        // request, can still be read. CancellationToken.None makes sure the task starts, so its
        // cleanup always runs.
        _ = Task.Run(async () =>
        {
            try
            {
                await _forwarder.ForwardAsync(frame, inflight, SendAsync, ct);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Köprü isteği {Id} beklenmedik biçimde bitti.", id);
            }
            finally
            {
                // The entry is removed first so new frames for this id no longer reach it. It is
                // then aborted and disposed.
                _inflight.TryRemove(id, out _);
                inflight.Abort();
                inflight.Dispose();
                _state.DecrementInflight();
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Returns a reason when the cloud has been silent longer than IdleTimeout, or an empty string
    /// when cancelled.
    /// </summary>
    private async Task<string> WatchdogAsync(CancellationToken ct)
    {
        // Polls at a quarter of the ping interval, held between 200 and 5000 ms. A 20 s interval
        // gives 5000 ms, 2 s gives 500 ms, and 400 ms gives 200 ms.
        var tick = TimeSpan.FromMilliseconds(Math.Clamp(_limits.PingInterval.TotalMilliseconds / 4, 200, 5000));
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(tick, ct);
                if (_sinceReceive.Elapsed > _limits.IdleTimeout)
                {
                    return $"Buluttan {(int)_limits.IdleTimeout.TotalSeconds} sn boyunca ses gelmedi; bağlantı yenilenecek.";
                }
                // Pings only when both directions have been quiet for a full ping interval. Any
                // incoming message, including the pong, restarts the receive timer.
                if (_sinceReceive.Elapsed > _limits.PingInterval
                    && _sinceSend.Elapsed > _limits.PingInterval)
                {
                    try
                    {
                        await SendAsync(
                            BridgeFrame.NewPing(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                            ct);
                    }
                    catch (WebSocketException)
                    {
                        // Yazma hatası alma döngüsüne de yansır; orada ele alınır.
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        return string.Empty;
    }

    /// <summary>Soketi kapatır; zaten kopmuş ya da kapanmış soketin hatası yutulur.</summary>
    private async Task CloseQuietlyAsync(WebSocketCloseStatus status, string reason)
    {
        try
        {
            // Only these states still allow sending a close frame. Any other state is left as it
            // is.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Sends our close frame without waiting for the peer's, bounded to five seconds.
                await _socket.CloseOutputAsync(status, reason, timeout.Token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            _log.LogDebug(ex, "Köprü soketi kapatılamadı.");
        }
    }

    /// <summary>
    /// A missing or normal close code gives null, so such a close carries no error. An unlisted
    /// code is described with its number and text, for example 4500 with "bye" gives "(4500 bye)".
    /// </summary>
    private static string? DescribeClose(WebSocketCloseStatus? status, string? description) => status switch
    {
        null => null,
        WebSocketCloseStatus.NormalClosure => null,
        WebSocketCloseStatus.EndpointUnavailable => "Bulut sunucusu yeniden başlıyor (1001).",
        (WebSocketCloseStatus)4000 => "Bulut bağlantıyı kapattı: aynı kurulumdan daha yeni bir köprü bağlandı (4000 replaced).",
        (WebSocketCloseStatus)4400 => "Bulut protokol hatası bildirdi (4400).",
        (WebSocketCloseStatus)4408 => "Bulut bağlantıyı sessizlik nedeniyle kapattı (4408).",
        (WebSocketCloseStatus)4426 => "Bulut bu köprü protokol sürümünü desteklemiyor (4426).",
        _ => $"Bulut bağlantıyı kapattı ({(int?)status}{(string.IsNullOrWhiteSpace(description) ? string.Empty : " " + description)}).",
    };
}

/// <summary>Bir köprü oturumunun nasıl sonlandığı (döngünün yeniden bağlanma kararı için).</summary>
internal sealed record BridgeSessionOutcome(
    WebSocketCloseStatus? CloseStatus,
    string? CloseDescription,
    string? Error)
{
    /// <summary>Oturum mağaza tarafının isteğiyle kapatıldı (hata değil).</summary>
    public bool ClosedByStore { get; init; }
}
