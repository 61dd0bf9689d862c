/*
 * Reads weights from a CAS ER/JR scale over RS232. Each public call opens a new port, retrying the
 * open a few times, and then either sends poll requests or reads streamed lines. Every line goes
 * through EvaluateLine, which uses CasContinuousFrameParser, and the port is closed in a finally
 * block. Read timeouts become E_TIMEOUT, and I/O, access and argument errors become E_CONN.
 * Running out of attempts without a usable frame becomes E_UNSTABLE. The only state an instance
 * keeps is its config, and it is never changed.
 */
using System.IO.Ports;
using Drabeno.DeviceSdk.Scale;

namespace Drabeno.Drivers.Scale.CasErJr;

/// <summary>
/// CAS ER/JR terazisi icin RS232 surucusu. Surekli cikti ve istek uzerine (aralikli) cikti modlarini destekler.
/// </summary>
public sealed class CasErJrScaleDevice : IScaleDevice
{
    /// <summary>
    /// In continuous mode, up to 12 lines are read before the call gives up with UnstableError(12).
    /// </summary>
    private const int MaxFramesPerRead = 12;
    /// <summary>
    /// In polled mode, each attempt sends one request and reads one line. There is a PollIntervalMs
    /// wait after every failed attempt, so the worst case is 6 reads plus 6 waits.
    /// </summary>
    private const int MaxPollAttempts = 6;
    /// <summary>
    /// With 3 attempts and 150 ms between them, at most 300 ms of waiting is added before the last
    /// open error is rethrown.
    /// </summary>
    private const int MaxOpenAttempts = 3;
    private const int OpenRetryDelayMs = 150;

    private readonly ScaleDeviceConfig _config;

    public CasErJrScaleDevice(ScaleDeviceConfig config)
    {
        _config = config;
    }

    public string DriverKey => "cas-erjr";

    public async Task<ScaleResult<ScaleConnectionInfo>> TestConnectionAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_config.PortName))
            return ScaleResult<ScaleConnectionInfo>.Fail(NotConfigured());

        SerialPort port;
        try
        {
            // ArgumentException can come from the SerialPort constructor when a setting is
            // invalid, because OpenPort runs outside the retry's catch. OperationCanceledException
            // from the retry delay is not caught here and reaches the caller.
            port = await OpenPortWithRetryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ScaleResult<ScaleConnectionInfo>.Fail(NotConnected(ex));
        }

        try
        {
            // The poll request is sent first in polled mode; otherwise ReadLine would wait for a
            // reply that is never asked for.
            if (_config.Protocol.IsPolled())
            {
                await SendPollRequestAsync(port, ct).ConfigureAwait(false);
            }

            // Continuous streamda en az bir satir okunabilir olmazsa baglanti OK sayilmiyor.
            port.ReadLine();
            return ScaleResult<ScaleConnectionInfo>.Ok(new ScaleConnectionInfo(
                DriverKey, _config.PortName, _config.BaudRate,
                $"CAS ER/JR (RS232 - {ProtocolLabel(_config.Protocol)})", DateTimeOffset.UtcNow));
        }
        catch (TimeoutException)
        {
            return ScaleResult<ScaleConnectionInfo>.Fail(Timeout());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ScaleResult<ScaleConnectionInfo>.Fail(NotConnected(ex));
        }
        finally
        {
            SafeClose(port);
        }
    }

    public async Task<ScaleResult<ScaleReading>> ReadWeightAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_config.PortName))
            return ScaleResult<ScaleReading>.Fail(NotConfigured());

        SerialPort port;
        try
        {
            port = await OpenPortWithRetryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ScaleResult<ScaleReading>.Fail(NotConnected(ex));
        }

        try
        {
            // The protocol chooses the read loop; both loops report a timeout or port error
            // through the catches below.
            return _config.Protocol.IsPolled()
                ? await ReadPolledAsync(port, ct).ConfigureAwait(false)
                : ReadContinuous(port, ct);
        }
        catch (TimeoutException)
        {
            return ScaleResult<ScaleReading>.Fail(Timeout());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ScaleResult<ScaleReading>.Fail(NotConnected(ex));
        }
        finally
        {
            SafeClose(port);
        }
    }

    /// <summary>
    /// The instance overload simply passes the stored config to the static version, which callers
    /// without a device instance can also use.
    /// </summary>
    private Task<SerialPort> OpenPortWithRetryAsync(CancellationToken ct) => OpenPortWithRetryAsync(_config, ct);

    /// <summary>
    /// Portu en fazla <see cref="MaxOpenAttempts" /> kez acmayi dener; basarisiz denemeler arasinda kisa sure bekler.
    /// Son denemede de acilamazsa hata yukari firlatilir.
    /// </summary>
    public static async Task<SerialPort> OpenPortWithRetryAsync(ScaleDeviceConfig config, CancellationToken ct)
    {
        for (var attempt = 1; attempt <= MaxOpenAttempts; attempt++)
        {
            var port = OpenPort(config);
            try
            {
                // When Open throws IOException or UnauthorizedAccessException, the port is closed
                // and disposed before the next attempt, so a failed handle never reaches the
                // caller.
                port.Open();
                return port;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                SafeClose(port);
                port.Dispose();
                if (attempt == MaxOpenAttempts)
                    throw;

                // The delay observes ct, so cancelling during the wait ends the retries with
                // OperationCanceledException.
                await Task.Delay(OpenRetryDelayMs, ct).ConfigureAwait(false);
            }
        }

        // Dongu her durumda return veya throw ile biter; bu satir derleyici icindir.
        throw new System.Diagnostics.UnreachableException();
    }

    /// <summary>
    /// Surekli cikti modunda en fazla <see cref="MaxFramesPerRead" /> satir okur ve ilk ayristirilabilen satirin sonucunu dondurur.
    /// </summary>
    private ScaleResult<ScaleReading> ReadContinuous(SerialPort port, CancellationToken ct)
    {
        for (var read = 0; read < MaxFramesPerRead; read++)
        {
            // Cancellation is checked only between lines, because ReadLine itself blocks
            // synchronously for up to ReadTimeoutMs.
            ct.ThrowIfCancellationRequested();
            // A timeout on any single line ends the whole read as E_TIMEOUT instead of moving on
            // to the next line. A null result from EvaluateLine only skips that line.
            var result = EvaluateLine(port.ReadLine());
            if (result is not null)
                return result;
        }

        return ScaleResult<ScaleReading>.Fail(UnstableError(MaxFramesPerRead));
    }

    /// <summary>
    /// Aralikli modda en fazla <see cref="MaxPollAttempts" /> kez istek gonderip cevap satirini okur;
    /// denemeler arasinda yapilandirilan sure kadar bekler.
    /// </summary>
    private async Task<ScaleResult<ScaleReading>> ReadPolledAsync(SerialPort port, CancellationToken ct)
    {
        for (var attempt = 0; attempt < MaxPollAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            await SendPollRequestAsync(port, ct).ConfigureAwait(false);
            var result = EvaluateLine(port.ReadLine());
            if (result is not null)
                return result;

            // This wait also runs after the last failed attempt, before the failure is returned.
            await Task.Delay(_config.PollIntervalMs, ct).ConfigureAwait(false);
        }

        return ScaleResult<ScaleReading>.Fail(UnstableError(MaxPollAttempts));
    }

    // ---- Test edilebilir filtre -----------------------------------------------

    /// <summary>
    /// Tek bir satiri degerlendirir:
    /// - Kapasite asimi: hata sonucu
    /// - Bilinmeyen durum veya ayristirilamayan satir: <c>null</c> (bir sonraki satir denenir)
    /// - Diger durumlar: agirlik okumasi
    /// </summary>
    public static ScaleResult<ScaleReading>? EvaluateLine(string? line)
    {
        // Blank lines and lines without a number give null, so the caller's loop reads another
        // line.
        if (!CasContinuousFrameParser.TryParse(line, out var frame))
            return null;

        switch (frame.Status)
        {
            case CasFrameStatus.Overload:
                // Overload is returned as a retryable failure, never as a reading, so its
                // placeholder weight of 0 cannot be recorded.
                return ScaleResult<ScaleReading>.Fail(new ScaleError(
                    ScaleErrorKind.Overload, "E_OVERLOAD",
                    "Terazi kapasitesi asildi.", "CAS frame status=OL", IsRetryable: true));
            case CasFrameStatus.Unknown:
                return null;
            default:
                // "US" isaretli satir dengesiz doner; durum tokeni olmayan satir kararli sayilir.
                return ScaleResult<ScaleReading>.Ok(new ScaleReading(frame.WeightKg,
                    Stable: frame.Status == CasFrameStatus.Stable || !frame.HasStatusToken, DateTimeOffset.UtcNow));
        }
    }

    private async Task SendPollRequestAsync(SerialPort port, CancellationToken ct)
    {
        // Clearing the input buffer means the next ReadLine should see the reply to this request,
        // not older buffered stream data.
        port.DiscardInBuffer();
        await port.BaseStream.WriteAsync(_config.PollRequestBytes.AsMemory(), ct).ConfigureAwait(false);
        await port.BaseStream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The port is built but not opened. StopBits is Two only when the config says 2; every other
    /// value maps to One. ReadTimeoutMs also sets the write timeout.
    /// </summary>
    private static SerialPort OpenPort(ScaleDeviceConfig config) =>
        new(config.PortName, config.BaudRate, MapParity(config.Parity), config.DataBits,
            config.StopBits == 2 ? StopBits.Two : StopBits.One)
        {
            ReadTimeout = config.ReadTimeoutMs,
            WriteTimeout = config.ReadTimeoutMs,
            NewLine = "\r\n",
        };

    /// <summary>
    /// Only Odd and Even are mapped; every other config value opens the port with no parity.
    /// </summary>
    private static Parity MapParity(ScaleParity parity) => parity switch
    {
        ScaleParity.Odd => Parity.Odd,
        ScaleParity.Even => Parity.Even,
        _ => Parity.None,
    };

    private static string ProtocolLabel(ScaleProtocol protocol) =>
        protocol.IsPolled() ? "aralikli cikti"
                            : "surekli cikti";

    /// <summary>
    /// Port aciksa kapatir; kapatma sirasindaki G/C hatalarini yutar.
    /// </summary>
    public static void SafeClose(SerialPort port)
    {
        // Only IOException is swallowed here, and the port is closed but not disposed.
        try
        {
            if (port.IsOpen)
            {
                port.Close();
            }
        }
        catch (IOException)
        {
            // Kapatma hatasi yok sayilir.
        }
    }

    /// <summary>
    /// The attempt count goes into the diagnostic detail, for example "12 deneme icinde..." for
    /// continuous mode.
    /// </summary>
    private static ScaleError UnstableError(int attempts) => new(
        ScaleErrorKind.UnstableReading, "E_UNSTABLE",
        "Teraziden gecerli bir agirlik cercevesi alinamadi. Baglantiyi ve protokol ayarini kontrol edin.",
        $"{attempts} deneme icinde ayristirilabilir cerceve alinamadi", IsRetryable: true);

    private static ScaleError NotConfigured() => new(
        ScaleErrorKind.NotConfigured, "E_NOT_CONFIGURED",
        "Terazi portu yapilandirilmamis. Ayarlar > Terazi Ayarlari bolumunden port secin.",
        "ScaleSettings.PortName bos", IsRetryable: false);

    private static ScaleError Timeout() => new(
        ScaleErrorKind.Timeout, "E_TIMEOUT",
        "Teraziden cevap alinamadi. Kabloyu, baud rate ve protokol ayarini kontrol edin.",
        "SerialPort ReadLine timeout", IsRetryable: true);

    /// <summary>
    /// This uses the same Timeout kind and E_TIMEOUT code as the read timeout, but its detail text
    /// describes a continuous session that has produced no valid line.
    /// </summary>
    public static ScaleError NoData() => new(
        ScaleErrorKind.Timeout, "E_TIMEOUT",
        "Teraziden veri gelmiyor. Terazinin acik oldugunu, Terazi Ayarlari'nda dogru COM portunun secildigini ve kabloyu kontrol edin.",
        "CAS surekli: oturum basindan beri gecerli satir yok", IsRetryable: true);

    /// <summary>
    /// The number of rejected lines goes only into the diagnostic detail; the user message stays
    /// fixed.
    /// </summary>
    public static ScaleError BadLines(int rejected) => new(
        ScaleErrorKind.BadFrame, "E_PROTOCOL",
        "Teraziden veri geliyor ama cozulemiyor. Baud rate ve protokol ayarini kontrol edin.",
        $"CAS surekli: {rejected} satir cerceve olarak cozulemedi", IsRetryable: true);

    /// <summary>
    /// The user message comes from ScaleConnectionMessages for this exception, and the detail is
    /// just the exception's type name.
    /// </summary>
    public static ScaleError NotConnected(Exception ex) => new(
        ScaleErrorKind.Offline, "E_CONN", ScaleConnectionMessages.For(ex), ex.GetType().Name, IsRetryable: true);
}
