// Stand-in for the central Patron Provisioning API, written from its callers: LocalCore's
// PatronProvisioningClient (POST /api/v1/patron/installations/provision, with the transitional
// X-Provisioning-Client-Secret) and PatronInstallationService's revoke, and PatronAgent's
// ProvisioningApiClient (POST /api/v1/patron/installations/{id}/heartbeat|rotate-token|revoke with
// "Bearer <installation API key>"). It keeps each installation with its hostname, tunnel token and API key;
// a tunnel token is issued in cloudflared's own form (base64 of {"a","t","s"}). A revoked installation's key is
// refused (401) from then on. GET /stub/installations/{id} shows what it keeps.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Drabeno.Stubs.ProvisioningApi;

public sealed class Installation
{
    public required string InstallationId { get; init; }
    public required string TenantId { get; init; }
    public required string Hostname { get; init; }
    public required string TunnelId { get; init; }
    public required string ApiKey { get; init; }
    public string TunnelToken { get; set; } = "";
    public bool Revoked { get; set; }
    public int Heartbeats { get; set; }
    public JsonElement? LastHeartbeat { get; set; }
}

public sealed class ProvisioningApiServer : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, Installation> _installations = new(StringComparer.Ordinal);
    private readonly string _clientSecret;
    private readonly string _baseDomain;
    private WebApplication _app = null!;

    private ProvisioningApiServer(string clientSecret, string baseDomain)
        => (_clientSecret, _baseDomain) = (clientSecret, baseDomain);

    public string BaseUrl { get; private set; } = "";

    public Installation? Find(string installationId) => _installations.GetValueOrDefault(installationId);

    public static async Task<ProvisioningApiServer> StartAsync(string url = "http://127.0.0.1:0",
        string clientSecret = "stub-client-secret", string baseDomain = "patron.example")
    {
        var server = new ProvisioningApiServer(clientSecret, baseDomain);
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

    private void Map(WebApplication app)
    {
        app.MapPost("/api/v1/patron/installations/provision", (HttpContext http, JsonElement body) =>
        {
            if (http.Request.Headers["X-Provisioning-Client-Secret"].ToString() != _clientSecret)
                return Results.Json(new { code = "PROVISIONING_UNAUTHORIZED", message = "İstemci sırrı geçersiz." }, statusCode: 401);
            var id = body.GetProperty("InstallationId").GetString()!;
            var needsToken = body.TryGetProperty("NeedsTunnelToken", out var n) && n.GetBoolean();
            var known = _installations.TryGetValue(id, out var inst);
            if (known && inst!.Revoked)
                return Results.Json(new { code = "INSTALLATION_REVOKED", message = "Kurulum iptal edilmiş." }, statusCode: 409);
            if (!known)
            {
                var tunnelId = Guid.NewGuid().ToString();
                inst = new Installation
                {
                    InstallationId = id, TenantId = body.GetProperty("TenantId").GetString() ?? "",
                    Hostname = $"{Slug(body.GetProperty("StoreName").GetString(), id)}.{_baseDomain}",
                    TunnelId = tunnelId, ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
                };
                _installations[id] = inst;
            }
            if (!known || needsToken)
                inst!.TunnelToken = NewTunnelToken(inst.TunnelId);
            var already = known && !needsToken;
            return Results.Ok(new
            {
                inst!.InstallationId, inst.Hostname, inst.TunnelId,
                TunnelToken = already ? "(redacted)" : inst.TunnelToken,
                InstallationApiKey = already ? "(redacted)" : inst.ApiKey,
                AlreadyProvisioned = already,
            });
        });

        app.MapPost("/api/v1/patron/installations/{id}/heartbeat", (string id, HttpContext http, JsonElement body) =>
        {
            var inst = Authorized(id, http);
            if (inst is null) return Results.Unauthorized();
            inst.Heartbeats++;
            inst.LastHeartbeat = body.Clone();
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/v1/patron/installations/{id}/rotate-token", (string id, HttpContext http) =>
        {
            var inst = Authorized(id, http);
            if (inst is null) return Results.Unauthorized();
            inst.TunnelToken = NewTunnelToken(inst.TunnelId);
            return Results.Ok(new { tunnelToken = inst.TunnelToken });
        });

        app.MapPost("/api/v1/patron/installations/{id}/revoke", (string id, HttpContext http) =>
        {
            var inst = Authorized(id, http);
            if (inst is null) return Results.Unauthorized();
            inst.Revoked = true;
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/stub/installations/{id}", (string id) =>
            Find(id) is { } inst ? Results.Ok(inst) : Results.NotFound());
    }

    /// <summary>The installation whose API key the request carries, unless it is revoked.</summary>
    private Installation? Authorized(string id, HttpContext http) =>
        _installations.TryGetValue(id, out var inst) && !inst.Revoked
        && http.Request.Headers.Authorization.ToString() == "Bearer " + inst.ApiKey
            ? inst
            : null;

    /// <summary>
    /// The account tag is the fixed "stub-account" and the tunnel ID is a fresh GUID that no
    /// Cloudflare account holds. cloudflared can read a token made this way but cannot bring up a
    /// tunnel with it.
    /// </summary>
    private static string NewTunnelToken(string tunnelId) => Convert.ToBase64String(Encoding.UTF8.GetBytes(
        JsonSerializer.Serialize(new { a = "stub-account", t = tunnelId, s = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) })));

    private static string Slug(string? storeName, string id)
    {
        var slug = new string((storeName ?? "").ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        return slug.Length > 0 ? slug : "magaza-" + id[^6..].ToLowerInvariant();
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
