/*
 * Immutable connection and timeout settings for one printer device.
 */
namespace Drabeno.DeviceSdk.Printing;

public sealed record PrinterDeviceConfig(
    PrinterConnectionType ConnectionType,
    string? WindowsPrinterName,
    int? UsbVendorId,
    int? UsbProductId,
    int UsbInterface,
    int? UsbEndpoint,
    string Host,
    int Port,
    int ConnectTimeoutMs,
    int PrintTimeoutMs)
{
    /// <summary>
    /// Settable only through an object initializer, so it stays null unless a caller supplies it.
    /// </summary>
    public string? OwnerTerminalId { get; init; }
}
