// Stand-in for an Ethernet ESC/POS receipt printer (raw TCP, usually port 9100), the device 023's
// NetworkPrinterAdapter writes to. It listens on loopback, keeps every byte it is sent, and answers the
// real-time status request DLE EOT n (0x10 0x04 n) from its own paper and cover state.
using System.Net;
using System.Net.Sockets;

namespace Drabeno.Stubs.NetworkReceiptPrinter;

public sealed class NetworkReceiptPrinter : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<byte> _received = [];
    private readonly Task _acceptLoop;

    private NetworkReceiptPrinter(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _acceptLoop = AcceptAsync();
    }

    /// <summary>Port 0 takes a free port; <see cref="Port"/> tells which.</summary>
    public static NetworkReceiptPrinter Start(int port = 0) => new(port);

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public bool PaperOut { get; set; }

    public bool CoverOpen { get; set; }

    /// <summary>Called with the byte count of each connection when it closes.</summary>
    public Action<int>? ConnectionClosed { get; set; }

    public byte[] Received
    {
        get { lock (_received) return [.. _received]; }
    }

    /// <summary>Waits until at least <paramref name="count"/> bytes have come in, or the timeout passes.</summary>
    public async Task<byte[]> WaitForBytesAsync(int count, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Received.Length < count && DateTime.UtcNow < deadline)
            await Task.Delay(10);
        return Received;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var buffer = new byte[4096];
        var total = 0;
        var matched = 0; // bytes of DLE EOT seen so far
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, _stop.Token)) > 0)
            {
                lock (_received) _received.AddRange(buffer.AsSpan(0, read));
                total += read;
                for (var i = 0; i < read; i++)
                {
                    var b = buffer[i];
                    if (matched == 2 && StatusByte(b) is { } status)
                        await stream.WriteAsync(new[] { status }, _stop.Token);
                    matched = b == 0x10 ? 1 : matched == 1 && b == 0x04 ? 2 : 0;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
        }
        ConnectionClosed?.Invoke(total);
    }

    /// <summary>
    /// The answer to DLE EOT n: bits 1 and 4 are always set; n=1 printer (bit 3 offline),
    /// n=2 offline cause (bit 2 cover open, bit 5 paper end), n=3 errors (none kept here),
    /// n=4 paper roll (bits 5-6 paper end).
    /// </summary>
    private byte? StatusByte(byte n)
    {
        const byte fixedBits = 0x12;
        bool paperOut = PaperOut, coverOpen = CoverOpen;
        return n switch
        {
            1 => (byte)(fixedBits | (paperOut || coverOpen ? 0x08 : 0)),
            2 => (byte)(fixedBits | (coverOpen ? 0x04 : 0) | (paperOut ? 0x20 : 0)),
            3 => fixedBits,
            4 => (byte)(fixedBits | (paperOut ? 0x60 : 0)),
            _ => null,
        };
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _acceptLoop;
    }
}
