/*
 * Immutable settings for reaching a fiscal device: driver, connection kind, port or network
 * endpoint, timeout, retry limit and string driver options.
 */
namespace Drabeno.DeviceSdk.Fiscal
{
    public sealed record FiscalDeviceConfig(
        string DriverKey,
        ConnectionKind Connection,
        string PortName,
        int? BaudRate,
        string? IpAddress,
        int? TcpPort,
        int TimeoutMs,
        int MaxRetries,
        System.Collections.Generic.IReadOnlyDictionary<string, string> DriverOptions);
}
