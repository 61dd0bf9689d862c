/*
 * Keeps a WebSocket link to the cloud bridge alive while the resolved remote mode is bridge.
 * ExecuteAsync loops over resolving the target, and RunOnceAsync connects, swaps hello and ack,
 * derives session limits and runs a BridgeSession. Meanwhile WatchTargetAsync polls the target and
 * supplies a close reason once the mode changes. The shared state moves through disabled,
 * connecting, connected and disconnected, and reconnects are spaced by Backoff, which takes a
 * failure count and a random jitter.
 */
using System.Net.WebSockets;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Bridge;

/// <summary>
/// Köprü döngüsü: uzak hedef bulut köprüsüyken buluta WebSocket açar, hello/ack sonrası her soket
/// için bir <see cref="BridgeSession"/> yürütür; koptuğunda <c>Bridge:Backoff*</c> ile geri çekilip
/// yeniden bağlanır. Hedef tünele ya da hiçe dönerse oturum mağaza tarafından kapatılır.
/// </summary>
public sealed class BridgeClient(
    BridgeOptions options,
    BridgeState state,
    BridgeRequestForwarder forwarder,
    BridgeRemoteResolver resolver,
    IBridgePrimaryRegister primary,
    IBridgeSocketConnector connector,
    ICloudSyncRuntime runtime,
    IInstallationIdentityService identity,
    ILogger<BridgeClient> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // When the bridge is disabled in options, the service marks itself disabled and ends for
        // good.
        if (!options.Enabled)
        {
            state.MarkDisabled();
            return;
        }
        var poll = TimeSpan.FromSeconds(options.GatePollSeconds);
        var attempt = 0;
        var wait = TimeSpan.Zero;
        // attempt counts consecutive failures for Backoff, and wait is the pause taken at the end
        // of each pass.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var target = await resolver.ResolveAsync(ct);
                // In any other mode the loop only polls at the gate interval and skips the backoff
                // pause.
                if (target.Mode != BridgeRemoteResolver.ModeBridge)
                {
                    state.MarkDisabled();
                    attempt = 0;
                    await Task.Delay(poll, ct);
                    continue;
                }
                state.MarkConnecting();
                var outcome = await RunOnceAsync(target.BaseUrl!, poll, ct);
                // A close by the store restarts the loop at once with no pause, so the target is
                // resolved again right away.
                if (outcome.ClosedByStore)
                {
                    state.MarkDisabled();
                    attempt = 0;
                    continue;
                }
                // A session that ran and then ended restarts backoff at the first step, so a
                // failure straight after it makes attempt 2.
                attempt = 1;
                wait = options.Backoff(attempt, Random.Shared.NextDouble());
                state.MarkDisconnected(outcome.Error, wait);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the service token ends the loop; any other cancellation
                // falls to the general handler and is retried.
                break;
            }
            catch (Exception ex)
            {
                // Each consecutive failure raises the count, so three failed connects in a row
                // from zero pass 1, 2 and 3 to Backoff.
                attempt++;
                log.LogDebug(ex, "Köprü bağlantısı kurulamadı.");
                wait = options.Backoff(attempt, Random.Shared.NextDouble());
                state.MarkDisconnected(ex.Message, wait);
            }
            try
            {
                // Cancellation during the pause ends the loop, and the final MarkDisabled still
                // runs.
                await Task.Delay(wait, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        state.MarkDisabled();
    }

    private async Task<BridgeSessionOutcome> RunOnceAsync(string baseUrl, TimeSpan poll, CancellationToken ct)
    {
        var uri = new Uri(baseUrl.Replace("https://", "wss://").Replace("http://", "ws://") + options.ConnectPath);
        var headers = new List<KeyValuePair<string, string>>
        {
            new("Authorization", "Bearer " + runtime.Current().DeviceSecret),
        };
        // The device secret travels as a bearer token in the handshake headers.
        using var socket = await connector.ConnectAsync(uri, headers, ct);
        var install = await identity.EnsureInstallationAsync(ct);
        // The hello advertises all three surfaces, the server version and whether this
        // installation is primary.
        var hello = BridgeFrame.NewHello(install.InstallationId,
            [BridgeProtocol.CapabilityWaiter, BridgeProtocol.CapabilityFieldSales, BridgeProtocol.CapabilityCourier],
            Drabeno.LocalCore.ClientMode.ClientDeviceEndpoints.ServerVersion(), primary.IsPrimary());
        hello.ChunkBytes = options.ChunkBytes;
        await socket.SendAsync(BridgeProtocol.Encode(hello), WebSocketMessageType.Binary, true, ct);
        var ack = await ReceiveAckAsync(socket, ct);
        // Ping and idle times from the ack replace the local ones, while concurrency and body size
        // take the smaller value; with a local limit of 8, an ack of 4 gives 4, 16 gives 8, and
        // none gives 8.
        var limits = new BridgeSessionLimits(
            TimeSpan.FromSeconds(ack.PingSeconds ?? options.PingSeconds),
            TimeSpan.FromSeconds(ack.IdleSeconds ?? options.SilenceTimeoutSeconds),
            Math.Min(options.MaxConcurrentRequests, ack.MaxConcurrent ?? options.MaxConcurrentRequests),
            Math.Min(options.MaxBodyBytes, ack.MaxBodyBytes ?? options.MaxBodyBytes),
            options.ChunkBytes);
        state.MarkConnected();
        var session = new BridgeSession(socket, limits, forwarder, state, log);
        // The linked source lets the watcher be stopped when the session ends, without cancelling
        // the service token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            return await session.RunAsync(WatchTargetAsync(poll, stop.Token), ct);
        }
        finally
        {
            // Cancelling here stops target polling however the session ended, including by an
            // exception.
            stop.Cancel();
        }
    }

    /// <summary>Bağlıyken uzak hedefi yoklar; köprü hedefi ortadan kalkınca kapanma gerekçesini döner.</summary>
    private async Task<string> WatchTargetAsync(TimeSpan poll, CancellationToken ct)
    {
        while (true)
        {
            // The watcher waits one poll interval before each check, so a mode change is seen
            // roughly one interval late at most.
            await Task.Delay(poll, ct);
            var target = await resolver.ResolveAsync(ct);
            if (target.Mode != BridgeRemoteResolver.ModeBridge)
            {
                // The non-bridge mode string itself is returned as the close reason.
                return target.Mode;
            }
        }
    }

    private static async Task<BridgeFrame> ReceiveAckAsync(WebSocket socket, CancellationToken ct)
    {
        // A frame may arrive in several fragments, which are collected into a buffer sized to the
        // largest allowed frame.
        var buffer = new byte[BridgeProtocol.MaxFrameBytes];
        var count = 0;
        WebSocketReceiveResult result;
        do
        {
            // Each read writes into the space after the bytes already received.
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new BridgeProtocolException($"Bulut hello'yu kapattı ({(int?)result.CloseStatus} {result.CloseStatusDescription}).");
            }
            count += result.Count;
        }
        while (!result.EndOfMessage && count < buffer.Length);
        // Reading stops at the end of the message or when the buffer is full, and only the bytes
        // received are decoded.
        var frame = BridgeProtocol.Decode(buffer.AsSpan(0, count));
        // Any frame type other than Ack aborts this connection attempt with a protocol error.
        return frame.Type == BridgeProtocol.Ack
            ? frame
            : throw new BridgeProtocolException($"Köprü ack bekliyordu, '{frame.Type}' geldi.");
    }
}
