/*
 * Sends ESC/POS receipt bytes to a printer installed in the Windows print queue, implementing
 * IPosPrinter on top of WindowsSpoolerInterop. ConnectAsync opens a spooler handle by printer name
 * and keeps it in _handle. SendAsync needs that handle and wraps each call's bytes in one RAW job
 * with a single page, and DisconnectAsync closes and clears it. GetStatusAsync ignores _handle and
 * queries status by name through a separate open. Failures come back as PrinterResult or
 * PrintResult values that carry a PrinterError code, not as exceptions, and non-Windows platforms
 * get PlatformUnsupported answers.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.Drivers.ReceiptPrinter.EscPos;

/// <summary>
/// Windows yazıcı kuyruğu üzerinden POS yazıcıya başka-üreticilerin sürücüleriyle
/// çalışmayan durumlarda ham veri gönderir.
/// <para>
/// "RAW" data type ile spool'a giden veri, mevcut Windows sürücüleri tarafından
/// <b>dokunulmadan</b> ESC/POS olarak işlenir. Bu sayede kağıt besleme,
/// kesim ve çekmece komutları sessizce kaybolmaz.
/// </para>
/// <para>
/// Windows'a özel P/Invoke kullandığı için platform spesifiktir.
/// </para>
/// </summary>
public sealed class WindowsSpoolerPrinterAdapter : IPosPrinter
{
    private readonly string _printerName;
    private readonly ILogger? _logger;
    /// <summary>
    /// Non-zero only between a successful ConnectAsync and DisconnectAsync; IsConnectedAsync and
    /// SendAsync use it as the connection flag.
    /// </summary>
    private IntPtr _handle = IntPtr.Zero;

    public PrinterConnectionType ConnectionType => PrinterConnectionType.WindowsSpooler;

    public WindowsSpoolerPrinterAdapter(string printerName, ILogger? logger = null)
    {
        _printerName = printerName;
        _logger = logger;
    }

    public Task<PrinterResult<PrinterUnit>> ConnectAsync(CancellationToken ct)
    {
        // The name is checked before the platform, so an empty name is reported as
        // ConfigurationInvalid even on non-Windows systems.
        if (string.IsNullOrWhiteSpace(_printerName))
        {
            return Task.FromResult(
                Fail(PrinterErrorKind.ConfigurationInvalid,
                    "E_NO_PRINTER_NAME",
                    "Windows yazıcı adı seçilmemiş.",
                    "printerName boş"));
        }

        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(
                Fail(PrinterErrorKind.PlatformUnsupported,
                    "E_WINDOWS_ONLY",
                    "Windows yazıcı kuyruğu yalnızca Windows'ta desteklenir.",
                    "non-Windows platform"));
        }

        // err is the Win32 error captured right after OpenPrinterW, and it appears only in the
        // technical detail.
        if (WindowsSpoolerInterop.TryOpen(_printerName, out var h, out var err))
        {
            _handle = h;
            return Task.FromResult(PrinterResult<PrinterUnit>.Ok(PrinterUnit.Value));
        }

        return Task.FromResult(
            Fail(PrinterErrorKind.NotReachable,
                "E_PRINTER_NOT_FOUND",
                "Seçilen Windows yazıcısı sistemde kurulu değil veya erişilemiyor.",
                $"Win32Error={err}"));
    }

    public Task DisconnectAsync(CancellationToken ct)
    {
        // The OperatingSystem.IsWindows check also lets the platform-compatibility analyzer accept
        // the call into the Windows-only class. Because _handle is cleared outside the check,
        // repeated calls do nothing further.
        if (OperatingSystem.IsWindows() && _handle != IntPtr.Zero)
        {
            WindowsSpoolerInterop.Close(_handle);
        }
        _handle = IntPtr.Zero;
        return Task.CompletedTask;
    }

    public Task<bool> IsConnectedAsync(CancellationToken ct)
    {
        // Reports only whether a handle is held and does not contact the spooler, so a printer
        // that went offline after connecting still reads as connected.
        return Task.FromResult(_handle != IntPtr.Zero);
    }

    public Task<PrintResult> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(new PrintResult(
                Sent: false,
                PhysicallyConfirmed: false,
                BytesSent: 0,
                Duration: TimeSpan.Zero,
                Error: new PrinterError(
                    PrinterErrorKind.PlatformUnsupported,
                    "E_WINDOWS_ONLY",
                    "Windows yazıcı kuyruğu yalnızca Windows'ta desteklenir.",
                    "non-Windows platform",
                    false)));
        }

        if (_handle == IntPtr.Zero)
        {
            return Task.FromResult(new PrintResult(
                Sent: false,
                PhysicallyConfirmed: false,
                BytesSent: 0,
                Duration: TimeSpan.Zero,
                Error: new PrinterError(
                    PrinterErrorKind.NotReachable,
                    "E_NOT_CONNECTED",
                    "Yazıcı bağlantısı açık değil.",
                    "SendAsync before ConnectAsync",
                    true)));
        }

        var sw = Stopwatch.StartNew();
        // Each send becomes one spooler job, and this name is what the print queue shows for it.
        var started = WindowsSpoolerInterop.StartDocument(_handle, "Drabeno Fiş");
        if (!started.Success)
        {
            return Task.FromResult(new PrintResult(
                Sent: false,
                PhysicallyConfirmed: false,
                BytesSent: 0,
                Duration: sw.Elapsed,
                Error: new PrinterError(
                    PrinterErrorKind.WriteFailed,
                    "E_START_DOC_FAILED",
                    "Yazdırma kuyruğuna iş eklenemedi.",
                    $"StartDocPrinter Win32Error={started.Win32Error}",
                    true)));
        }

        // From here on the job is open, so the finally block ends it on every path, including a
        // StartPage failure and an incomplete write.
        try
        {
            if (!WindowsSpoolerInterop.StartPage(_handle))
            {
                return Task.FromResult(new PrintResult(
                    Sent: false,
                    PhysicallyConfirmed: false,
                    BytesSent: 0,
                    Duration: sw.Elapsed,
                    Error: new PrinterError(
                        PrinterErrorKind.WriteFailed,
                        "E_START_PAGE_FAILED",
                        "Yazdırma sayfası başlatılamadı.",
                        "StartPagePrinter failed",
                        true)));
            }

            // WritePrinter takes a managed array, so the bytes are copied once, and payload.Length
            // is the count the write is checked against.
            var payload = data.ToArray();
            var write = WindowsSpoolerInterop.Write(_handle, payload);

            // The page is closed before the write result is checked, so the failure path below
            // still ends the page and then the document in order.
            WindowsSpoolerInterop.EndPage(_handle);

            // A write counts as failed both when WritePrinter returns false and when it accepts
            // fewer bytes. For example, 120 of 300 bytes gives BytesSent 120 and the detail
            // written=120/300.
            if (!write.Success || write.Written != payload.Length)
            {
                _logger?.LogWarning(
                    "WritePrinter eksik yazdı. printer={Printer} istenen={Requested} yazılan={Written} win32Error={Error}",
                    _printerName, payload.Length, write.Written, write.Win32Error);

                return Task.FromResult(new PrintResult(
                    Sent: false,
                    PhysicallyConfirmed: false,
                    BytesSent: write.Written,
                    Duration: sw.Elapsed,
                    Error: new PrinterError(
                        PrinterErrorKind.WriteFailed,
                        "E_WRITE_INCOMPLETE",
                        "Fiş verisi yazıcıya eksik gönderildi.",
                        $"Win32Error={write.Win32Error} written={write.Written}/{payload.Length}",
                        true)));
            }

            sw.Stop();
            // PhysicallyConfirmed stays false: the spooler accepting the job does not show that
            // the receipt printed.
            return Task.FromResult(new PrintResult(
                Sent: true,
                PhysicallyConfirmed: false,
                BytesSent: write.Written,
                Duration: sw.Elapsed, Error: null));
        }
        finally
        {
            WindowsSpoolerInterop.EndDocument(_handle);
        }
    }

    /// <summary>
    /// Windows yazıcı durumunu <c>PRINTER_INFO_2</c> üzerinden okur.
    /// POS yazıcıların çoğu bu bayrakları doldurmaz; bu yüzden sonuç yalnızca ipucu niteliğindedir.
    /// </summary>
    public Task<PrinterStatus> GetStatusAsync(CancellationToken ct)
    {
        // A single timestamp is taken up front so every branch reports the same check time.
        var now = DateTimeOffset.UtcNow;

        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(new PrinterStatus(
                Online: PrinterOnlineState.Unknown,
                Paper: PaperState.NotAvailable,
                Cover: CoverState.Unknown,
                HasCutterError: false,
                HasGenericError: false,
                CheckedAtUtc: now,
                StatusUnsupported: true));
        }

        // Null covers both a failed open and a failed PRINTER_INFO_2 read, and both map to Offline
        // below.
        var statusFlags = WindowsSpoolerInterop.GetStatus(_printerName);
        if (statusFlags is not { } raw)
        {
            return Task.FromResult(new PrinterStatus(
                Online: PrinterOnlineState.Offline,
                Paper: PaperState.NotAvailable,
                Cover: CoverState.Unknown,
                HasCutterError: false,
                HasGenericError: false,
                CheckedAtUtc: now,
                StatusUnsupported: false));
        }

        // Each flag is tested on its own, so one status word can yield several conditions.
        // PAPER_OUT and OFFLINE together give Offline plus OutOfPaper, with the cover still
        // Closed.
        var isOffline = (raw & WindowsSpoolerInterop.PRINTER_STATUS_OFFLINE) != 0
                        || (raw & WindowsSpoolerInterop.PRINTER_STATUS_NOT_AVAILABLE) != 0;
        var isNoPaper = (raw & WindowsSpoolerInterop.PRINTER_STATUS_PAPER_OUT) != 0;
        var isDoorOpen = (raw & WindowsSpoolerInterop.PRINTER_STATUS_DOOR_OPEN) != 0;
        // ERROR and PAPER_PROBLEM fold into the single generic-error flag.
        var hasError = (raw & WindowsSpoolerInterop.PRINTER_STATUS_ERROR) != 0
                       || (raw & WindowsSpoolerInterop.PRINTER_STATUS_PAPER_PROBLEM) != 0;
        // Paper jam is reported through HasCutterError, since the status record has no jam field.
        var hasJam = (raw & WindowsSpoolerInterop.PRINTER_STATUS_PAPER_JAM) != 0;

        return Task.FromResult(new PrinterStatus(
            Online: isOffline ? PrinterOnlineState.Offline : PrinterOnlineState.Online,
            Paper: isNoPaper ? PaperState.OutOfPaper : PaperState.Ok,
            Cover: isDoorOpen ? CoverState.Open : CoverState.Closed,
            HasCutterError: hasJam,
            HasGenericError: hasError,
            CheckedAtUtc: now,
            StatusUnsupported: false));
    }

    /// <summary>
    /// Builds a failed PrinterResult for ConnectAsync, so every ConnectAsync failure passes true as
    /// the final PrinterError argument.
    /// </summary>
    private static PrinterResult<PrinterUnit> Fail(
        PrinterErrorKind kind,
        string code,
        string userMessage,
        string technicalDetail)
    {
        return PrinterResult<PrinterUnit>.Fail(new PrinterError(kind, code, userMessage, technicalDetail, true));
    }
}
