/*
 * Reads a weight from a serial scale in one of two modes chosen by the configured protocol. In
 * handshake mode the driver opens the port, sends the poll bytes, requires the configured ack
 * byte, sends the DC1 bytes, then reads CRLF-terminated lines and judges each through
 * SelesFrameParser and Evaluate. In continuous regex mode it opens the port with retries, reads
 * raw chunks, splits them into lines with SelesLineBuffer, parses each line with a compiled regex,
 * applies the capacity check and then one of three stabilization rules. TestConnectionAsync,
 * ReadWeightAsync and CaptureRawAsync each open their own port and close it in a finally block, so
 * calls share nothing except the config. Exceptions are turned into ScaleError values by the
 * factory methods at the end.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using Drabeno.DeviceSdk.Scale;

namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// Seles WTP-30 dijital gösterge sürücüsü.
///
/// İstek/yanıt protokolü: PC `PollRequestBytes` (ENQ) gönderir → terazi ACK döner →
/// PC `Dc1RequestBytes` (DC1) gönderir → terazi tam bir frame gönderir.
///
/// `ScaleProtocol.SelesRegexContinuous` seçildiğinde terazinin sürekli çıktısı
/// okunur; ENQ/DC1 gönderilmez, satırlar yapılandırılmış satır sonuna göre ayrılır
/// ve regex deseniyle ayrıştırılır.
/// </summary>
public sealed class SelesWtpScaleDevice : IScaleDevice
{
    /// <summary>
    /// Limit on lines read after one handshake in ReadWeightAsync; unparseable lines count too, so
    /// 12 lines of noise end in E_UNSTABLE.
    /// </summary>
    private const int MaxFramesPerRead = 12;

    /// <summary>
    /// Seri port açılışı için deneme sayısı ve denemeler arası bekleme süresi.
    /// </summary>
    private const int MaxOpenAttempts = 3;
    /// <summary>
    /// With 3 attempts and 150 ms between them, a port that never opens costs at most two waits,
    /// about 300 ms plus the open attempts themselves.
    /// </summary>
    private const int OpenRetryDelayMs = 150;

    /// <summary>
    /// The only instance state; every call reads its settings from here, so changes to a shared
    /// config object show up on the next call.
    /// </summary>
    private readonly ScaleDeviceConfig _config;

    /// <summary>
    /// Unlike MaxFramesPerRead, this counts chunk reads, not lines: one read can yield zero, one or
    /// several lines.
    /// </summary>
    private const int MaxFramesPerReadRegex = 12;
    /// <summary>
    /// Hard cap on capture records whatever the caller asks for, so maxFrames 500 still yields at
    /// most 100 records.
    /// </summary>
    private const int MaxRawCaptureEntries = 100;

    public SelesWtpScaleDevice(ScaleDeviceConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// Reported back in every ScaleConnectionInfo built by this driver.
    /// </summary>
    public string DriverKey => "seles-wtp";

    /// <summary>
    /// In handshake mode the test succeeds once one full line arrives after the handshake; the
    /// line's content is not parsed.
    /// </summary>
    public async Task<ScaleResult<ScaleConnectionInfo>> TestConnectionAsync(CancellationToken ct)
    {
        // Checked before any SerialPort is built, so a blank port name never reaches the
        // SerialPort constructor.
        if (string.IsNullOrWhiteSpace(_config.PortName))
        {
            return ScaleResult<ScaleConnectionInfo>.Fail(NotConfigured());
        }

        if (_config.Protocol == ScaleProtocol.SelesRegexContinuous)
        {
            return await TestConnectionRegexAsync(ct).ConfigureAwait(false);
        }

        using SerialPort port = OpenPort(_config);
        try
        {
            // Opening inside the try lets a busy or missing port come back as E_CONN instead of an
            // exception.
            port.Open();
            await HandshakeAsync(port, ct).ConfigureAwait(false);
            // Waits for "\r\n" up to ReadTimeoutMs; silence throws TimeoutException, which maps to
            // E_TIMEOUT.
            port.ReadLine();
            return ScaleResult<ScaleConnectionInfo>.Ok(new ScaleConnectionInfo(
                DriverKey,
                _config.PortName,
                _config.BaudRate,
                Model: "Seles WTP-30 (RS232 - ENQ/ACK/DC1, deneysel/dogrulanmamis)",
                CheckedAtUtc: DateTimeOffset.UtcNow));
        }
        catch (TimeoutException)
        {
            return ScaleResult<ScaleConnectionInfo>.Fail(Timeout());
        }
        catch (SelesHandshakeFailedException ex)
        {
            return ScaleResult<ScaleConnectionInfo>.Fail(HandshakeFailed(ex.Message));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these three exception types are mapped; any other exception propagates to the
            // caller after the finally block runs.
            return ScaleResult<ScaleConnectionInfo>.Fail(NotConnected(ex));
        }
        finally
        {
            // SafeClose only closes an open port; disposal still comes from the using declaration.
            SafeClose(port);
        }
    }

    /// <summary>
    /// El sıkışmasından sonra kararlı bir Seles frame'i okur.
    /// </summary>
    public async Task<ScaleResult<ScaleReading>> ReadWeightAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_config.PortName))
        {
            return ScaleResult<ScaleReading>.Fail(NotConfigured());
        }

        if (_config.Protocol == ScaleProtocol.SelesRegexContinuous)
        {
            return await ReadWeightRegexAsync(ct).ConfigureAwait(false);
        }

        using SerialPort port = OpenPort(_config);
        try
        {
            port.Open();
            await HandshakeAsync(port, ct).ConfigureAwait(false);

            // Carries the weight of the last unflagged frame from one line to the next within this
            // single read.
            decimal? previousUnmarked = null;
            for (int attempt = 0; attempt < MaxFramesPerRead; attempt++)
            {
                // Cancellation is checked only between lines; a ReadLine already waiting is
                // bounded by ReadTimeout, not by the token.
                ct.ThrowIfCancellationRequested();
                string line = port.ReadLine();
                // A null result means keep reading; a non-null result is final, either a stable
                // reading or an overload failure.
                ScaleResult<ScaleReading>? result = Evaluate(line, ref previousUnmarked);
                if (result is not null)
                {
                    return result;
                }
            }

            return ScaleResult<ScaleReading>.Fail(UnstableError(MaxFramesPerRead));
        }
        catch (TimeoutException)
        {
            return ScaleResult<ScaleReading>.Fail(Timeout());
        }
        catch (SelesHandshakeFailedException ex)
        {
            return ScaleResult<ScaleReading>.Fail(HandshakeFailed(ex.Message));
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
    /// ENQ → ACK → DC1 sırasını çalıştırır. ENQ'den sonra okunan
    /// ilk bayt ACK olmalıdır; aksi takdirde el sıkışması hatası fırlatılır.
    /// DC1 yalnızca ACK alındıktan sonra gönderilir.
    /// </summary>
    private async Task HandshakeAsync(SerialPort port, CancellationToken ct)
    {
        // Drops stale bytes, such as leftovers from an earlier frame, so the byte read after the
        // poll is the scale's reply.
        port.DiscardInBuffer();
        await port.BaseStream.WriteAsync(_config.PollRequestBytes.AsMemory(), ct).ConfigureAwait(false);
        await port.BaseStream.FlushAsync(ct).ConfigureAwait(false);

        // Saves the normal read timeout so the shorter handshake timeout applies only to the
        // single ack byte; the finally block restores it for the ReadLine calls that follow.
        int previousWriteTimeout = port.ReadTimeout;
        port.ReadTimeout = _config.HandshakeTimeoutMs;
        int response;
        try
        {
            response = port.ReadByte();
        }
        catch (TimeoutException)
        {
            // A missing ack is reported as E_HANDSHAKE rather than E_TIMEOUT, so the user is
            // pointed at the ack and DC1 settings.
            throw new SelesHandshakeFailedException("ENQ sonrasi ACK alinamadi (zaman asimi)");
        }
        finally
        {
            port.ReadTimeout = previousWriteTimeout;
        }

        if (response != _config.AckByte)
        {
            throw new SelesHandshakeFailedException($"ENQ sonrasi beklenmeyen bayt alindi: 0x{response:X2} (beklenen 0x{_config.AckByte:X2})");
        }

        // DC1 is written only after the ack check passes; both writes honour the cancellation
        // token.
        await port.BaseStream.WriteAsync(_config.Dc1RequestBytes.AsMemory(), ct).ConfigureAwait(false);
        await port.BaseStream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <param name="previousUnmarked">
    /// Durum bayrağı taşımayan son okumanın ağırlığı. Bayraksız iki ardışık
    /// okuma aynı ağırlığı verirse okuma kararlı kabul edilir; ayrıştırılamayan,
    /// bayraklı dengesiz veya tanınmayan bir frame bu değeri sıfırlar.
    /// </param>
    private static ScaleResult<ScaleReading>? Evaluate(string line, ref decimal? previousUnmarked)
    {
        // A parse failure resets the chain, so two matching unflagged weights must come from
        // consecutive parsed lines.
        if (!SelesFrameParser.TryParse(line, out SelesFrameParseResult parsed))
        {
            previousUnmarked = null;
            return null;
        }

        switch (parsed.Status)
        {
            // A frame flagged stable is accepted at once, with no comparison to earlier frames.
            case SelesFrameStatus.Stable:
                return ScaleResult<ScaleReading>.Ok(new ScaleReading(
                    parsed.WeightKg,
                    Stable: true,
                    ReadAtUtc: DateTimeOffset.UtcNow));

            // Overload ends the read loop immediately with a retryable failure instead of waiting
            // for a later frame.
            case SelesFrameStatus.Overload:
                return ScaleResult<ScaleReading>.Fail(new ScaleError(
                    ScaleErrorKind.Overload,
                    "E_OVERLOAD",
                    "Terazi kapasitesi asildi.",
                    "Seles frame status=OL",
                    IsRetryable: true));

            case SelesFrameStatus.Unstable:
                // Bayraklı dengesiz okuma beklemeye devam eder; bayraksız okuma
                // yalnızca bir önceki bayraksız okumayla aynıysa kararlı sayılır.
                if (parsed.HasStatusToken)
                {
                    previousUnmarked = null;
                    return null;
                }

                // Exact decimal equality, with no tolerance: 12.50 followed by 12.50 is stable,
                // while 12.50 followed by 12.55 stores 12.55 and needs another 12.55.
                if (previousUnmarked.HasValue && previousUnmarked.Value == parsed.WeightKg)
                {
                    return ScaleResult<ScaleReading>.Ok(new ScaleReading(
                        parsed.WeightKg,
                        Stable: true,
                        ReadAtUtc: DateTimeOffset.UtcNow));
                }

                previousUnmarked = parsed.WeightKg;
                return null;

            // Unknown status codes reset the chain the same way unparseable lines do.
            case SelesFrameStatus.Unknown:
            default:
                previousUnmarked = null;
                return null;
        }
    }

    /// <summary>
    /// Ham akış yakalama: terazinin gönderdiği her satırı ayrıştırma sonucu,
    /// ağırlık ve gerekçe koduyla kaydeder. Satırlar yalnızca yapılandırılmış
    /// satır sonuna göre ayrılır; `maxDurationMs` yalnızca toplam yakalama süresini sınırlar.
    /// </summary>
    public async Task<ScaleResult<IReadOnlyList<SelesRawCaptureRecord>>> CaptureRawAsync(
        int maxFrames, 
        int maxDurationMs, 
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_config.PortName))
        {
            return ScaleResult<IReadOnlyList<SelesRawCaptureRecord>>.Fail(NotConfigured());
        }

        // The default pattern captures a ST or US token and a signed decimal weight before "kg";
        // which groups are read depends on the configured capture group numbers.
        bool compiled = SelesRegexFrameParser.TryCompile(
            string.IsNullOrWhiteSpace(_config.SelesRegexPattern)
                ? @"^(ST|US),GS:\s*([-+]?\s*\d+\.\d+)kg"
                : _config.SelesRegexPattern,
            out System.Text.RegularExpressions.Regex? regex,
            out _);
        // An invalid configured pattern is replaced by the default without reporting the compile
        // error.
        if (!compiled)
        {
            // fallback: default Seles
            SelesRegexFrameParser.TryCompile(
                @"^(ST|US),GS:\s*([-+]?\s*\d+\.\d+)kg",
                out regex,
                out _);
        }

        SerialPort? port;
        try
        {
            // If every open attempt fails, the last IOException or UnauthorizedAccessException
            // arrives here and becomes E_CONN.
            port = await OpenPortWithRetryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ScaleResult<IReadOnlyList<SelesRawCaptureRecord>>.Fail(NotConnected(ex));
        }

        try
        {
            // Lines are split on the configured LineEnding, unlike handshake mode, which always
            // uses ReadLine with "\r\n".
            var lineBuffer = new SelesLineBuffer(_config.LineEnding, _config.MaxLineBufferBytes);
            var buffer = new byte[256];
            var records = new List<SelesRawCaptureRecord>();
            // The deadline is checked only at the top of the loop, so a read already in progress
            // can run past it by up to ReadTimeout.
            var deadline = DateTimeOffset.UtcNow.AddMilliseconds(maxDurationMs);

            // A maxFrames of zero or less skips the loop and returns an empty successful list.
            while (records.Count < Math.Min(maxFrames, MaxRawCaptureEntries) && 
                   DateTimeOffset.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();

                int readCount;
                try
                {
                    readCount = await ReadOrTimeoutAsync(port, buffer, ct).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // Silence ends the capture but keeps what was recorded; the method still
                    // returns success.
                    break; // okuma zaman aşımı
                }

                if (readCount <= 0)
                {
                    continue;
                }

                // Satırlar yalnızca terazinin satır sonuna göre ayrılır.
                string decoded = System.Text.Encoding.ASCII.GetString(buffer, 0, readCount);
                IReadOnlyList<string> lines = lineBuffer.Feed(decoded);

                // An overflow is recorded as one row with empty raw text, and any lines returned
                // by the same Feed call are skipped; capture then continues.
                if (lineBuffer.Overflowed)
                {
                    records.Add(new SelesRawCaptureRecord(string.Empty, false, null, null, "SELES_BUFFER_OVERFLOW", "Tampon dolup temizlendi.", DateTimeOffset.UtcNow));
                    continue;
                }

                foreach (string rawLine in lines)
                {
                    // Stops partway through a chunk once the cap is reached; the remaining lines
                    // from that chunk are dropped.
                    if (records.Count >= Math.Min(maxFrames, MaxRawCaptureEntries))
                    {
                        break;
                    }

                    SelesParseResult parseResult = SelesRegexFrameParser.Parse(rawLine, regex!, _config.SelesCaptureGroup, _config.SelesStableCaptureGroup, _config.SelesStableToken);

                    if (!parseResult.Success)
                    {
                        // Ayrıştırılamayan satır ayrıştırıcının hata mesajıyla kaydedilir.
                        records.Add(new SelesRawCaptureRecord(rawLine, false, null, null, "Rejected", parseResult.ErrorMessage, DateTimeOffset.UtcNow));
                        continue;
                    }

                    // Kapasiteyi aşan okuma ağırlığıyla birlikte "Rejected" gerekçesiyle kaydedilir.
                    SelesWeightPolicy.CapacityCheckResult capacity = SelesWeightPolicy.CheckCapacity(parseResult.Weight!.Value, _config.CapacityKg);
                    
                    records.Add(new SelesRawCaptureRecord(
                        rawLine,
                        true,
                        parseResult.Weight.Value.ToString("0.###"),
                        parseResult.Weight.Value,
                        capacity.Accepted ? "Accepted" : "Rejected",
                        capacity.Accepted ? null : capacity.ErrorMessage,
                        DateTimeOffset.UtcNow));
                }
            }

            // Returns success even when no line arrived, so an empty list is a valid result.
            return ScaleResult<IReadOnlyList<SelesRawCaptureRecord>>.Ok(records);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ScaleResult<IReadOnlyList<SelesRawCaptureRecord>>.Fail(NotConnected(ex));
        }
        finally
        {
            SafeClose(port);
        }
    }

    /// <summary>
    /// Sürekli çıktı veren Seles WTP'den regex ile kararlı ağırlık okur;
    /// ENQ/DC1 gönderilmez.
    /// </summary>
    private async Task<ScaleResult<ScaleReading>> ReadWeightRegexAsync(CancellationToken ct)
    {
        SerialPort? port;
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
            try
            {
                // The true flag asks ReadRegexFramesAsync to apply the configured stabilization
                // mode.
                return await ReadRegexFramesAsync(port, requireStable: true, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return ScaleResult<ScaleReading>.Fail(Timeout());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return ScaleResult<ScaleReading>.Fail(NotConnected(ex));
            }
        }
        finally
        {
            SafeClose(port);
        }
    }

    /// <summary>
    /// A single parsed frame within capacity is enough to pass; a failure from the read (overflow,
    /// capacity, no frame) is passed on unchanged.
    /// </summary>
    private async Task<ScaleResult<ScaleConnectionInfo>> TestConnectionRegexAsync(CancellationToken ct)
    {
        SerialPort? port;
        try
        {
            port = await OpenPortWithRetryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ScaleResult<ScaleConnectionInfo>.Fail(NotConnected(ex));
        }

        try
        {
            var read = await ReadRegexFramesAsync(port, requireStable: false, ct).ConfigureAwait(false);
            if (!read.IsSuccess)
            {
                return ScaleResult<ScaleConnectionInfo>.Fail(read.Error!);
            }

            return ScaleResult<ScaleConnectionInfo>.Ok(new ScaleConnectionInfo(
                DriverKey,
                _config.PortName,
                _config.BaudRate,
                Model: "Seles WTP (RS232 - surekli cikti, regex)",
                CheckedAtUtc: DateTimeOffset.UtcNow));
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

    /// <summary>
    /// Reads up to 12 chunks, parses every line they contain, and returns as soon as one line meets
    /// the stabilization rule; a capacity rejection or buffer overflow ends the read at once.
    /// </summary>
    private async Task<ScaleResult<ScaleReading>> ReadRegexFramesAsync(SerialPort port, bool requireStable, CancellationToken ct)
    {
        bool compiled = SelesRegexFrameParser.TryCompile(
            string.IsNullOrWhiteSpace(_config.SelesRegexPattern)
                ? @"^(ST|US),GS:\s*([-+]?\s*\d+\.\d+)kg"
                : _config.SelesRegexPattern,
            out System.Text.RegularExpressions.Regex? regex,
            out _);
        if (!compiled)
        {
            // fallback: default Seles
            SelesRegexFrameParser.TryCompile(
                @"^(ST|US),GS:\s*([-+]?\s*\d+\.\d+)kg",
                out regex,
                out _);
        }

        // A fresh buffer is created on each call, so a partial line is never carried over between
        // calls.
        var lineBuffer = new SelesLineBuffer(_config.LineEnding, _config.MaxLineBufferBytes);
        var readBuffer = new byte[256];
        // Holds every weight that passed the capacity check; SoftwareStable reads it and the final
        // fallback takes its last entry.
        var samples = new List<(decimal WeightKg, DateTimeOffset ReceivedAt)>();
        decimal? previousUnmarked = null;

        for (int attempt = 0; attempt < MaxFramesPerReadRegex; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // A timeout here leaves the method and the caller reports E_TIMEOUT, so samples
            // already collected are not returned as an unstable reading.
            int count = await ReadOrTimeoutAsync(port, readBuffer, ct).ConfigureAwait(false);
            if (count <= 0)
            {
                continue;
            }

            string decoded = System.Text.Encoding.ASCII.GetString(readBuffer, 0, count);
            IReadOnlyList<string> lines = lineBuffer.Feed(decoded);

            if (lineBuffer.Overflowed)
            {
                // Unlike CaptureRawAsync, an overflow fails the whole read rather than being
                // recorded and skipped.
                return ScaleResult<ScaleReading>.Fail(BufferOverflow());
            }

            foreach (string rawLine in lines)
            {
                SelesParseResult parseResult = SelesRegexFrameParser.Parse(rawLine, regex!, _config.SelesCaptureGroup, _config.SelesStableCaptureGroup, _config.SelesStableToken);
                if (!parseResult.Success)
                {
                    // A failed parse resets only the Auto-mode comparison; samples gathered so far
                    // are kept.
                    previousUnmarked = null;
                    continue;
                }

                SelesWeightPolicy.CapacityCheckResult capacity = SelesWeightPolicy.CheckCapacity(parseResult.Weight!.Value, _config.CapacityKg);
                if (!capacity.Accepted)
                {
                    // Only the SELES_OVER_CAPACITY code maps to Overload; any other rejection code
                    // is reported as ReadFailed with the raw line in the detail.
                    return ScaleResult<ScaleReading>.Fail(new ScaleError(
                        capacity.ErrorCode == "SELES_OVER_CAPACITY" 
                            ? ScaleErrorKind.Overload 
                            : ScaleErrorKind.ReadFailed,
                        capacity.ErrorCode!,
                        capacity.ErrorMessage!,
                        $"raw='{rawLine}'",
                        IsRetryable: true));
                }

                DateTimeOffset observedAt = DateTimeOffset.UtcNow;
                decimal sampleWeight = parseResult.Weight.Value;

                // requireStable false means TestConnectionRegexAsync - any accepted frame is enough
                if (!requireStable)
                {
                    // Stable is set to true even though no stability rule was applied on this
                    // path.
                    return ScaleResult<ScaleReading>.Ok(new ScaleReading(sampleWeight, Stable: true, ReadAtUtc: observedAt));
                }

                // Added before the mode check, so frames that DeviceReported mode rejects still
                // count for the final unstable fallback.
                samples.Add((sampleWeight, observedAt));

                if (_config.StabilizationMode == ScaleStabilizationMode.DeviceReported)
                {
                    // A null or false stability flag from the parser both mean keep reading.
                    if (parseResult.DeviceReportedStable != true)
                    {
                        continue;
                    }

                    return ScaleResult<ScaleReading>.Ok(new ScaleReading(sampleWeight, Stable: true, ReadAtUtc: observedAt));
                }

                if (_config.StabilizationMode == ScaleStabilizationMode.SoftwareStable)
                {
                    // Whether the samples count as stable is decided entirely by
                    // SelesWeightPolicy, using the configured sample count, tolerance and minimum
                    // duration.
                    if (!SelesWeightPolicy.IsSoftwareStable(
                            samples, 
                            _config.StableSampleCount, 
                            _config.StableToleranceKg, 
                            _config.MinimumStableDurationMs))
                    {
                        continue;
                    }

                    return ScaleResult<ScaleReading>.Ok(new ScaleReading(sampleWeight, Stable: true, ReadAtUtc: observedAt));
                }

                // Auto
                if (SelesWeightPolicy.IsConsistentWithPrevious(sampleWeight, previousUnmarked, _config.StableToleranceKg))
                {
                    return ScaleResult<ScaleReading>.Ok(new ScaleReading(sampleWeight, Stable: true, ReadAtUtc: observedAt));
                }

                // Updated only in Auto mode; the first accepted frame can never be stable on its
                // own because the previous value starts out null.
                previousUnmarked = sampleWeight;
            }
        }

        // When no stable reading was found but at least one weight was accepted, the last weight
        // is returned with Stable set to false. A failure is returned only when no weight was
        // accepted at all.
        return samples.Count > 0
            ? ScaleResult<ScaleReading>.Ok(new ScaleReading(samples[^1].WeightKg, Stable: false, ReadAtUtc: DateTimeOffset.UtcNow))
            : ScaleResult<ScaleReading>.Fail(UnstableError(MaxFramesPerReadRegex));
    }

    /// <summary>
    /// System.IO.Ports'un Unix uygulaması BaseStream.ReadAsync'te ReadTimeout'u uygulamaz; süre
    /// dolunca burada TimeoutException fırlatılır, Windows'taki gibi.
    /// </summary>
    private static async Task<int> ReadOrTimeoutAsync(SerialPort port, byte[] buffer, CancellationToken ct)
    {
        // The port's ReadTimeout is passed in, so the same limit governs both handshake reads and
        // regex reads.
        int read = await SerialPortTransport.ReadAsync(port, buffer, port.ReadTimeout, ct).ConfigureAwait(false);
        // A result of zero or less becomes TimeoutException, so callers see silence and a timeout
        // in the same way.
        return read > 0 ? read : throw new TimeoutException();
    }

    /// <summary>
    /// Binds the instance config to the public static overload.
    /// </summary>
    private Task<SerialPort> OpenPortWithRetryAsync(CancellationToken ct)
    {
        return OpenPortWithRetryAsync(_config, ct);
    }

    /// <summary>
    /// Seri portu açar; geçici G/Ç veya erişim hatalarında kısa bir beklemeyle
    /// sınırlı sayıda yeniden dener.
    /// </summary>
    public static async Task<SerialPort> OpenPortWithRetryAsync(ScaleDeviceConfig config, CancellationToken ct)
    {
        // Example: attempt 1 fails, wait 150 ms, attempt 2 fails, wait 150 ms, attempt 3 fails and
        // the original exception is rethrown.
        for (int attempt = 1; attempt <= MaxOpenAttempts; attempt++)
        {
            SerialPort port = OpenPort(config);
            try
            {
                // ArgumentException is not retried; it leaves at once, and the callers map it to
                // E_CONN.
                port.Open();
                return port;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Each failed SerialPort is closed and disposed before the next attempt builds a
                // new one.
                SafeClose(port);
                port.Dispose();
                if (attempt == MaxOpenAttempts)
                {
                    throw;
                }

                // Cancelling the token during the wait throws, and that exception is not caught by
                // the callers' E_CONN filters.
                await Task.Delay(OpenRetryDelayMs, ct).ConfigureAwait(false);
            }
        }

        // The loop either returns a port or rethrows, so this line only satisfies the
        // definite-return rules.
        throw new UnreachableException();
    }

    private static SerialPort OpenPort(ScaleDeviceConfig config)
    {
        // Builds the port without opening it; callers decide when to call Open.
        return new SerialPort(
            portName: config.PortName,
            baudRate: config.BaudRate,
            parity: MapParity(config.Parity),
            dataBits: config.DataBits,
            stopBits: config.StopBits == 2 ? StopBits.Two : StopBits.One)
        {
            ReadTimeout = config.ReadTimeoutMs,
            WriteTimeout = config.ReadTimeoutMs,
            // Seles WTP kendi frame ayırıcısını (\r\n) gönderir; SerialPort.ReadLine bunu kullanır.
            NewLine = "\r\n"
        };
    }

    /// <summary>
    /// Any parity value other than Odd or Even maps to no parity.
    /// </summary>
    private static Parity MapParity(ScaleParity parity) => parity switch
    {
        ScaleParity.Odd => Parity.Odd,
        ScaleParity.Even => Parity.Even,
        _ => Parity.None
    };

    /// <summary>
    /// Swallows only IOException; a port that is not open is left untouched.
    /// </summary>
    public static void SafeClose(SerialPort port)
    {
        try
        {
            if (port.IsOpen)
            {
                port.Close();
            }
        }
        catch (IOException)
        {
            // Port serbest bırakılırken ek hataları yutulur.
        }
    }

    /// <summary>
    /// The attempt count goes into the technical detail text, for example "12 deneme icinde kararli
    /// okuma alinamadi".
    /// </summary>
    private static ScaleError UnstableError(int attempts) => new(
        ScaleErrorKind.Unstable,
        "E_UNSTABLE",
        "Terazi kararli bir agirlik vermedi. Urunu teraziye duzgun yerlestirip tekrar deneyin.",
        $"{attempts} deneme icinde kararli okuma alinamadi",
        IsRetryable: true);

    /// <summary>
    /// This is the only error factory here with IsRetryable false, since retrying cannot help until
    /// a port name is set.
    /// </summary>
    private static ScaleError NotConfigured() => new(
        ScaleErrorKind.NotConfigured,
        "E_NOT_CONFIGURED",
        "Terazi portu yapilandirilmamis. Ayarlar > Terazi Ayarlari bolumunden port secin.",
        "ScaleSettings.PortName bos",
        IsRetryable: false);

    /// <summary>
    /// Shared by both modes for a silent port.
    /// </summary>
    internal static ScaleError Timeout() => new(
        ScaleErrorKind.Timeout,
        "E_TIMEOUT",
        "Teraziden veri alinamadi. Kabloyu, baud rate ve protokol ayarlarini kontrol edin.",
        "SerialPort ReadTimeout",
        IsRetryable: true);

    /// <summary>
    /// Reported with kind ReadFailed but its own E_HANDSHAKE code; the detail holds the exception
    /// message, which includes the unexpected byte value.
    /// </summary>
    private static ScaleError HandshakeFailed(string detail) => new(
        ScaleErrorKind.ReadFailed,
        "E_HANDSHAKE",
        "Terazi ile el sikismasi basarisiz. ACK/DC1 ayarlarini kontrol edin.",
        detail,
        IsRetryable: true);

    /// <summary>
    /// The user message comes from ScaleConnectionMessages; the detail holds only the exception
    /// type name, not its message.
    /// </summary>
    public static ScaleError NotConnected(Exception ex) => new(
        ScaleErrorKind.NotConnected,
        "E_CONN",
        ScaleConnectionMessages.For(ex),
        ex.GetType().Name,
        IsRetryable: true);

    /// <summary>
    /// Used only by the regex read path; CaptureRawAsync records an overflow row instead of
    /// failing.
    /// </summary>
    internal static ScaleError BufferOverflow() => new(
        ScaleErrorKind.ReadFailed,
        "SELES_BUFFER_OVERFLOW",
        "Terazi verisi beklenen satir sonunu bulamadan tamponu doldurdu. Satir sonu ayarini kontrol edin.",
        "SelesLineBuffer.MaxLineBufferBytes asildi, tampon temizlendi",
        IsRetryable: true);
}
