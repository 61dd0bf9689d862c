/*
 * Maps a printer device configuration onto the matching driver adapter, building a new instance
 * with its own typed logger on every call.
 */
namespace Drabeno.LocalCore.Printing;

using Drabeno.DeviceSdk.Printing;
using Drabeno.Drivers.ReceiptPrinter.EscPos;
using Microsoft.Extensions.Logging;

/// <summary>Gerçek donanım göndericileri kuran fabrika: her profil için taze bir bağdaştırıcı
/// üretir.</summary>
public sealed class PrinterAdapterFactory : IPrinterAdapterFactory
{
    private readonly ILoggerFactory _loggerFactory;

    public PrinterAdapterFactory(ILoggerFactory loggerFactory) => _loggerFactory = loggerFactory;

    /// <summary>
    /// Missing settings are defaulted rather than rejected: a null host or Windows printer name
    /// becomes an empty string, and a null USB vendor or product id becomes 0. Any connection type
    /// other than the three handled throws ArgumentOutOfRangeException.
    /// </summary>
    public IPosPrinter Create(PrinterDeviceConfig config) => config.ConnectionType switch
    {
        PrinterConnectionType.Network => new NetworkPrinterAdapter(config.Host ?? string.Empty, config.Port,
            config.ConnectTimeoutMs, config.PrintTimeoutMs,
            _loggerFactory.CreateLogger<NetworkPrinterAdapter>()),
        PrinterConnectionType.WindowsSpooler => new WindowsSpoolerPrinterAdapter(config.WindowsPrinterName ?? string.Empty,
            _loggerFactory.CreateLogger<WindowsSpoolerPrinterAdapter>()),
        PrinterConnectionType.Usb => new UsbDirectPrinterAdapter(
            config.UsbVendorId ?? 0, config.UsbProductId ?? 0, config.UsbInterface, config.UsbEndpoint,
            config.PrintTimeoutMs, _loggerFactory.CreateLogger<UsbDirectPrinterAdapter>()),
        _ => throw new ArgumentOutOfRangeException(nameof(config), "Bilinmeyen bağlantı türü."),
    };
}
