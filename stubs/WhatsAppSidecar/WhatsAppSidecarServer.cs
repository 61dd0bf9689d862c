// Stand-in for the WhatsApp sidecar's loopback API, written from 026's WhatsAppSidecarHttpClient: GET /state,
// GET /qr (404 while no QR), POST /link ({method: qr|code, phone}), POST /logout, GET /events?after=&wait=
// (long-poll of inbound messages past a sequence), POST /events/ack ({upTo}) and POST /messages
// ({clientMessageId, chatKey, text} -> {waMessageId}; 409 NOT_CONNECTED until the phone is linked, the same
// clientMessageId gives the same message). Every call needs "Bearer <token>" when a token was given.
// It keeps each chat's messages, in and out, and the inbound messages not yet acknowledged.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.WhatsAppSidecar;

/// <summary>One message of a chat as the sidecar keeps it.</summary>
public sealed record ChatMessage(long Seq, string WaMessageId, string ChatKey, string? Phone, string? DisplayName,
    string Text, string Kind, string SentAt, bool FromMe, string? ClientMessageId);

public sealed class WhatsAppSidecarServer : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly string? _token;
    private readonly Dictionary<string, List<ChatMessage>> _chats = new(StringComparer.Ordinal);
    private readonly List<ChatMessage> _inbox = [];
    private long _seq;
    private string _state = "LOGGED_OUT";
    private string _since = DateTimeOffset.UtcNow.ToString("O");
    private string? _qr, _pairingCode, _linkMethod, _accountPhone, _connectedSince;
    private TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private WebApplication _app = null!;

    private WhatsAppSidecarServer(string? token) => _token = string.IsNullOrEmpty(token) ? null : token;

    public string BaseUrl { get; private set; } = "";

    public static async Task<WhatsAppSidecarServer> StartAsync(string url = "http://127.0.0.1:0", string? token = null)
    {
        var server = new WhatsAppSidecarServer(token);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        server._app = builder.Build();
        server.Map(server._app);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().Replace("localhost", "127.0.0.1");
        return server;
    }

    private object State() => new
    {
        state = _state, since = _since, hasQr = _qr is not null, pairingCode = _pairingCode, linkMethod = _linkMethod,
        lastDisconnectCode = (int?)null, lastError = (string?)null, connectedSince = _connectedSince,
        accountPhone = _accountPhone, inboxPending = _inbox.Count, inboxDropped = 0, sidecarVersion = "stand-in",
    };

    private void SetState(string state)
    {
        _state = state;
        _since = DateTimeOffset.UtcNow.ToString("O");
    }

    private void Keep(ChatMessage m)
    {
        if (!_chats.TryGetValue(m.ChatKey, out var chat)) _chats[m.ChatKey] = chat = [];
        chat.Add(m);
    }

    private void Map(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (_token is not null && !context.Request.Path.StartsWithSegments("/stub")
                && context.Request.Headers.Authorization.ToString() != "Bearer " + _token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapGet("/state", () => { lock (_gate) return Results.Ok(State()); });

        app.MapGet("/qr", () =>
        {
            lock (_gate) return _qr is null ? Results.NotFound(new { code = "NO_QR" }) : Results.Ok(new { qr = _qr });
        });

        app.MapPost("/link", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var method = doc.RootElement.TryGetProperty("method", out var m) ? m.GetString() : null;
            var phone = doc.RootElement.TryGetProperty("phone", out var p) ? p.GetString() : null;
            if (method is not ("qr" or "code")) return Results.BadRequest(new { code = "LINK_METHOD_INVALID" });
            if (method == "code" && string.IsNullOrEmpty(phone)) return Results.BadRequest(new { code = "PHONE_REQUIRED" });
            lock (_gate)
            {
                if (_state == "CONNECTED") return Results.Ok(State());
                _linkMethod = method;
                _qr = method == "qr" ? "2@" + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) : null;
                _pairingCode = method == "code" ? Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() : null;
                _accountPhone = phone;
                SetState("LINKING");
                return Results.Ok(State());
            }
        });

        app.MapPost("/logout", () =>
        {
            lock (_gate)
            {
                _qr = _pairingCode = _linkMethod = _accountPhone = _connectedSince = null;
                SetState("LOGGED_OUT");
                return Results.Ok(State());
            }
        });

        app.MapGet("/events", async (long? after, int? wait, CancellationToken ct) =>
        {
            var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(wait ?? 0, 0, 60));
            while (true)
            {
                Task arrived;
                lock (_gate)
                {
                    var events = _inbox.Where(e => e.Seq > (after ?? 0)).ToList();
                    if (events.Count > 0 || DateTime.UtcNow >= deadline)
                        return Results.Ok(new { events, state = _state });
                    arrived = _arrived.Task;
                }
                var left = deadline - DateTime.UtcNow;
                if (left > TimeSpan.Zero)
                    try { await arrived.WaitAsync(left, ct); }
                    catch (TimeoutException) { }
            }
        });

        app.MapPost("/events/ack", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var upTo = doc.RootElement.GetProperty("upTo").GetInt64();
            lock (_gate) _inbox.RemoveAll(e => e.Seq <= upTo);
            return Results.NoContent();
        });

        app.MapPost("/messages", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var root = doc.RootElement;
            var clientMessageId = root.TryGetProperty("clientMessageId", out var c) ? c.GetString() : null;
            var chatKey = root.TryGetProperty("chatKey", out var k) ? k.GetString() : null;
            var text = root.TryGetProperty("text", out var t) ? t.GetString() : null;
            if (string.IsNullOrEmpty(clientMessageId) || string.IsNullOrEmpty(chatKey) || string.IsNullOrEmpty(text))
                return Results.BadRequest(new { code = "MESSAGE_INVALID" });
            lock (_gate)
            {
                if (_state != "CONNECTED") return Results.Conflict(new { code = "NOT_CONNECTED" });
                var sent = _chats.Values.SelectMany(x => x).FirstOrDefault(x => x.ClientMessageId == clientMessageId);
                if (sent is null)
                {
                    sent = new ChatMessage(0, "wamid." + Guid.NewGuid().ToString("N"), chatKey, null, null, text, "text",
                        DateTimeOffset.UtcNow.ToString("O"), true, clientMessageId);
                    Keep(sent);
                }
                return Results.Ok(new { waMessageId = sent.WaMessageId });
            }
        });

        // Stub-only: the phone scans the QR (or enters the pairing code) and the account is linked.
        app.MapPost("/stub/scan", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            lock (_gate)
            {
                if (_state != "LINKING") return Results.Conflict(new { code = "NOT_LINKING" });
                _accountPhone = doc.RootElement.TryGetProperty("accountPhone", out var p) ? p.GetString() : _accountPhone;
                _qr = _pairingCode = null;
                _connectedSince = DateTimeOffset.UtcNow.ToString("O");
                SetState("CONNECTED");
                return Results.Ok(State());
            }
        });

        // Stub-only: a customer writes to the linked account ({chatKey, phone, displayName, text}).
        app.MapPost("/stub/inbound", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var root = doc.RootElement;
            string? Get(string name) => root.TryGetProperty(name, out var v) ? v.GetString() : null;
            lock (_gate)
            {
                if (_state != "CONNECTED") return Results.Conflict(new { code = "NOT_CONNECTED" });
                var message = new ChatMessage(++_seq, "wamid." + Guid.NewGuid().ToString("N"), Get("chatKey") ?? "",
                    Get("phone"), Get("displayName"), Get("text") ?? "", "text", DateTimeOffset.UtcNow.ToString("O"), false, null);
                Keep(message);
                _inbox.Add(message);
                _arrived.TrySetResult();
                _arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                return Results.Ok(new { seq = message.Seq, waMessageId = message.WaMessageId });
            }
        });

        // Stub-only: every chat with its messages in order (fromMe: what the program asked it to send).
        app.MapGet("/stub/conversations", () =>
        {
            lock (_gate) return Results.Ok(_chats.ToDictionary(c => c.Key, c => c.Value.ToList()));
        });
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
