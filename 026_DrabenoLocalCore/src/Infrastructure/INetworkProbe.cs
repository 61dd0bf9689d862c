namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Ağ teşhisi için işletim sistemi sorguları (<see cref="SystemNetworkProbe"/>).</summary>
public interface INetworkProbe
{
    bool AnyAdapterUp();

    string? DefaultGateway();

    Task<bool> PingAsync(string host, TimeSpan timeout, CancellationToken ct);

    Task<TcpProbeResult> TcpConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct);
}
