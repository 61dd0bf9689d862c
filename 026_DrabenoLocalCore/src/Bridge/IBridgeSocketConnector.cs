/*
 * Puts opening a WebSocket to a URI with extra headers behind a replaceable interface.
 */
using System.Net.WebSockets;

namespace Drabeno.LocalCore.Bridge;

/// <summary>WebSocket open, behind an interface.</summary>
public interface IBridgeSocketConnector
{
    Task<WebSocket> ConnectAsync(
        Uri uri, IReadOnlyList<KeyValuePair<string, string>> headers, CancellationToken ct);
}
