/*
 * Turns an agent print job into a printer adapter chosen by its ConnectionType; the job record
 * carries the connection settings, timeouts and base64 print data.
 */
using Drabeno.Drivers.ReceiptPrinter.EscPos;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.ClientAgent.Devices;

public sealed record AgentPrintJob(
    string JobId,
    string ConnectionType,
    string? WindowsPrinterName,
    int? UsbVendorId,
    int? UsbProductId,
    int UsbInterface,
    int? UsbEndpoint,
    int ConnectTimeoutMs,
    int PrintTimeoutMs,
    string DataBase64);

public sealed class LocalPrinterFactory(ILoggerFactory loggers) : ILocalPrinterFactory
{
    /// <summary>
    /// Matching is exact and case-sensitive. Unknown types yield null, a missing printer name
    /// becomes an empty string, and missing USB ids become 0.
    /// </summary>
    public IPosPrinter? Create(AgentPrintJob job) => job.ConnectionType switch
    {
        "WindowsSpooler" => new WindowsSpoolerPrinterAdapter(job.WindowsPrinterName ?? string.Empty, loggers.CreateLogger<WindowsSpoolerPrinterAdapter>()),
        "UsbDirect" => new UsbDirectPrinterAdapter(job.UsbVendorId ?? 0, job.UsbProductId ?? 0, job.UsbInterface, job.UsbEndpoint, job.PrintTimeoutMs, loggers.CreateLogger<UsbDirectPrinterAdapter>()),
        _ => null,
    };
}
