/*
 * Implements INetworkProbe over live operating-system calls: adapter enumeration, ICMP ping and a
 * TCP connect. Each method turns its expected failure exceptions into a neutral answer instead of
 * throwing. Adapters then read as up, the gateway as null, a ping as false and a TCP connect as
 * Unreachable. Caller cancellation in the async methods is not caught and still propagates.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>probe เครือข่ายจริงของระบบ — <see cref="NetworkInterface"/>, <see cref="Ping"/>
/// และ <see cref="TcpClient"/></summary>
public sealed class SystemNetworkProbe : INetworkProbe
{
    /// <summary>มี adapter ที่ Up อย่างน้อยหนึ่งตัว (ไม่นับ loopback/tunnel);
    /// ถ้าอ่านสถานะ adapter ไม่ได้ถือว่ามี</summary>
    public bool AnyAdapterUp()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType is not NetworkInterfaceType.Loopback
                                      and not NetworkInterfaceType.Tunnel);
        }
        catch (NetworkInformationException)
        {
            // probe เองล้ม — ไม่สรุปว่าเครือข่ายของสถานีล่ม
            return true;
        }
    }

    /// <summary>gateway IPv4 ตัวแรกของ adapter ที่ Up (ไม่นับ loopback/tunnel และ 0.0.0.0);
    /// ไม่พบหรืออ่านไม่ได้คืน <c>null</c></summary>
    public string? DefaultGateway()
    {
        try
        {
            // Adapters are taken in enumeration order, and the first qualifying IPv4 gateway wins;
            // IPv6 gateways are ignored.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType is not NetworkInterfaceType.Loopback
                                                  and not NetworkInterfaceType.Tunnel)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork &&
                                     !a.Equals(System.Net.IPAddress.Any))
                ?.ToString();
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    public async Task<bool> PingAsync(string host, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var ping = new Ping();
            // The timeout is truncated to whole milliseconds, so 1.5 ms becomes 1. WaitAsync lets
            // the caller's token abort the wait, and because cancellation is not among the caught
            // exceptions, it propagates.
            var reply = await ping.SendPingAsync(host, (int)timeout.TotalMilliseconds).WaitAsync(ct);
            return reply.Status == IPStatus.Success;
        }
        catch (Exception ex) when (ex is PingException or InvalidOperationException or TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// The linked source merges caller cancellation with the timeout. A cancel while ct is still
    /// clear can only be the timeout firing, so it counts as Unreachable, while a caller cancel
    /// propagates.
    /// </summary>
    public async Task<TcpProbeResult> TcpConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            await client.ConnectAsync(host, port, cts.Token);
            return TcpProbeResult.Open;
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            return TcpProbeResult.Refused;
        }
        catch (SocketException)
        {
            return TcpProbeResult.Unreachable;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return TcpProbeResult.Unreachable;
        }
    }
}
