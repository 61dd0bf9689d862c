/*
 * Immutable connection settings with value equality; nothing here validates ports, addresses or
 * timeouts.
 */
namespace Drabeno.Drivers.Fiscal.InposM530;

public sealed record InposM530ConnectionOptions(
    string SidecarBaseUrl,
    string SerialNumber,
    uint DeviceNumber,
    string UdpLocalAddress,
    int UdpListenPort,
    int TimeoutSeconds);
