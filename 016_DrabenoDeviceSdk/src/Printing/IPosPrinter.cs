namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// A receipt printer connection that takes raw ESC/POS bytes.
/// </summary>
public interface IPosPrinter
{
    PrinterConnectionType ConnectionType { get; }
    Task<PrinterResult<PrinterUnit>> ConnectAsync(CancellationToken ct);
    Task DisconnectAsync(CancellationToken ct);
    Task<bool> IsConnectedAsync(CancellationToken ct);
    Task<PrintResult> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct);
    Task<PrinterStatus> GetStatusAsync(CancellationToken ct);
}

/// <summary>
/// Network, Windows spooler or direct USB; the other names are aliases.
/// </summary>
public enum PrinterConnectionType
{
    Network,
    WindowsSpooler,
    UsbDirect,
    NetworkTcp = Network,
    NetworkTcpIp = Network,
    Usb = UsbDirect,
    DirectUsb = UsbDirect
}

/// <summary>
/// Parsed back from its name when a client agent reports a print result, so every name is its own
/// value.
/// </summary>
public enum PrinterErrorKind
{
    Unknown,
    Configuration,
    ConfigurationInvalid,
    InvalidConfiguration,
    ValidationFailed,
    Precondition,
    PlatformUnsupported,
    DeviceNotFound,
    AccessDenied,
    NotConnected,
    NotReachable,
    HostUnreachable,
    ConnectionRefused,
    Timeout,
    Transient,
    Io,
    WriteFailed,
    BrokenPipe,
    PayloadTooLarge,
    UsbPrinterSpoolerUnavailable
}

public enum PrinterOnlineState
{
    Unknown,
    Online,
    Offline,
    Unsupported
}

public enum PaperState
{
    Unknown,
    Ok,
    Out,
    OutOfPaper,
    NotAvailable
}

public enum CoverState
{
    Unknown,
    Closed,
    Open
}
