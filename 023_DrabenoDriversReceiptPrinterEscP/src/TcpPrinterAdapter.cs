using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Drabeno.Drivers.ReceiptPrinter.EscPos;

/// <summary>
/// Ham akış (stream) sarmalayıcı; <see cref="ITcpConnectionFactory"/> bu arabirimden yararlanır.
/// </summary>
public interface ITcpConnection : IDisposable
{
    /// <summary>Okuma/yazma <see cref="NetworkStream"/>'i.</summary>
    Stream Stream { get; }

    /// <summary>Bağlantı ayakta mı.</summary>
    bool Connected { get; }
}

/// <summary>
/// TCP bağlantı üreticisi.
/// </summary>
public interface ITcpConnectionFactory
{
    /// <summary>
    /// Implementations return an open connection; the caller owns it and must dispose it.
    /// </summary>
    Task<ITcpConnection> ConnectAsync(string host, int port, CancellationToken ct);
}
