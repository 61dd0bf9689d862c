// Stand-in for the online marketplace hub, written from LocalCore's hub callers (OnlineHubKeyVerifier,
// OnlineMarketplacePullWorker, OnlineOutboxWorker, OnlineHubChannelsClient): every /api/store/* call carries
// X-Store-Key and a key the hub does not know is 401. GET /api/store/status lists the store's channels;
// GET /api/store/pull?after=&waitSeconds= hands out the store's order events after the cursor (held as a long-poll
// while none are queued) and POST /api/store/ack {cursor} confirms what the till took (a cursor past its events is
// 400); POST /api/store/commands applies accept/reject/status/prep_time/modify_items to the order it names (404 for an order it never sent),
// availability to the provider items it has seen (an unknown item is listed as rejected) and store_status to a
// channel; GET /api/store/provider-items and GET /api/store/reports/channels answer from the orders it keeps.
// Stub-only: POST /stub/stores {storeKey, providers}, POST /stub/events?storeKey= (an order envelope plus
// providerCode, queued for the pull), GET /stub/received (every command the till sent), GET /stub/orders.
// Started with a host name it serves HTTPS on loopback with a self-signed certificate for that name, as the
// platform's hub (https://*.storelink.example, the only address a stored key is sent to) would.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.OnlineHub;

/// <summary>One order as the hub keeps it: its last envelope and the status the platform and the till gave it.</summary>
public sealed class HubOrder
{
    public required string Id { get; init; }
    public required string StoreKey { get; init; }
    public required string ProviderCode { get; init; }
    public required JsonElement Envelope { get; set; }
    public string Status { get; set; } = "RECEIVED";
    public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>A command the till sent, as received.</summary>
public sealed record HubCommand(string StoreKey, JsonElement Body);

public sealed class OnlineHubServer : IAsyncDisposable
{
    private sealed record Store(string Key, Dictionary<string, string> Channels);
    private sealed record QueuedEvent(long Seq, string StoreKey, string ProviderCode, string EventId, string OrderId, string Payload);

    private readonly object _gate = new();
    private readonly Dictionary<string, Store> _stores = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HubOrder> _orders = new(StringComparer.Ordinal);
    private readonly List<QueuedEvent> _events = [];
    private readonly Dictionary<string, bool> _availability = new(StringComparer.Ordinal);
    private readonly List<HubCommand> _received = [];
    private TaskCompletionSource _queued = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private WebApplication _app = null!;

    public string BaseUrl { get; private set; } = "";

    /// <summary>The HTTPS certificate when started with a host name, else null.</summary>
    public X509Certificate2? Certificate { get; private set; }

    public string? CertificateFingerprint => Certificate is null ? null : Convert.ToHexString(Certificate.GetCertHash(HashAlgorithmName.SHA256));

    /// <summary>Every command the till sent so far, in arrival order.</summary>
    public IReadOnlyList<HubCommand> Received { get { lock (_gate) return _received.ToList(); } }

    public HubOrder? Order(string id) { lock (_gate) return _orders.GetValueOrDefault(id); }

    /// <param name="httpsHost">When set, HTTPS on loopback (the url's port) with a certificate for this name.</param>
    public static async Task<OnlineHubServer> StartAsync(string url = "http://127.0.0.1:0", string? httpsHost = null)
    {
        var server = new OnlineHubServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        if (httpsHost is null) builder.WebHost.UseUrls(url);
        else
        {
            var certificate = server.Certificate = CreateCertificate(httpsHost);
            builder.WebHost.UseKestrelHttpsConfiguration();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, new Uri(url).Port, l => l.UseHttps(certificate)));
        }
        server._app = builder.Build();
        server.Map(server._app);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().Replace("localhost", "127.0.0.1");
        return server;
    }

    /// <summary>A store the hub knows by its key, with an open channel for each provider.</summary>
    public void AddStore(string storeKey, IEnumerable<string> providerCodes)
    {
        lock (_gate) _stores[storeKey] = new Store(storeKey, providerCodes.Select(p => p.Trim()).Where(p => p.Length > 0)
            .ToDictionary(p => p, _ => "OPEN", StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Queues an order event (drabeno.hub.order.v1 envelope) for the store's next pull and keeps its order.</summary>
    public void QueueEvent(string storeKey, string providerCode, string envelopeJson)
    {
        using var doc = JsonDocument.Parse(envelopeJson);
        var root = doc.RootElement.Clone();
        var order = root.GetProperty("order");
        var orderId = order.GetProperty("id").GetString()!;
        var eventId = root.TryGetProperty("eventId", out var e) ? e.GetString()! : Guid.NewGuid().ToString("N");
        lock (_gate)
        {
            if (!_stores.ContainsKey(storeKey)) throw new InvalidOperationException("Unknown store " + storeKey);
            if (!_orders.TryGetValue(orderId, out var kept))
                _orders[orderId] = kept = new HubOrder { Id = orderId, StoreKey = storeKey, ProviderCode = providerCode, Envelope = root };
            kept.Envelope = root;
            if (order.TryGetProperty("status", out var s) && s.GetString() is { Length: > 0 } status) kept.Status = status;
            _events.Add(new QueuedEvent(_events.Count + 1, storeKey, providerCode, eventId, orderId, envelopeJson));
            _queued.TrySetResult();
            _queued = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private Store? StoreOf(HttpRequest request)
    {
        lock (_gate) return _stores.GetValueOrDefault(request.Headers["X-Store-Key"].ToString());
    }

    private static IResult Unknown() => Results.Json(new { error = new { message = "Store key not recognised." } }, statusCode: 401);

    private void Map(WebApplication app)
    {
        app.MapGet("/api/store/status", (HttpRequest request) =>
        {
            if (StoreOf(request) is not { } store) return Unknown();
            lock (_gate)
                return Results.Ok(new
                {
                    channels = store.Channels.Select(c => new { providerCode = c.Key, status = c.Value, defaultPreparationMinutes = 20 }),
                });
        });
        app.MapGet("/api/store/pull", async (HttpRequest request, long? after, int? waitSeconds) =>
        {
            if (StoreOf(request) is not { } store) return Unknown();
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(request.HttpContext.RequestAborted,
                app.Lifetime.ApplicationStopping);
            // Waits are capped at 30 seconds, and a missing waitSeconds gives an immediate answer.
            wait.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(waitSeconds ?? 0, 0, 30)));
            while (true)
            {
                Task queued;
                lock (_gate)
                {
                    var events = _events.Where(e => e.StoreKey == store.Key && e.Seq > (after ?? 0)).ToList();
                    if (events.Count > 0 || wait.IsCancellationRequested)
                        return Results.Ok(new
                        {
                            longPoll = true,
                            cursor = events.Count > 0 ? events[^1].Seq : after ?? 0,
                            events = events.Select(e => new
                            {
                                providerCode = e.ProviderCode, providerEventId = e.EventId, providerOrderId = e.OrderId, payloadJson = e.Payload,
                            }),
                        });
                    queued = _queued.Task;
                }
                try { await queued.WaitAsync(wait.Token); } catch (OperationCanceledException) { }
            }
        });
        app.MapPost("/api/store/ack", async (HttpRequest request) =>
        {
            if (StoreOf(request) is not { } store) return Unknown();
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var cursor = doc.RootElement.GetProperty("cursor").GetInt64();
            // Acking removes nothing from the queue; it only checks that the cursor is not past
            // this store's last event, so a later pull with a smaller after value returns the same
            // events again.
            lock (_gate)
                return cursor > _events.Where(e => e.StoreKey == store.Key).Select(e => e.Seq).DefaultIfEmpty(0).Max()
                    ? Results.BadRequest(new { error = new { message = "Cursor beyond the last event." } })
                    : Results.Ok(new { acked = cursor });
        });
        app.MapPost("/api/store/commands", async (HttpRequest request) =>
        {
            if (StoreOf(request) is not { } store) return Unknown();
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var body = doc.RootElement.Clone();
            lock (_gate)
            {
                _received.Add(new HubCommand(store.Key, body));
                return Apply(store, body);
            }
        });
        app.MapGet("/api/store/provider-items", (HttpRequest request, string providerCode) =>
        {
            if (StoreOf(request) is not { } store) return Unknown();
            lock (_gate)
                return Results.Ok(new
                {
                    menuLoaded = true,
                    items = ItemsOf(store.Key, providerCode).GroupBy(i => i.Key).Select(g => new
                    {
                        itemKey = g.Key, kind = "product", name = g.Last().Name, lastPriceMinor = g.Last().PriceMinor,
                        seenCount = g.Count(), inMenu = true, available = _availability.GetValueOrDefault(providerCode + "/" + g.Key, true),
                    }),
                });
        });
        app.MapGet("/api/store/reports/channels", (HttpRequest request, DateTimeOffset? from, DateTimeOffset? to) =>
        {
            if (StoreOf(request) is not { } store) return Unknown();
            lock (_gate)
            {
                var orders = _orders.Values.Where(o => o.StoreKey == store.Key
                    && (from is null || o.ReceivedAt >= from) && (to is null || o.ReceivedAt < to)).ToList();
                return Results.Ok(new
                {
                    channels = store.Channels.Keys.Select(p =>
                    {
                        var mine = orders.Where(o => string.Equals(o.ProviderCode, p, StringComparison.OrdinalIgnoreCase)).ToList();
                        int Count(params string[] statuses) => mine.Count(o => statuses.Contains(o.Status));
                        return new
                        {
                            providerCode = p, orderCount = mine.Count,
                            acceptedCount = Count("ACCEPTED", "PREPARING", "READY", "PICKED_UP", "DELIVERED"),
                            autoAcceptedCount = 0, rejectedCount = Count("REJECTED"), cancelledCount = Count("CANCELLED"),
                            missedCount = 0, deliveredCount = Count("DELIVERED"),
                            grossMinor = mine.Sum(o => o.Envelope.GetProperty("order").GetProperty("totals")
                                .GetProperty("grandTotal").GetProperty("amountMinor").GetInt64()),
                        };
                    }),
                });
            }
        });

        app.MapPost("/stub/stores", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            AddStore(doc.RootElement.GetProperty("storeKey").GetString()!,
                doc.RootElement.GetProperty("providers").EnumerateArray().Select(p => p.GetString()!));
            return Results.Ok();
        });
        app.MapPost("/stub/events", async (HttpRequest request, string storeKey) =>
        {
            using var reader = new StreamReader(request.Body);
            var json = await reader.ReadToEndAsync();
            QueueEvent(storeKey, JsonNode.Parse(json)!["providerCode"]!.GetValue<string>(), json);
            return Results.Ok();
        });
        app.MapGet("/stub/received", () => Results.Ok(Received));
        app.MapGet("/stub/orders", () => { lock (_gate) return Results.Ok(_orders.Values.Select(o => new { o.Id, o.ProviderCode, o.Status })); });
    }

    private IEnumerable<(string Key, string Name, long PriceMinor)> ItemsOf(string storeKey, string providerCode) =>
        _orders.Values.Where(o => o.StoreKey == storeKey && string.Equals(o.ProviderCode, providerCode, StringComparison.OrdinalIgnoreCase))
            .SelectMany(o => o.Envelope.GetProperty("order").GetProperty("items").EnumerateArray())
            .Select(i => (Key: (i.TryGetProperty("canonicalProductId", out var c) ? c : i.GetProperty("externalCode")).GetString()!,
                Name: i.GetProperty("name").GetString() ?? "",
                PriceMinor: i.TryGetProperty("unitPrice", out var p) ? p.GetProperty("amountMinor").GetInt64() : 0));

    private IResult Apply(Store store, JsonElement body)
    {
        string? Text(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        switch (Text("action"))
        {
            case "availability":
            {
                var partner = Text("partner") ?? "";
                // Only items that appeared in orders this stub has kept count as known, so
                // availability for any other product id is listed as rejected even when the
                // channel exists.
                var known = ItemsOf(store.Key, partner).Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
                var ids = body.GetProperty("productIds").EnumerateArray().Select(i => i.GetString()!).ToList();
                foreach (var id in ids.Where(known.Contains))
                    _availability[partner + "/" + id] = body.GetProperty("available").GetBoolean();
                return Results.Ok(new[]
                {
                    new
                    {
                        providerCode = partner, supported = store.Channels.ContainsKey(partner), queued = ids.Count(known.Contains),
                        rejected = ids.Where(i => !known.Contains(i)).Select(i => new { productId = i, code = "UNKNOWN_PRODUCT", message = "Ürün platform menüsünde yok." }).ToArray(),
                    },
                });
            }
            case "store_status":
            {
                var partner = Text("partner") ?? "";
                if (!store.Channels.ContainsKey(partner)) return Results.NotFound(new { error = new { message = "Kanal yok: " + partner } });
                store.Channels[partner] = Text("status") == "OPEN" ? "OPEN" : "CLOSED";
                return Results.Ok(new { ok = true });
            }
        }
        var orderId = Text("eventId");
        if (orderId is null || !_orders.TryGetValue(orderId, out var order) || order.StoreKey != store.Key)
            return Results.NotFound(new { error = new { message = "Sipariş bulunamadı: " + orderId } });
        switch (Text("action"))
        {
            case "accept": order.Status = "ACCEPTED"; break;
            case "reject": order.Status = "REJECTED"; break;
            case "status": order.Status = Text("status") ?? order.Status; break;
            // prep_time and modify_items are recorded in Received and answered ok, but they change
            // nothing on the kept order.
            case "prep_time" or "modify_items": break;
            default: return Results.BadRequest(new { error = new { message = "Bilinmeyen komut: " + Text("action") } });
        }
        return Results.Ok(new { ok = true, orderId, status = order.Status });
    }

    private static X509Certificate2 CreateCertificate(string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        request.CertificateExtensions.Add(san.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
