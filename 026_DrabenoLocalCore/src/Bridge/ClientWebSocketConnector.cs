using System.Net;
using System.Net.WebSockets;

namespace Drabeno.LocalCore.Bridge;

/// <summary>
/// <see cref="IBridgeSocketConnector"/>'ın gerçek kablo uygulaması: ClientWebSocket; yerleşik
/// keep-alive kapalıdır, canlılık uygulama düzeyindeki ping/pong ile denetlenir.
/// </summary>
public sealed class ClientWebSocketConnector : IBridgeSocketConnector
{
    /// <summary>Soket bağlantı aşamasının zaman sınırı.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    public async Task<WebSocket> ConnectAsync(
        Uri uri,
        IReadOnlyList<KeyValuePair<string, string>> headers,
        CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.Zero;
        // Reddedilen el sıkışmanın HTTP durum kodunu okuyabilmek için.
        socket.Options.CollectHttpResponseDetails = true;
        foreach (var (name, value) in headers)
        {
            socket.Options.SetRequestHeader(name, value);
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This limit covers the whole handshake. Because the source is linked, caller cancellation
        // still applies.
        timeout.CancelAfter(ConnectTimeout);
        try
        {
            await socket.ConnectAsync(uri, timeout.Token);
            return socket;
        }
        catch (WebSocketException ex)
        {
            // HttpStatusCode stays 0 when no HTTP response arrived, such as on a DNS or TCP
            // failure. It is then reported as null instead of a rejection.
            var status = socket.HttpStatusCode != 0 ? socket.HttpStatusCode : (HttpStatusCode?)null;
            socket.Dispose();
            throw new BridgeConnectException(status, status is { } code
                ? $"Bulut köprü bağlantısını reddetti (HTTP {(int)code})."
                : $"Buluta bağlanılamadı: {ex.Message}", ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            socket.Dispose();
            throw new BridgeConnectException(null, "Buluta bağlanma zaman aşımına uğradı.", ex);
        }
        catch
        {
            // The socket is disposed on every failure path. Only a successful connect hands it
            // over to the caller.
            socket.Dispose();
            throw;
        }
    }
}

/// <summary>Köprü soketi kurulamadı: HTTP 101 öncesi red, bağlantı hatası ya da aşama zaman aşımı.</summary>
public sealed class BridgeConnectException : Exception
{
    public BridgeConnectException(HttpStatusCode? status, string message, Exception? inner = null)
        : base(message, inner) => Status = status;

    /// <summary>Reddedildiyse 101 öncesi HTTP durum kodu.</summary>
    public HttpStatusCode? Status { get; }
}
