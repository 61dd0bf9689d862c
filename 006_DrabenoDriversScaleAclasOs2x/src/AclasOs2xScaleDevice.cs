/*
 * Reads weight from an Aclas OS2X scale that streams frames continuously over a serial port. Each
 * read opens the port with retries, reads chunks on a worker thread into a fresh AclasFrameReader
 * until a frame evaluates to a result or the configured timeout passes, then closes the port, so
 * no connection is held between calls. Port, I/O and access failures become ScaleError results
 * instead of exceptions, while cancellation is not caught and surfaces as an exception. Connection
 * testing reuses the same read path.
 */
using System.Diagnostics;
using System.IO.Ports;
using Drabeno.DeviceSdk.Scale;

namespace Drabeno.Drivers.Scale.AclasOs2x;

public sealed class AclasOs2xScaleDevice : IScaleDevice
{
    public const string Key = "aclas-os2x";

    /// <summary>
    /// Size of each Read; a chunk may hold several frames or part of one, and the reader stitches
    /// them together.
    /// </summary>
    private const int ReadBufferBytes = 128;
    private const int MaxOpenAttempts = 3;
    private const int OpenRetryDelayMs = 150;

    private readonly ScaleDeviceConfig _config;

    public AclasOs2xScaleDevice(ScaleDeviceConfig config) => _config = config;

    public string DriverKey => Key;

    public async Task<ScaleResult<ScaleConnectionInfo>> TestConnectionAsync(CancellationToken ct)
    {
        var reading = await ReadFirstAsync(ct).ConfigureAwait(false);
        // Only errors meaning no port, no configuration or no data fail the test; overload, unit,
        // tare and protocol errors count as connected because bytes arrived.
        if (!reading.IsSuccess && reading.Error.Kind is
            ScaleErrorKind.NotConnected or ScaleErrorKind.Timeout or ScaleErrorKind.NotConfigured)
            return ScaleResult<ScaleConnectionInfo>.Fail(reading.Error);

        return ScaleResult<ScaleConnectionInfo>.Ok(new ScaleConnectionInfo(
            DriverKey,
            _config.PortName,
            _config.BaudRate,
            "Aclas OS2X (surekli cikti)",
            DateTimeOffset.UtcNow));
    }

    public Task<ScaleResult<ScaleReading>> ReadWeightAsync(CancellationToken ct) =>
        ReadFirstAsync(ct);

    /// <summary>
    /// Opens a new port per call and closes and disposes it in finally, whether reading succeeded,
    /// failed or was cancelled.
    /// </summary>
    private async Task<ScaleResult<ScaleReading>> ReadFirstAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_config.PortName))
            return ScaleResult<ScaleReading>.Fail(NotConfigured());

        SerialPort port;
        try
        {
            port = await OpenPortWithRetryAsync(_config, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException is not retried by OpenPortWithRetryAsync; it is mapped to a
            // connection error only here.
            return ScaleResult<ScaleReading>.Fail(NotConnected(ex));
        }

        try
        {
            // Reads block on the serial port, so they run on the thread pool; ct can cancel the
            // task before it starts and is also checked on every loop pass.
            return await Task.Run(() => ReadFirstBlocking(port, ct), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // InvalidOperationException, which SerialPort throws when reading a port that is no
            // longer open, is reported as a lost connection too.
            return ScaleResult<ScaleReading>.Fail(NotConnected(ex));
        }
        finally
        {
            SafeClose(port);
            port.Dispose();
        }
    }

    private ScaleResult<ScaleReading> ReadFirstBlocking(SerialPort port, CancellationToken ct)
    {
        // A fresh reader per call means buffered bytes and rejection counts never carry over
        // between reads.
        var reader = new AclasFrameReader();
        var buffer = new byte[ReadBufferBytes];
        var sw = Stopwatch.StartNew();
        // Elapsed time is checked only before each read, and each Read can itself wait up to
        // ReadTimeoutMs, so the loop can run past the limit.
        while (sw.ElapsedMilliseconds < _config.ReadTimeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            var read = ReadChunk(port, buffer);
            // A read that times out returns 0 and ends the loop, so one silent ReadTimeoutMs
            // period is enough to give up.
            if (read <= 0) break;

            // The first frame that Evaluate turns into any result, success or error, is returned;
            // later frames in the chunk are ignored.
            foreach (var frame in reader.Feed(buffer.AsSpan(0, read)))
            {
                var evaluated = AclasFrameReader.Evaluate(frame, DateTimeOffset.UtcNow);
                if (evaluated is not null)
                    return evaluated;
            }
        }

        // With no result, any rejected frame gives E_PROTOCOL; otherwise, even if only Unknown or
        // weightless frames arrived, the result is E_TIMEOUT.
        return ScaleResult<ScaleReading>.Fail(
            reader.RejectedFrames > 0 ? BadFrames(reader.RejectedFrames) : Timeout());
    }

    /// <summary>
    /// Returns the number of bytes read, at most buffer.Length, or 0 when the port's ReadTimeout
    /// passes with no data.
    /// </summary>
    public static int ReadChunk(SerialPort port, byte[] buffer)
    {
        try
        {
            return port.Read(buffer, 0, buffer.Length);
        }
        catch (TimeoutException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Occupied/not-ready portlar için 150ms arayla en fazla 3 deneme; hepsi
    /// başarısızsa son denemenin hatası fırlatılır.
    /// </summary>
    public static async Task<SerialPort> OpenPortWithRetryAsync(ScaleDeviceConfig config, CancellationToken ct)
    {
        // Up to three attempts with 150 ms between them and no delay after the last; only
        // IOException and UnauthorizedAccessException are retried.
        for (var attempt = 1; attempt <= MaxOpenAttempts; attempt++)
        {
            // A new SerialPort is built for every attempt because a failed one is disposed;
            // StopBits 2 maps to Two and any other value to One.
            var port = new SerialPort(
                config.PortName,
                config.BaudRate,
                MapParity(config.Parity),
                config.DataBits,
                config.StopBits == 2 ? StopBits.Two : StopBits.One)
            {
                ReadTimeout = config.ReadTimeoutMs,
                WriteTimeout = config.ReadTimeoutMs,
                DtrEnable = true,
                RtsEnable = true,
            };
            try
            {
                port.Open();
                return port;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                SafeClose(port);
                port.Dispose();
                // The final failure is rethrown unchanged to the caller.
                if (attempt == MaxOpenAttempts)
                    throw;
                // Cancelling during the delay throws TaskCanceledException, which ReadFirstAsync
                // does not catch.
                await Task.Delay(OpenRetryDelayMs, ct).ConfigureAwait(false);
            }
        }

        // Each pass either returns or throws on the last attempt, so this is never reached; it
        // only satisfies the rule that every path returns or throws.
        throw new UnreachableException();
    }

    /// <summary>
    /// Any value other than Odd or Even becomes None.
    /// </summary>
    private static Parity MapParity(ScaleParity parity) => parity switch
    {
        ScaleParity.Odd => Parity.Odd,
        ScaleParity.Even => Parity.Even,
        _ => Parity.None,
    };

    /// <summary>
    /// Closes only an open port, so it can also run on a port whose Open failed.
    /// </summary>
    public static void SafeClose(SerialPort port)
    {
        try
        {
            if (port.IsOpen)
                port.Close();
        }
        catch (IOException)
        {
            // port zaten kapatılmış/yok durumda
        }
    }

    /// <summary>
    /// The only error in this file marked not retryable.
    /// </summary>
    private static ScaleError NotConfigured() => new(
        ScaleErrorKind.NotConfigured,
        "E_NOT_CONFIGURED",
        "Terazi portu yapilandirilmamis. Ayarlar > Terazi Ayarlari bolumunden port secin.",
        "ScaleSettings.PortName bos",
        IsRetryable: false);

    public static ScaleError Timeout() => new(
        ScaleErrorKind.Timeout,
        "E_TIMEOUT",
        "Teraziden veri alinamadi. Terazinin acik oldugunu, kabloyu ve baud rate'i (varsayilan 9600) kontrol edin.",
        "Aclas: ReadTimeoutMs icinde cerceve gelmedi",
        IsRetryable: true);

    /// <summary>
    /// The count goes into the technical detail; e.g. 3 gives "Aclas: 3 cerceve sagi/bicimi
    /// tutmadi".
    /// </summary>
    public static ScaleError BadFrames(int rejected) => new(
        ScaleErrorKind.Protocol,
        "E_PROTOCOL",
        "Teraziden veri geliyor ama cozulemiyor. Baud rate'i kontrol edin (Aclas OS2X varsayilani 9600).",
        $"Aclas: {rejected} cerceve sagi/bicimi tutmadi",
        IsRetryable: true);

    /// <summary>
    /// User text comes from ScaleConnectionMessages.For; the detail is only the exception type
    /// name, such as IOException.
    /// </summary>
    public static ScaleError NotConnected(Exception ex) => new(
        ScaleErrorKind.NotConnected,
        "E_CONN",
        ScaleConnectionMessages.For(ex),
        ex.GetType().Name,
        IsRetryable: true);
}
