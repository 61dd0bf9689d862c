/*
 * Opens TCP connections to the printer and wraps each connected TcpClient so callers get its
 * stream and a live Connected flag. If the connect throws, the client is disposed and the
 * exception is rethrown. The wrapper is only built after a connect succeeds, because GetStream
 * needs a connected socket.
 */
using System.Net.Sockets;

namespace Drabeno.Drivers.ReceiptPrinter.EscPos;

public sealed class DefaultTcpConnectionFactory : ITcpConnectionFactory
{
    public static readonly DefaultTcpConnectionFactory Instance = new();

    public async Task<ITcpConnection> ConnectAsync(string host, int port, CancellationToken ct)
    {
        // NoDelay turns off Nagle's algorithm, so small ESC/POS writes are not held back to be
        // coalesced.
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, ct).ConfigureAwait(false);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        return new TcpClientConnection(client);
    }

    private sealed class TcpClientConnection : ITcpConnection, IDisposable
    {
        private readonly TcpClient _client;

        public TcpClientConnection(TcpClient client)
        {
            _client = client;
            Stream = client.GetStream();
        }

        public Stream Stream { get; }

        public bool Connected => _client.Connected;

        /// <summary>
        /// The stream is disposed before the client that owns the socket.
        /// </summary>
        public void Dispose()
        {
            Stream.Dispose();
            _client.Dispose();
        }
    }
}
