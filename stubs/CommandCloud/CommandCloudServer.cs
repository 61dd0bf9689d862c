// Stand-in for the cloud command channel, written from HttpCommandCloudClient's calls:
// POST /api/v1/commands/pull ({installationId, max}) hands out queued commands under a lease, and
// POST /api/v1/commands/{id}/ack records the installation's result. It answers from its own queue:
// a leased command is not handed out again until its lease runs out, an ACK from another installation
// or after the lease is 409 NOT_LEASE_OWNER, and a retryable FAILED puts the command back in the queue.
// It also stands in for installation registration, written from CloudActivationService's calls:
// POST /api/v1/installations/activate redeems a one-time activation code it issued (IssueActivationCode)
// and POST /api/v1/installations registers with the provisioning key; both keep the device secret sent,
// which then authorizes that installation's pull/ack.
// It also stands in for the sync intake, written from HttpCloudSyncClient: POST /api/v1/sync/push takes a
// gzipped batch ({installationId, tenantId, events: [...]}), keeps each event once (Pushed) and acks
// {acceptedEventIds, duplicateEventIds}.
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.CommandCloud;

/// <summary>One command as the cloud keeps it.</summary>
public sealed class CloudCommand
{
    public required string CommandId { get; init; }
    public required string CommandType { get; init; }
    public required JsonElement Payload { get; init; }
    /// <summary>Null: the first installation that pulls it takes it.</summary>
    public string? InstallationId { get; set; }
    public string? StoreId { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public int Attempt { get; set; }
    public DateTimeOffset? LeaseUntil { get; set; }
    /// <summary>The last ACK body received; null until the installation answers.</summary>
    public JsonElement? Ack { get; set; }
    public int AckCount { get; set; }
    public bool Done { get; set; }
}

public sealed class CommandCloudServer : IAsyncDisposable
{
    public static readonly TimeSpan Lease = TimeSpan.FromSeconds(60);

    private readonly object _gate = new();
    private readonly List<CloudCommand> _commands = [];
    private readonly string? _deviceSecret;
    private int _failAcks;
    private readonly Dictionary<string, ActivationCode> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _installationSecrets = new(StringComparer.Ordinal);
    private string? _provisioningKey;
    private readonly List<JsonElement> _pushed = [];

    /// <summary>Every outbox event pushed so far, once each, in arrival order.</summary>
    public IReadOnlyList<JsonElement> Pushed
    {
        get { lock (_gate) return _pushed.ToList(); }
    }

    /// <summary>A one-time activation code the licence panel issued for a branch.</summary>
    public sealed record ActivationCode(string Code, string BranchName, string BusinessName)
    {
        public string? UsedBy { get; set; }
    }
    private WebApplication _app = null!;

    private CommandCloudServer(string? deviceSecret) => _deviceSecret = string.IsNullOrEmpty(deviceSecret) ? null : deviceSecret;

    public string BaseUrl { get; private set; } = "";

    public static async Task<CommandCloudServer> StartAsync(string url = "http://127.0.0.1:0", string? deviceSecret = null)
    {
        var server = new CommandCloudServer(deviceSecret);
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

    public CloudCommand Enqueue(string commandType, string payloadJson = "{}", string? installationId = null,
        string? storeId = null, DateTimeOffset? expiresAt = null)
    {
        using var doc = JsonDocument.Parse(payloadJson);
        var command = new CloudCommand
        {
            CommandId = Guid.NewGuid().ToString("N"),
            CommandType = commandType,
            Payload = doc.RootElement.Clone(),
            InstallationId = installationId,
            StoreId = storeId,
            ExpiresAt = expiresAt,
        };
        lock (_gate) _commands.Add(command);
        return command;
    }

    public ActivationCode IssueActivationCode(string branchName, string businessName)
    {
        var code = new ActivationCode(Convert.ToHexString(Guid.NewGuid().ToByteArray()[..5]), branchName, businessName);
        lock (_gate) _codes.Add(code.Code, code);
        return code;
    }

    /// <summary>Accepts registrations that carry this X-Cloud-Provisioning-Key.</summary>
    public void AcceptProvisioningKey(string key)
    {
        lock (_gate) _provisioningKey = key;
    }

    /// <summary>The device secret the installation registered, or null.</summary>
    public string? InstallationSecret(string installationId)
    {
        lock (_gate) return _installationSecrets.GetValueOrDefault(installationId);
    }

    public CloudCommand? Find(string commandId)
    {
        lock (_gate) return _commands.FirstOrDefault(c => c.CommandId == commandId);
    }

    /// <summary>Hands a finished command out again, as after an ACK the cloud lost.</summary>
    public void Redeliver(string commandId)
    {
        lock (_gate)
        {
            var c = _commands.First(x => x.CommandId == commandId);
            c.Done = false;
            c.LeaseUntil = null;
        }
    }

    /// <summary>The next <paramref name="count"/> ACKs are answered 503 (an outage on the cloud side).</summary>
    public void FailNextAcks(int count)
    {
        lock (_gate) _failAcks = count;
    }

    private bool Authorized(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        lock (_gate)
            return _deviceSecret is null || auth == "Bearer " + _deviceSecret
                || _installationSecrets.Values.Any(secret => auth == "Bearer " + secret);
    }

    private void Map(WebApplication app)
    {
        app.MapPost("/api/v1/commands/pull", async (HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Json(new { code = "UNAUTHORIZED" }, statusCode: 401);
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var installationId = doc.RootElement.GetProperty("installationId").GetString();
            var max = doc.RootElement.TryGetProperty("max", out var m) && m.TryGetInt32(out var n) ? n : 50;
            var now = DateTimeOffset.UtcNow;
            lock (_gate)
            {
                var handed = _commands
                    .Where(c => !c.Done && (c.InstallationId is null || c.InstallationId == installationId)
                                && (c.LeaseUntil is null || c.LeaseUntil < now))
                    .Take(max).ToList();
                foreach (var c in handed)
                {
                    c.InstallationId = installationId;
                    c.LeaseUntil = now + Lease;
                    c.Attempt++;
                }
                return Results.Ok(new
                {
                    commands = handed.Select(c => new
                    {
                        commandId = c.CommandId, changesetId = c.CommandId, commandType = c.CommandType,
                        aggregateType = (string?)null, aggregateId = (string?)null, payload = c.Payload,
                        expiresAt = c.ExpiresAt, leaseUntil = c.LeaseUntil, attempt = c.Attempt, storeId = c.StoreId,
                    }),
                    nextPollAfterSeconds = (int?)null,
                });
            }
        });

        app.MapPost("/api/v1/commands/{id}/ack", async (string id, HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Json(new { code = "UNAUTHORIZED" }, statusCode: 401);
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var installationId = request.Headers["X-Drabeno-Installation"].ToString();
            lock (_gate)
            {
                if (_failAcks > 0)
                {
                    _failAcks--;
                    return Results.Json(new { code = "UNAVAILABLE" }, statusCode: 503);
                }
                var c = _commands.FirstOrDefault(x => x.CommandId == id);
                if (c is null || c.InstallationId != installationId)
                    return Results.Json(new { code = "NOT_LEASE_OWNER" }, statusCode: 409);
                // A repeated ACK of a finished command is accepted again; it changes nothing.
                if (c.Done) return Results.Ok(new { accepted = true });
                if (c.LeaseUntil is null || c.LeaseUntil < DateTimeOffset.UtcNow)
                    return Results.Json(new { code = "NOT_LEASE_OWNER" }, statusCode: 409);

                c.Ack = doc.RootElement.Clone();
                c.AckCount++;
                var retry = doc.RootElement.GetProperty("status").GetString() == "FAILED"
                            && doc.RootElement.GetProperty("retryable").GetBoolean();
                c.Done = !retry;
                c.LeaseUntil = null;
                return Results.Ok(new { accepted = true });
            }
        });

        app.MapPost("/api/v1/sync/push", async (HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Json(new { code = "UNAUTHORIZED" }, statusCode: 401);
            var body = request.Headers.ContentEncoding.ToString() == "gzip"
                ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
            using var doc = await JsonDocument.ParseAsync(body);
            var accepted = new List<string>();
            var duplicates = new List<string>();
            lock (_gate)
            {
                foreach (var e in doc.RootElement.GetProperty("events").EnumerateArray())
                {
                    var id = e.GetProperty("eventId").GetString() ?? "";
                    if (_pushed.Any(p => p.GetProperty("eventId").GetString() == id)) { duplicates.Add(id); continue; }
                    _pushed.Add(e.Clone());
                    accepted.Add(id);
                }
            }
            return Results.Ok(new { acceptedEventIds = accepted, duplicateEventIds = duplicates });
        });

        app.MapPost("/api/v1/installations/activate", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var r = doc.RootElement;
            var code = r.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            var installationId = r.GetProperty("installationId").GetString() ?? "";
            lock (_gate)
            {
                if (!_codes.TryGetValue(code, out var issued))
                    return Results.Json(new { code = "INVALID_ACTIVATION_CODE" }, statusCode: 400);
                if (issued.UsedBy is not null && issued.UsedBy != installationId)
                    return Results.Json(new { code = "ACTIVATION_CODE_USED" }, statusCode: 409);
                issued.UsedBy = installationId;
                _installationSecrets[installationId] = r.GetProperty("deviceSecret").GetString() ?? "";
                return Results.Ok(new { branchName = issued.BranchName, businessName = issued.BusinessName });
            }
        });

        app.MapPost("/api/v1/installations", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var r = doc.RootElement;
            lock (_gate)
            {
                if (_provisioningKey is null || request.Headers["X-Cloud-Provisioning-Key"].ToString() != _provisioningKey)
                    return Results.Json(new { code = "INVALID_PROVISIONING_KEY" }, statusCode: 401);
                _installationSecrets[r.GetProperty("installationId").GetString() ?? ""] = r.GetProperty("deviceSecret").GetString() ?? "";
                return Results.Ok(new { registered = true });
            }
        });

        // Operator side, for running by hand.
        app.MapPost("/stub/commands", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var r = doc.RootElement;
            string? Text(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var command = Enqueue(Text("commandType") ?? "", r.TryGetProperty("payload", out var p) ? p.GetRawText() : "{}",
                Text("installationId"), Text("storeId"));
            return Results.Ok(new { commandId = command.CommandId });
        });
        app.MapPost("/stub/activation-codes", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            var r = doc.RootElement;
            var issued = IssueActivationCode(r.GetProperty("branchName").GetString() ?? "", r.GetProperty("businessName").GetString() ?? "");
            return Results.Ok(new { code = issued.Code });
        });
        app.MapGet("/stub/pushed", () => Results.Ok(Pushed));
        app.MapGet("/stub/commands/{id}", (string id) => Find(id) is { } c
            ? Results.Ok(new { c.CommandId, c.CommandType, c.InstallationId, c.Attempt, c.Done, c.AckCount, ack = c.Ack })
            : Results.NotFound());
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
