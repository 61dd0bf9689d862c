/*
 * Drives a customer pole display on a serial port by turning settings and text frames into
 * protocol bytes for one of several display command sets. The device class opens the port with a
 * bounded retry, sends the encoder's init sequence once, then writes encoded frames, clears or raw
 * bytes through one shared write path. The static encoder builds every byte array from the
 * settings alone and touches no port. The device holds the open port in one field; Close clears
 * that field, so every later write fails until OpenAsync runs again.
 */
using System.IO.Ports;
using Drabeno.DeviceSdk.PoleDisplay;

namespace Drabeno.Drivers.PoleDisplay.GenericSerial;

/// <summary>
/// Protokol-katmanli generik seri musteri ekrani. Her protokolu (Epson ESC @,
/// Partner ESC _, Aedex !#, Logic-Controls ESC s, Ozel ham-bayt) uygulayan
/// ayni surucu — <see cref="IPoleDisplayDevice"/>.
/// </summary>
/// <remarks>
/// Port acilamazsa <see cref="OpenAsync"/> kisa bir beklemeyle 3 kez dener.
/// </remarks>
public sealed class GenericSerialPoleDisplayDevice : IPoleDisplayDevice
{
    public const string Key = "generic-serial";

    /// <summary>
    /// OpenAsync makes at most this many attempts and waits OpenRetryDelayMs between them, so a
    /// failing open takes roughly 300 ms before the last error is rethrown.
    /// </summary>
    private const int MaxOpenAttempts = 3;
    private const int OpenRetryDelayMs = 150;

    private readonly PoleDisplaySettings _settings;
    /// <summary>
    /// Set only after a successful Open and cleared by Close; WriteAsync and IsOpen both read it.
    /// </summary>
    private SerialPort? _port;

    public GenericSerialPoleDisplayDevice(PoleDisplaySettings settings)
    {
        _settings = settings;
    }

    public string DriverKey => Key;
    public bool IsOpen => _port?.IsOpen == true;

    public async Task OpenAsync(CancellationToken ct)
    {
        // An already open port returns early, so the init sequence is not sent a second time.
        if (IsOpen) return;
        if (string.IsNullOrWhiteSpace(_settings.PortName))
            throw new InvalidOperationException("Musteri gostergesi portu yapilandirilmamis.");

        for (var attempt = 1; attempt <= MaxOpenAttempts; attempt++)
        {
            // Each attempt builds a fresh SerialPort, because a port whose Open failed is disposed
            // before the retry.
            var port = CreatePort();
            try
            {
                port.Open();
                // A port is kept only once Open succeeds, so a failed attempt never leaves a
                // half-open port in the field.
                _port = port;
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                SafeClose(port);
                port.Dispose();
                // On the last attempt the original IOException or UnauthorizedAccessException
                // propagates; a cancelled token during the delay ends the loop with a cancellation
                // exception instead.
                if (attempt == MaxOpenAttempts) throw;
                await Task.Delay(OpenRetryDelayMs, ct).ConfigureAwait(false);
            }
        }

        var init = PoleDisplayProtocolEncoder.EncodeInit(_settings);
        // Protocols with no init bytes, such as Aedex with an ASCII charset, skip the write
        // entirely.
        if (init.Length > 0) await WriteAsync(init, ct).ConfigureAwait(false);
    }

    public Task ShowAsync(PoleDisplayFrame frame, CancellationToken ct) =>
        WriteAsync(PoleDisplayProtocolEncoder.EncodeFrame(_settings, frame), ct);

    public Task ClearAsync(CancellationToken ct) =>
        WriteAsync(PoleDisplayProtocolEncoder.EncodeClear(_settings), ct);

    public Task SendRawAsync(byte[] data, CancellationToken ct) => WriteAsync(data, ct);

    public void Close()
    {
        var port = _port;
        // The field is cleared before closing, so IsOpen turns false at once and a second Close
        // returns without doing anything.
        _port = null;
        if (port is null) return;
        SafeClose(port);
        port.Dispose();
    }

    public void Dispose() => Close();

    private async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        var port = _port;
        // The open check runs before the empty-data check, so even an empty write on a closed port
        // throws.
        if (port is null || !port.IsOpen)
            throw new IOException("Musteri gostergesi portu acik degil.");
        if (data.Length == 0) return;
        await port.BaseStream.WriteAsync(data, ct).ConfigureAwait(false);
        // Flushes after each write so a frame is pushed to the device before the task completes.
        await port.BaseStream.FlushAsync(ct).ConfigureAwait(false);
    }

    private SerialPort CreatePort()
    {
        // Only builds and configures the port; OpenAsync opens it.
        return new SerialPort(
            _settings.PortName,
            _settings.BaudRate,
            _settings.Parity switch
            {
                PoleDisplayParity.Odd => Parity.Odd,
                PoleDisplayParity.Even => Parity.Even,
                _ => Parity.None,
            },
            _settings.DataBits,
            _settings.StopBits == 2 ? StopBits.Two : StopBits.One)
        {
            // Any parity value other than Odd or Even maps to None, and any stop-bit count other
            // than 2 maps to One.
            WriteTimeout = _settings.WriteTimeoutMs,
            ReadTimeout = 500,
            DtrEnable = true,
            RtsEnable = true,
            Handshake = Handshake.None,
        };
    }

    private static void SafeClose(SerialPort port)
    {
        // Close errors are swallowed so that cleanup after a failed open or during Close cannot
        // throw.
        try { if (port.IsOpen) port.Close(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Protokol bayt uretimi. Ayrı/saf — test edilebilir.</summary>
public static class PoleDisplayProtocolEncoder
{
    private const byte Esc = 0x1B, Us = 0x1F, Clr = 0x0C, Cr = 0x0D;

    /// <summary>Port acildiktan sonra bir kez gonderilen baslatma dizisi.</summary>
    public static byte[] EncodeInit(PoleDisplaySettings s)
    {
        var b = new List<byte>(32);
        switch (s.Protocol)
        {
            case PoleDisplayProtocol.Epson:
                b.AddRange(new byte[] { Esc, (byte)'@' });                    // ESC @ (init)
                b.AddRange(new byte[] { Us, 0x01 });
                b.AddRange(new byte[] { Us, (byte)'C', 0x00 });               // US C 0
                break;
            case PoleDisplayProtocol.Partner:
                b.AddRange(new byte[] { Esc, (byte)'@' });
                b.AddRange(new byte[] { Esc, (byte)'_', 0x00 });              // ESC _ 0
                break;
            case PoleDisplayProtocol.LogicControls:
                b.AddRange(new byte[] { Esc, (byte)'@' });
                break;
            case PoleDisplayProtocol.Custom:
                // Custom init bytes come from the escaped text in settings; Aedex adds nothing
                // here.
                b.AddRange(PoleDisplayEscapes.Decode(s.CustomInit));
                break;
        }
        // An explicit code-page command in settings takes priority over the protocol default.
        var cp = s.CodePageCommand
                 ?? PoleDisplaySettingsMapper.DefaultCodePageCommand(s.Protocol, s.Charset);
        // The code-page command is appended only for non-ASCII charsets and only when it is
        // non-empty.
        if (s.Charset != PoleDisplayCharset.Ascii && !string.IsNullOrEmpty(cp))
            b.AddRange(PoleDisplayEscapes.Decode(cp));
        return b.ToArray();
    }

    /// <summary>
    /// Epson and Partner fall to the default single form feed; Aedex clears by writing both rows
    /// empty, "!#1" CR then "!#2" CR.
    /// </summary>
    public static byte[] EncodeClear(PoleDisplaySettings s) => s.Protocol switch
    {
        PoleDisplayProtocol.Aedex => Concat(AedexRow(1, string.Empty), AedexRow(2, string.Empty)),
        PoleDisplayProtocol.LogicControls => Concat(new byte[] { Clr }, new byte[] { Esc, (byte)'s', 0x30 }),
        PoleDisplayProtocol.Custom => PoleDisplayEscapes.Decode(s.CustomClear),
        _ => new byte[] { Clr },
    };

    public static byte[] EncodeFrame(PoleDisplaySettings s, PoleDisplayFrame frame)
    {
        var b = new List<byte>(64);
        var encoding = ResolveEncoding(s.Charset);
        // With ClearBeforeWrite, the clear bytes lead the frame, so clear and text go out in one
        // write.
        if (s.ClearBeforeWrite) b.AddRange(EncodeClear(s));

        switch (s.Protocol)
        {
            case PoleDisplayProtocol.Epson:
                // Rows beyond the configured row count are dropped; for i = 0 the cursor command
                // is US $ 1 1, which places the first row at column 1.
                for (var i = 0; i < frame.Rows.Count && i < s.Rows; i++)
                {
                    b.AddRange(new byte[] { Us, 0x24, 0x01, (byte)(i + 1) }); // US $ 1 row (cursor @ sutun1)
                    b.AddRange(encoding.GetBytes(PoleDisplayText.Fit(frame.Rows[i], s.Columns)));
                }
                break;
            case PoleDisplayProtocol.Partner:
                // Partner and Aedex send at most two rows whatever the Rows setting says; row 0
                // gets ESC Q A and row 1 gets ESC Q B.
                for (var i = 0; i < frame.Rows.Count && i < 2; i++)
                {
                    b.AddRange(new byte[] { Esc, (byte)'Q', (byte)(i == 0 ? 'A' : 'B') });
                    b.AddRange(encoding.GetBytes(PoleDisplayText.Fit(frame.Rows[i], s.Columns)));
                    b.Add(Cr);
                }
                break;
            case PoleDisplayProtocol.Aedex:
                for (var i = 0; i < frame.Rows.Count && i < 2; i++)
                    b.AddRange(AedexRow(i + 1, PoleDisplayText.Fit(frame.Rows[i], s.Columns), encoding));
                break;
            case PoleDisplayProtocol.LogicControls:
                {
                    // Only the first row is used here; a missing or empty first row turns the
                    // frame into a clear.
                    var l1 = frame.Rows.Count > 0 ? frame.Rows[0] : string.Empty;
                    if (l1.Length == 0)
                    {
                        b.AddRange(EncodeClear(s));
                    }
                    else
                    {
                        // The indicator value is sent as an ASCII digit: indicator 2 gives byte
                        // 0x32.
                        b.AddRange(new byte[] { Esc, (byte)'s', (byte)(0x30 + (int)frame.Indicator) });
                        b.AddRange(new byte[] { Esc, (byte)'Q', (byte)'A' });
                        // This row is encoded as plain ASCII and sent without Fit, unlike the
                        // other protocols.
                        b.AddRange(System.Text.Encoding.ASCII.GetBytes(l1));
                        b.Add(Cr);
                    }
                    break;
                }
            case PoleDisplayProtocol.Custom:
                if (frame.Rows.Count > 0)
                {
                    b.AddRange(PoleDisplayEscapes.Decode(s.CustomRow1Prefix));
                    b.AddRange(encoding.GetBytes(PoleDisplayText.Fit(frame.Rows[0], s.Columns)));
                    b.AddRange(PoleDisplayEscapes.Decode(s.CustomRow1Suffix));
                }
                // The second custom row needs both a second frame row and a Rows setting above 1.
                if (frame.Rows.Count > 1 && s.Rows > 1)
                {
                    b.AddRange(PoleDisplayEscapes.Decode(s.CustomRow2Prefix));
                    b.AddRange(encoding.GetBytes(PoleDisplayText.Fit(frame.Rows[1], s.Columns)));
                    b.AddRange(PoleDisplayEscapes.Decode(s.CustomRow2Suffix));
                }
                if (!string.IsNullOrEmpty(s.CustomIndicator))
                {
                    // The indicator number replaces "{n}" in invariant culture, so indicator 3
                    // turns "{n}" into "3" before the escapes are decoded.
                    var ind = s.CustomIndicator.Replace("{n}", ((int)frame.Indicator).ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
                    b.AddRange(PoleDisplayEscapes.Decode(ind));
                }
                break;
        }
        return b.ToArray();
    }

    public static System.Text.Encoding ResolveEncoding(PoleDisplayCharset charset)
    {
        // Runs before any GetEncoding lookup below.
        Drabeno.DeviceSdk.Printing.TurkishEncoding.EnsureRegistered();
        // Kodlanamayan karakterler '?' ile degistirilir.
        var fallback = new System.Text.EncoderReplacementFallback("?");
        // Code pages are looked up by number; any unlisted charset falls back to us-ascii.
        return charset switch
        {
            PoleDisplayCharset.Cp857 => System.Text.Encoding.GetEncoding(857, fallback, System.Text.DecoderFallback.ReplacementFallback),
            PoleDisplayCharset.Cp437 => System.Text.Encoding.GetEncoding(437, fallback, System.Text.DecoderFallback.ReplacementFallback),
            PoleDisplayCharset.Utf8TrFallback => System.Text.Encoding.GetEncoding(1254, fallback, System.Text.DecoderFallback.ReplacementFallback),
            _ => System.Text.Encoding.GetEncoding("us-ascii", fallback, System.Text.DecoderFallback.ReplacementFallback),
        };
    }

    private static byte[] AedexRow(int row, string text, System.Text.Encoding? encoding = null)
    {
        var enc = encoding ?? System.Text.Encoding.ASCII;
        var b = new List<byte>(text.Length + 4);
        // The row header is always ASCII, for example "!#2" for row 2, followed by the text bytes
        // and a carriage return.
        b.AddRange(System.Text.Encoding.ASCII.GetBytes("!#" + row));
        b.AddRange(enc.GetBytes(text));
        b.Add(0x0D);
        return b.ToArray();
    }

    /// <summary>
    /// Sums all part lengths first, then copies each part in order into one array of that size.
    /// </summary>
    private static byte[] Concat(params byte[][] parts)
    {
        var len = 0;
        foreach (var p in parts) len += p.Length;
        var r = new byte[len];
        var o = 0;
        foreach (var p in parts) { Buffer.BlockCopy(p, 0, r, o, p.Length); o += p.Length; }
        return r;
    }
}
