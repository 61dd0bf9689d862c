using System.Net;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Printing;

namespace Drabeno.LocalCore.ClientMode;

public sealed class ClientAwarePrinterAdapterFactory : IPrinterAdapterFactory
{
    private readonly PrinterAdapterFactory _local;
    private readonly ClientPrintRelay _relay;
    private readonly ClientDeviceService _devices;
    private readonly ClientListenerInfo _listener;
    private readonly TerminalIdentity _terminalIdentity;

    public ClientAwarePrinterAdapterFactory(PrinterAdapterFactory local, ClientPrintRelay relay,
                                            ClientDeviceService devices, ClientListenerInfo listener,
                                            TerminalIdentity terminalIdentity)
    {
        _local = local;
        _relay = relay;
        _devices = devices;
        _listener = listener;
        _terminalIdentity = terminalIdentity;
    }

    public IPosPrinter Create(PrinterDeviceConfig config)
    {
        if (!_listener.Enabled)
            return _local.Create(config);

        if (config.ConnectionType == PrinterConnectionType.NetworkTcpIp)
        {
            if (_terminalIdentity.Client is not null && IsHostLocalAddress(config.Host))
                return new RefusingPrinter(config.ConnectionType, RefusingPrinter.InternalAddress);
            return _local.Create(config);
        }

        if (string.IsNullOrEmpty(config.OwnerTerminalId))
            return _local.Create(config);

        var deviceId = _devices.FindActiveDeviceIdForTerminal(config.OwnerTerminalId);
        if (deviceId is not null)
            return new RemoteAgentPrinter(_relay, deviceId, config);

        var self = _terminalIdentity.Client;
        if (self is not null && !string.Equals(self.TerminalId, config.OwnerTerminalId, StringComparison.Ordinal))
            return new RefusingPrinter(config.ConnectionType);

        return _local.Create(config);
    }

    internal static bool IsHostLocalAddress(string host)
    {
        var value = (host ?? string.Empty).Trim().TrimEnd('.');
        if (value.Length == 0)
            return true;

        if (value.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        if (value.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;

        if (!IPAddress.TryParse(value.Trim('[', ']'), out var address))
            return value.All(c => char.IsAsciiHexDigit(c) || c is '.' or 'x' or 'X');
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return true;

        if (address.IsIPv6LinkLocal)
            return true;

        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && (bytes[0] == 0 || (bytes[0] == 169 && bytes[1] == 254));
    }
}
