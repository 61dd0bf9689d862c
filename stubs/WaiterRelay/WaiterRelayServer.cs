// Stand-in for the waiter cloud relay, written from LocalCore's BridgeClient/BridgeSession frames:
// GET /garson/api/health/live answers the waiter probe; GET /api/v1/bridge/connect accepts the
// core's WebSocket, reads its "hello" and answers "ack". Each request to /relay/{surface}/{path}
// (any method, query and body) is sent to the connected core as "request" (+ "body") frames and
// answered with the core's "response" and "body" frames. No core connected: 503.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.WaiterRelay;

/// <summary>
/// Relays HTTP requests to one connected core over a WebSocket and keeps all of its state in
/// memory. AcceptAsync takes the hello, answers ack and then hands the core's response, body and
/// cancel frames to the Pending entry whose id RelayAsync registered. RelayAsync sends the request
/// frames and copies the core's status, headers and body chunks back to the caller. Requests go
/// only to the most recently accepted socket, and a response head that does not arrive within 30
/// seconds fails the request.
/// </summary>
public sealed class WaiterRelayServer : IAsyncDisposable
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<string, Pending> _pending = new();
    private WebApplication _app = null!;
    private WebSocket? _core;
    private int _connections;

    private sealed class Pending
    {
        public readonly TaskCompletionSource<JsonObject> Head = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly System.Threading.Channels.Channel<(byte[] Chunk, bool Last)> Body =
            System.Threading.Channels.Channel.CreateUnbounded<(byte[], bool)>();
    }

    public string BaseUrl { get; private set; } = "";
    /// <summary>The installation id the connected core sent in its hello; null while none is connected.</summary>
    public string? InstallationId { get; private set; }
    /// <summary>How many core sockets were accepted so far.</summary>
    public int Connections => _connections;

    public static async Task<WaiterRelayServer> StartAsync(string url = "http://127.0.0.1:0")
    {
        var server = new WaiterRelayServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        server._app = builder.Build();
        server._app.UseWebSockets();
        server._app.MapGet("/garson/api/health/live", () => Results.Ok(new { status = "live" }));
        server._app.Map("/api/v1/bridge/connect", server.AcceptAsync);
        server._app.Map("/relay/{surface}/{**path}", server.RelayAsync);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().Replace("localhost", "127.0.0.1");
        return server;
    }

    private async Task AcceptAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var hello = await ReceiveAsync(socket, context.RequestAborted);
        if (hello?["type"]?.GetValue<string>() != "hello")
        {
            await socket.CloseAsync((WebSocketCloseStatus)4400, "hello expected", CancellationToken.None);
            return;
        }
        Interlocked.Increment(ref _connections);
        await SendAsync(socket, new JsonObject
        {
            ["v"] = 1, ["type"] = "ack", ["serverTime"] = DateTimeOffset.UtcNow.ToString("O"),
            ["pingSeconds"] = 30, ["idleSeconds"] = 90,
        });
        InstallationId = hello["installationId"]?.GetValue<string>();
        _core = socket;
        try
        {
            while (await ReceiveAsync(socket, context.RequestAborted) is { } frame)
            {
                var type = frame["type"]?.GetValue<string>();
                if (type == "ping")
                {
                    await SendAsync(socket, new JsonObject { ["v"] = 1, ["type"] = "pong", ["t"] = frame["t"]?.DeepClone() });
                    continue;
                }
                var id = frame["id"]?.GetValue<string>();
                if (id is null || !_pending.TryGetValue(id, out var pending))
                    continue;
                if (type == "response")
                    pending.Head.TrySetResult(frame);
                else if (type == "body")
                {
                    var chunk = frame["chunk"] is { } c ? Convert.FromBase64String(c.GetValue<string>()) : [];
                    pending.Body.Writer.TryWrite((chunk, frame["last"]?.GetValue<bool>() == true));
                }
                else if (type == "cancel")
                    pending.Head.TrySetException(new InvalidOperationException("core cancelled " + id));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            if (_core == socket)
            {
                _core = null;
                InstallationId = null;
            }
        }
    }

    private async Task RelayAsync(HttpContext context, string surface, string? path)
    {
        var core = _core;
        if (core is null)
        {
            context.Response.StatusCode = 503;
            return;
        }
        var id = Guid.NewGuid().ToString("N");
        var pending = _pending[id] = new Pending();
        try
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            var headers = new JsonObject();
            foreach (var (name, values) in context.Request.Headers)
                headers[name] = new JsonArray(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
            await SendAsync(core, new JsonObject
            {
                ["v"] = 1, ["type"] = "request", ["id"] = id, ["surface"] = surface,
                ["method"] = context.Request.Method, ["path"] = "/" + path,
                ["query"] = context.Request.QueryString.Value ?? "", ["headers"] = headers,
                ["hasBody"] = body.Length > 0,
                ["clientIp"] = context.Connection.RemoteIpAddress?.ToString(),
            });
            if (body.Length > 0)
                await SendAsync(core, new JsonObject { ["v"] = 1, ["type"] = "body", ["id"] = id, ["chunk"] = Convert.ToBase64String(body.ToArray()), ["last"] = true });

            var head = await pending.Head.Task.WaitAsync(TimeSpan.FromSeconds(30));
            context.Response.StatusCode = head["status"]!.GetValue<int>();
            if (head["headers"] is JsonObject responseHeaders)
                foreach (var (name, values) in responseHeaders)
                    context.Response.Headers[name] = values!.AsArray().Select(v => v!.GetValue<string>()).ToArray();
            if (head["hasBody"]?.GetValue<bool>() != true)
                return;
            await foreach (var (chunk, last) in pending.Body.Reader.ReadAllAsync())
            {
                await context.Response.Body.WriteAsync(chunk);
                if (last)
                    break;
            }
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task SendAsync(WebSocket socket, JsonObject frame)
    {
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Binary, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private static async Task<JsonObject?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16384];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return JsonNode.Parse(message.ToArray()) as JsonObject;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
