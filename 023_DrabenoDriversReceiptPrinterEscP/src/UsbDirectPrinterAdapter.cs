/*
 * Drives a receipt printer over a direct USB bulk endpoint with LibUsbDotNet. ConnectAsync clears
 * any earlier session, creates a fresh UsbContext, finds the device by vendor and product ID,
 * opens it, selects configuration 1, claims the interface and opens a bulk writer. SendAsync needs
 * that writer and pushes the whole job through it with the configured millisecond timeout.
 * GetStatusAsync never queries the device and always answers Unsupported. The _context, _device
 * and _writer fields form one session that DisconnectAsync tears down together, and every failure
 * result built here is marked retryable.
 */
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using Drabeno.DeviceSdk.Printing;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Drabeno.Drivers.ReceiptPrinter.EscPos;

public sealed class UsbDirectPrinterAdapter : IPosPrinter, IDisposable
{
    private readonly int _vendorId;
    private readonly int _productId;
    private readonly int _interfaceNumber;
    private readonly int _endpointNumber;
    private readonly int _printTimeoutMs;
    private readonly ILogger? _logger;

    private UsbContext? _context;
    private IUsbDevice? _device;
    private UsbEndpointWriter? _writer;

    public PrinterConnectionType ConnectionType => PrinterConnectionType.UsbDirect;

    public UsbDirectPrinterAdapter(
        int vendorId,
        int productId,
        int interfaceNumber,
        int? endpointNumber,
        int printTimeoutMs,
        ILogger? logger = null)
    {
        _vendorId = vendorId;
        _productId = productId;
        _interfaceNumber = interfaceNumber;
        // A null endpoint number becomes 1, and ConnectAsync later clamps the value into 1..15.
        _endpointNumber = endpointNumber ?? 0x01;
        _printTimeoutMs = printTimeoutMs;
        _logger = logger;
    }

    public async Task<PrinterResult<PrinterUnit>> ConnectAsync(CancellationToken ct)
    {
        // Zero or negative IDs are rejected before any USB call, so no context is created.
        if (_vendorId <= 0 || _productId <= 0)
            return Fail(PrinterErrorKind.ValidationFailed, "E_NO_VID_PID",
                "USB Vendor ID / Product ID girilmemiş.", "vendorId/productId eksik veya geçersiz");

        try
        {
            // Any earlier context and device are released before a new context is made on each
            // call.
            await DisconnectAsync(ct).ConfigureAwait(false);
            _context = new UsbContext();
            var finder = new UsbDeviceFinder { Vid = _vendorId, Pid = _productId };
            // Find returns null when no attached device matches both IDs.
            _device = _context.Find(finder);

            // On this and the later early return, the context (and an opened device) stay in the
            // fields until the next ConnectAsync, DisconnectAsync or Dispose releases them.
            if (_device is null)
                return Fail(PrinterErrorKind.DeviceNotFound, "E_USB_NOT_FOUND",
                    "USB yazıcı bulunamadı. Kabloyu ve Vendor/Product ID değerlerini kontrol edin.",
                    $"VID=0x{_vendorId:X4} PID=0x{_productId:X4}");

            _device.Open();
            _device.SetConfiguration(1);

            // A false result from ClaimInterface is reported as AccessDenied with
            // E_USB_CLAIM_FAILED. _writer then stays null, so SendAsync reports not connected.
            if (!_device.ClaimInterface(_interfaceNumber))
                return Fail(PrinterErrorKind.AccessDenied, "E_USB_CLAIM_FAILED",
                    "USB arayüzü alınamadı. Cihaz başka bir uygulama veya sürücü tarafından kullanılıyor olabilir.",
                    $"interface={_interfaceNumber}");

            // The number is clamped to the USB endpoint range 1..15 and cast to the library's
            // endpoint ID. For example, 0 becomes 1 and 0x81 (129) becomes 15.
            var writeEndpoint = (WriteEndpointID)(byte)Math.Clamp(_endpointNumber, 1, 15);
            _writer = _device.OpenEndpointWriter(writeEndpoint, EndpointType.Bulk);

            return PrinterResult<PrinterUnit>.Ok(PrinterUnit.Value);
        }
        catch (Exception ex) when (IsUsbSubsystemUnavailable(ex))
        {
            _logger?.LogWarning(ex, "USB alt sistemi kullanılamıyor (WinUSB/libusb kurulu olmayabilir).");
            return Fail(PrinterErrorKind.UsbPrinterSpoolerUnavailable, "E_USB_SUBSYSTEM_UNAVAILABLE",
                "USB yazıcı desteği bu sistemde kullanılamıyor. Windows Yazıcı Kuyruğu yöntemini deneyin.",
                ex.Message);
        }
        catch (UsbException ex)
        {
            return Fail(PrinterErrorKind.Unknown, "E_USB_CONNECT_FAILED",
                "USB yazıcıya bağlanılamadı.", $"UsbException: {ex.ErrorCode}");
        }
    }

    public Task DisconnectAsync(CancellationToken ct)
    {
        try
        {
            // Close sits in the try so the finally still disposes the context and clears all three
            // fields if it throws.
            _device?.Close();
        }
        finally
        {
            _context?.Dispose();
            _writer = null;
            _device = null;
            _context = null;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// This counts as connected once the device handle is open, even before the interface is
    /// claimed or a writer exists.
    /// </summary>
    public Task<bool> IsConnectedAsync(CancellationToken ct)
        => Task.FromResult(_device?.IsOpen == true);

    public async Task<PrintResult> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        if (_writer is null)
            return new PrintResult(false, false, 0, TimeSpan.Zero,
                new PrinterError(PrinterErrorKind.NotConnected, "E_NOT_CONNECTED", "USB yazıcı bağlantısı açık değil.", "SendAsync before ConnectAsync", true));

        var sw = Stopwatch.StartNew();
        try
        {
            // The timeout goes to the library call in milliseconds, and the tuple returns an error
            // code plus the bytes actually transferred.
            var (error, bytesWritten) = await _writer.WriteAsync(data, _printTimeoutMs).ConfigureAwait(false);
            sw.Stop();
            if (error != Error.Success)
            {
                // A failed transfer keeps the partial byte count. The code is built from the error
                // name, so Error.Timeout gives E_USB_TIMEOUT.
                return new PrintResult(false, false, bytesWritten, sw.Elapsed,
                    new PrinterError(MapUsbError(error), $"E_USB_{error.ToString().ToUpperInvariant()}",
                        MessageForUsbError(error), $"LibUsb Error={error}", true));
            }
            return new PrintResult(true, false, bytesWritten, sw.Elapsed, null);
        }
        catch (Exception ex) when (ex is UsbException or ObjectDisposedException)
        {
            // A writer exception, including use after the context was disposed, becomes
            // E_USB_WRITE_FAILED with zero bytes counted.
            return new PrintResult(false, false, 0, sw.Elapsed,
                new PrinterError(PrinterErrorKind.BrokenPipe, "E_USB_WRITE_FAILED",
                    "USB yazıcıya veri gönderilemedi.", ex.Message, true));
        }
    }

    /// <summary>
    /// No status request is sent over USB, so the result is always Unsupported with a fresh
    /// timestamp.
    /// </summary>
    public Task<PrinterStatus> GetStatusAsync(CancellationToken ct)
        => Task.FromResult(new PrinterStatus(
            Online: PrinterOnlineState.Unsupported,
            Paper: PaperState.Unknown,
            Cover: CoverState.Unknown,
            HasCutterError: false,
            HasGenericError: false,
            CheckedAtUtc: DateTimeOffset.UtcNow,
            StatusUnsupported: true));

    /// <summary>
    /// These exception types signal that the USB library itself cannot load or run on this
    /// platform.
    /// </summary>
    private static bool IsUsbSubsystemUnavailable(Exception ex)
        => ex is DllNotFoundException or TypeInitializationException or PlatformNotSupportedException;

    /// <summary>
    /// Access and Busy both map to AccessDenied, and NotFound and NoDevice to DeviceNotFound. Every
    /// other error is Unknown.
    /// </summary>
    private static PrinterErrorKind MapUsbError(Error error) => error switch
    {
        Error.Timeout => PrinterErrorKind.Timeout,
        Error.Access or Error.Busy => PrinterErrorKind.AccessDenied,
        Error.NotFound or Error.NoDevice => PrinterErrorKind.DeviceNotFound,
        _ => PrinterErrorKind.Unknown
    };

    private static string MessageForUsbError(Error error) => error switch
    {
        Error.Timeout => "USB yazıcı zaman aşımına uğradı.",
        Error.Access or Error.Busy => "USB yazıcı başka bir uygulama tarafından kullanılıyor.",
        Error.NotFound or Error.NoDevice => "USB yazıcı bulunamadı. Bağlantıyı kontrol edin.",
        _ => "USB yazıcıya veri gönderilemedi."
    };

    private static PrinterResult<PrinterUnit> Fail(PrinterErrorKind kind, string code, string userMessage, string technicalDetail)
        => PrinterResult<PrinterUnit>.Fail(new PrinterError(kind, code, userMessage, technicalDetail, true));

    public void Dispose()
    {
        // This releases the device and context like DisconnectAsync does, but leaves the fields
        // set.
        try
        {
            _device?.Close();
        }
        finally
        {
            _context?.Dispose();
        }
    }
}
