/*
 * Drives a receipt printer over raw TCP. ConnectAsync checks the host and port, drops any earlier
 * connection and opens a new one through the injected factory within a connect timeout. SendAsync
 * writes and flushes a job under a print timeout. GetStatusAsync sends an ESC/POS real-time status
 * query and decodes the single reply byte. All three share the one _connection field, so sending
 * and status report not connected or offline until ConnectAsync has succeeded. Expected network
 * failures come back as result objects carrying an error kind, code and user message, while
 * cancellation of the caller's own token still propagates from connect and send.
 */
using Drabeno.DeviceSdk.Printing;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net.Sockets;

namespace Drabeno.Drivers.ReceiptPrinter.EscPos;

public sealed class NetworkPrinterAdapter : IPosPrinter, IDisposable
{
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// These are millisecond budgets given to CancelAfter: the connect one bounds only the factory
    /// connect, and the print one bounds each SendAsync write plus flush.
    /// </summary>
    private readonly int _connectTimeoutMs;
    private readonly int _printTimeoutMs;
    private readonly ILogger? _logger;
    private readonly ITcpConnectionFactory _connectionFactory;
    /// <summary>
    /// This is null until ConnectAsync succeeds and again after DisconnectAsync. It is replaced,
    /// with the old one disposed, on every reconnect.
    /// </summary>
    private ITcpConnection? _connection;

    public PrinterConnectionType ConnectionType => PrinterConnectionType.Network;

    public NetworkPrinterAdapter(
        string host,
        int port,
        int connectTimeoutMs,
        int printTimeoutMs,
        ILogger? logger = null,
        ITcpConnectionFactory? connectionFactory = null)
    {
        _host = host;
        _port = port;
        _connectTimeoutMs = connectTimeoutMs;
        _printTimeoutMs = printTimeoutMs;
        _logger = logger;
        // Without an injected factory, the shared default that opens real TcpClient sockets is
        // used.
        _connectionFactory = connectionFactory ?? DefaultTcpConnectionFactory.Instance;
    }

    public async Task<PrinterResult<PrinterUnit>> ConnectAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_host))
            return Fail(PrinterErrorKind.ValidationFailed, "E_NO_HOST", "Yazıcı IP adresi veya ana bilgisayar adı girilmemiş.", "host boş", false);

        // Rejects 0, negatives and anything above 65535. For example, port=70000 fails here with
        // E_INVALID_PORT and is marked not retryable.
        if (_port is <= 0 or > 65535)
            return Fail(PrinterErrorKind.ValidationFailed, "E_INVALID_PORT", "Geçersiz port numarası.", $"port={_port}", false);

        // The previous connection is disposed first, so a reconnect leaves no old socket open, and
        // _connection stays null if the new attempt fails.
        _connection?.Dispose();
        _connection = null;

        // The source is linked to the caller's token so either the caller or the timer can end the
        // connect. The filter below tells them apart by checking ct itself.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_connectTimeoutMs);

        try
        {
            _connection = await _connectionFactory
                .ConnectAsync(_host, _port, timeoutCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Bizim kendi timeout'umuzdu (ana iptal değil).
            return Fail(PrinterErrorKind.Timeout, "E_CONNECT_TIMEOUT",
                "Yazıcı bağlantısı zaman aşımına uğradı.", $"connect timeout {_connectTimeoutMs}ms", true);
        }
        catch (SocketException ex)
        {
            // The three helpers below map socket errors. For example, ConnectionRefused gives kind
            // ConnectionRefused and code E_CONNECTION_REFUSED. Every socket failure here is marked
            // retryable.
            return Fail(ClassifySocketError(ex), CodeForSocketError(ex),
                MessageForSocketError(ex), $"SocketError={ex.SocketErrorCode}", true);
        }

        return PrinterResult<PrinterUnit>.Ok(PrinterUnit.Value);
    }

    /// <summary>
    /// With no connection this just returns a completed task, so calling it twice is harmless.
    /// </summary>
    public Task DisconnectAsync(CancellationToken ct)
    {
        _connection?.Dispose();
        _connection = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// TcpClient.Connected reflects the last socket operation, so a peer that vanished can still
    /// read as connected until an I/O call fails.
    /// </summary>
    public Task<bool> IsConnectedAsync(CancellationToken ct)
        => Task.FromResult(_connection?.Connected == true);

    public async Task<PrintResult> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        if (_connection is null || !_connection.Connected)
        {
            return new PrintResult(false, false, 0, TimeSpan.Zero,
                new PrinterError(PrinterErrorKind.NotConnected, "E_NOT_CONNECTED",
                    "Ethernet yazıcısına ulaşılamadı. IP adresini ve ağ bağlantısını kontrol edin.",
                    "SendAsync called before successful ConnectAsync", true));
        }

        var sw = Stopwatch.StartNew();
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A print timeout cancels the write or flush and yields E_PRINT_TIMEOUT with the elapsed
        // time. Cancellation of ct itself is not caught and propagates.
        timeoutCts.CancelAfter(_printTimeoutMs);

        try
        {
            await _connection.Stream.WriteAsync(data, timeoutCts.Token).ConfigureAwait(false);
            await _connection.Stream.FlushAsync(timeoutCts.Token).ConfigureAwait(false);
            sw.Stop();
            // Success counts the whole buffer as written, because the write completes only after
            // all bytes are accepted.
            return new PrintResult(true, false, data.Length, sw.Elapsed, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Bizim kendi timeout'umuzdu.
            return TimedOutResult(sw.Elapsed);
        }
        catch (IOException ex)
        {
            // NetworkStream reports a reset or closed connection as IOException. It is logged and
            // returned as E_BROKEN_PIPE with zero bytes counted.
            _logger?.LogWarning(ex, "Ağ yazıcısına yazarken bağlantı kesildi. host={Host} port={Port}", _host, _port);
            return new PrintResult(false, false, 0, sw.Elapsed,
                new PrinterError(PrinterErrorKind.BrokenPipe, "E_BROKEN_PIPE",
                    "Yazdırma yarıda kesildi. Yazıcı bağlantısını kontrol edin.", "IOException: " + ex.Message, true));
        }
        catch (SocketException ex)
        {
            return new PrintResult(false, false, 0, sw.Elapsed,
                new PrinterError(ClassifySocketError(ex), CodeForSocketError(ex),
                    MessageForSocketError(ex), $"SocketError={ex.SocketErrorCode}", true));
        }
    }

    /// <summary>
    /// TCP üzerinden gerçek ESC/POS real-time status sorgusu (DLE EOT, n=2).
    /// Fis yazıcı tek baytlık cevap döndürür; kapak açık (0x04), kağıt bitti (0x20) ve tanılama (0x40) bitleri okunur.
    /// Read timeout'u dahilinde cevap alınamazsa veya desteklenmiyor ise <see cref="PrinterOnlineState.Unsupported"/> dönülür.
    /// </summary>
    public async Task<PrinterStatus> GetStatusAsync(CancellationToken ct)
    {
        // One timestamp is taken up front, so every returned status, including offline and
        // unsupported, carries the same check time.
        var now = DateTimeOffset.UtcNow;

        // Without a live connection the printer is reported Offline, not Unsupported.
        if (_connection is null || !_connection.Connected)
            return new PrinterStatus(PrinterOnlineState.Offline, PaperState.Unknown, CoverState.Unknown, false, false, now, false);

        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Donanimsal/protokol kisaltmasi: ~500 ms status cevabi makul; daha uzunsa donar.
            timeoutCts.CancelAfter(500);

            // Status paketini gonder (n=2)
            var cmd = EscPosCommandBuilder.RealTimeStatusQuery(2);
            await _connection.Stream.WriteAsync(cmd, timeoutCts.Token).ConfigureAwait(false);

            byte[] buffer = new byte[1];
            // A zero-byte read means the stream was closed, and it is treated the same as no
            // answer.
            int read = await _connection.Stream.ReadAsync(buffer, timeoutCts.Token).ConfigureAwait(false);
            if (read != 1)
                return Unsupported(now);

            // Worked example: a reply of 0x24 sets bits 0x04 and 0x20, so Cover is Open, Paper is
            // Out and HasGenericError is false.
            byte b = buffer[0];
            bool isCoverOpen = (b & 0x04) != 0;   // b2 : kapak aciksa 1
            bool paperEnd    = (b & 0x20) != 0;   // b5 : end detection (0 : kagit var, 1 : bitti)
            bool diag        = (b & 0x40) != 0;   // b6 : diagnostic

            // Only the bits for cover, paper end and diagnostic are read, so HasCutterError always
            // stays false here.
            return new PrinterStatus(
                Online:            PrinterOnlineState.Online,
                Paper:             paperEnd ? PaperState.Out : PaperState.Ok,
                Cover:             isCoverOpen ? CoverState.Open : CoverState.Closed,
                HasCutterError:    false,
                HasGenericError:   diag,
                CheckedAtUtc:      now,
                StatusUnsupported: false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException)
        {
            // A 500 ms timeout, an I/O or socket failure, or cancellation of the caller's token
            // all end here as Unsupported rather than Offline or an exception.
            return Unsupported(now);
        }
    }

    private static PrinterStatus Unsupported(DateTimeOffset now)
        => new(PrinterOnlineState.Unsupported, PaperState.Unknown, CoverState.Unknown, false, false, now, true);

    /// <summary>
    /// The technical detail names the configured print timeout, for example "print timeout 5000ms"
    /// when the budget is 5000.
    /// </summary>
    private PrintResult TimedOutResult(TimeSpan elapsed)
        => new(false, false, 0, elapsed,
            new PrinterError(PrinterErrorKind.Timeout, "E_PRINT_TIMEOUT",
                "Yazıcı bağlantısı zaman aşımına uğradı.", $"print timeout {_printTimeoutMs}ms", true));

    private static PrinterResult<PrinterUnit> Fail(PrinterErrorKind kind, string code, string userMessage, string technicalDetail, bool retryable)
        => PrinterResult<PrinterUnit>.Fail(new PrinterError(kind, code, userMessage, technicalDetail, retryable));

    /// <summary>
    /// NetworkUnreachable shares the HostUnreachable kind but keeps its own code and message in the
    /// two switches below.
    /// </summary>
    private static PrinterErrorKind ClassifySocketError(SocketException ex) => ex.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => PrinterErrorKind.ConnectionRefused,
        SocketError.HostUnreachable => PrinterErrorKind.HostUnreachable,
        SocketError.NetworkUnreachable => PrinterErrorKind.HostUnreachable,
        SocketError.TimedOut => PrinterErrorKind.Timeout,
        _ => PrinterErrorKind.Unknown
    };

    /// <summary>
    /// SocketError.TimedOut yields E_CONNECT_TIMEOUT even when it is raised during SendAsync.
    /// </summary>
    private static string CodeForSocketError(SocketException ex) => ex.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => "E_CONNECTION_REFUSED",
        SocketError.HostUnreachable => "E_HOST_UNREACHABLE",
        SocketError.NetworkUnreachable => "E_NETWORK_UNREACHABLE",
        SocketError.TimedOut => "E_CONNECT_TIMEOUT",
        _ => "E_SOCKET_ERROR"
    };

    private static string MessageForSocketError(SocketException ex) => ex.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => "Yazıcı bağlantıyı reddetti. Yazıcının açık ve ağda olduğunu kontrol edin.",
        SocketError.HostUnreachable => "Ethernet yazıcısına ulaşılamadı. IP adresini ve ağ bağlantısını kontrol edin.",
        SocketError.NetworkUnreachable => "Ağa ulaşılamıyor. Ağ bağlantısını kontrol edin.",
        SocketError.TimedOut => "Yazıcı bağlantısı zaman aşımına uğradı.",
        _ => "Ethernet yazıcısına ulaşılamadı."
    };

    public void Dispose()
    {
        // Disposes the current connection, if any.
        _connection?.Dispose();
    }
}
