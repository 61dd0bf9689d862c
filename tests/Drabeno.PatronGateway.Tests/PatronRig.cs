extern alias gateway;
extern alias provisioning;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ProvisioningApiServer = provisioning::Drabeno.Stubs.ProvisioningApi.ProvisioningApiServer;

namespace Drabeno.PatronGateway.Tests;

/// <summary>
/// 026 on a temp data folder with Patron enabled by the technician, the gateway (its own Program) pointed by
/// LocalCore:BaseUrl at a loopback relay into 026's test server, and the Provisioning API stand-in. The agent runs as
/// its own process with the same Patron data folder and key file.
/// </summary>
public sealed class PatronRig : IAsyncDisposable
{
    public const string PatronEmail = "patron@denizmarket.com";
    public const string PatronPassword = "Gecici-2024";

    /// <summary>One key file per test process: the key source keeps the first key it reads.</summary>
    private static readonly Lazy<string> KeyFile = new(() =>
    {
        var path = Path.Combine(Path.GetTempPath(), "drabeno-patron-key-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(path, System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        return path;
    });

    /// <summary>The agent from its own build folder (beside the test's, the test's ASP.NET framework would be missing
    /// to it).</summary>
    private static readonly Lazy<string> AgentPath = new(() =>
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Drabeno.slnx"))) root = root.Parent!;
        var build = Path.GetRelativePath(Path.Combine(root.FullName, "tests", "Drabeno.PatronGateway.Tests"), AppContext.BaseDirectory);
        return Path.Combine(root.FullName, "002_DrabenoPatronAgent", build, "Drabeno.PatronAgent");
    });

    private WebApplication _relay = null!;
    private readonly List<Process> _agents = [];

    public LocalCoreHost LocalCore { get; private set; } = null!;
    public HttpClient Technician { get; private set; } = null!;
    public string ServiceSecret { get; private set; } = "";
    public string PatronDataDir { get; } = Path.Combine(Path.GetTempPath(), "drabeno-patron-" + Guid.NewGuid().ToString("N"));
    public string CloudflaredDir { get; } = Path.Combine(Path.GetTempPath(), "drabeno-cloudflared-" + Guid.NewGuid().ToString("N"));
    public string RelayUrl { get; private set; } = "";
    public WebApplicationFactory<gateway::Program> Gateway { get; private set; } = null!;
    public ProvisioningApiServer Provisioning { get; private set; } = null!;

    public static async Task<PatronRig> StartAsync(IDictionary<string, string>? settings = null)
    {
        var rig = new PatronRig();
        rig.Provisioning = await ProvisioningApiServer.StartAsync();
        var all = new Dictionary<string, string>(settings ?? new Dictionary<string, string>())
        {
            ["DRABENO_PATRON_DATA_DIR"] = rig.PatronDataDir,
            ["DRABENO_SECRET_KEY_FILE"] = KeyFile.Value,
            ["Patron:Provisioning:ApiBaseUrl"] = rig.Provisioning.BaseUrl,
            ["Patron:Provisioning:ClientSecret"] = "stub-client-secret",
        };
        rig.LocalCore = new LocalCoreHost(settings: all);
        rig.Technician = await FirstSetup.SignedInAsync(rig.LocalCore);
        var enable = await rig.Technician.PostAsJsonAsync("/technical/patron/installation/enable",
            new { storeName = "Deniz Market", patronEmail = PatronEmail, temporaryPassword = PatronPassword });
        Assert.True(enable.IsSuccessStatusCode, await enable.Content.ReadAsStringAsync());
        rig.ServiceSecret = (await enable.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("serviceSecret").GetString()!;

        rig._relay = await StartRelayAsync(rig.LocalCore.Server.CreateHandler());
        rig.RelayUrl = rig._relay.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        rig.Gateway = new WebApplicationFactory<gateway::Program>()
            .WithWebHostBuilder(b => b.UseSetting("LocalCore:BaseUrl", rig.RelayUrl));
        return rig;
    }

    /// <summary>A loopback listener that hands every request on to 026's test server, so the gateway and the
    /// agent reach 026 by URL (026 itself would bind its fixed ports).</summary>
    private static async Task<WebApplication> StartRelayAsync(HttpMessageHandler localCore)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        var client = new HttpClient(localCore) { BaseAddress = new Uri("http://localhost") };
        app.Run(async http =>
        {
            using var request = new HttpRequestMessage(new HttpMethod(http.Request.Method), http.Request.Path + http.Request.QueryString);
            var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            if (body.Length > 0) request.Content = new ByteArrayContent(body.ToArray());
            foreach (var header in http.Request.Headers)
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            using var response = await client.SendAsync(request);
            http.Response.StatusCode = (int)response.StatusCode;
            foreach (var header in response.Headers.Concat(response.Content.Headers))
                http.Response.Headers[header.Key] = header.Value.ToArray();
            http.Response.Headers.Remove("Transfer-Encoding");
            await response.Content.CopyToAsync(http.Response.Body);
        });
        await app.StartAsync();
        return app;
    }

    /// <summary>Provisioning through 026's technician route (the Provisioning API stand-in issues hostname,
    /// tunnel token and API key; 026 writes them to the Patron data folder). Returns the installation id.</summary>
    public async Task<string> ProvisionAsync()
    {
        var provision = await Technician.PostAsJsonAsync("/technical/patron/installation/provision",
            new { storeName = "Deniz Market", storeSlug = "denizmarket" });
        Assert.True(provision.IsSuccessStatusCode, await provision.Content.ReadAsStringAsync());
        var info = await Technician.GetFromJsonAsync<JsonElement>("/technical/patron/installation");
        return info.GetProperty("installationId").GetString()!;
    }

    /// <summary>The agent program (its own process), with a verb or as the worker.</summary>
    public Process StartAgent(params string[] args)
    {
        var start = new ProcessStartInfo(AgentPath.Value, args)
        {
            Environment =
            {
                ["DRABENO_PATRON_DATA_DIR"] = PatronDataDir,
                ["DRABENO_SECRET_KEY_FILE"] = KeyFile.Value,
                ["LocalCore__BaseUrl"] = RelayUrl,
                ["Agent__IntervalSeconds"] = "1",
                ["Cloudflared__Path"] = Path.Combine(AppContext.BaseDirectory, "cloudflared"),
                ["DRABENO_CLOUDFLARED_STUB_DIR"] = CloudflaredDir,
            },
        };
        var process = Process.Start(start)!;
        _agents.Add(process);
        return process;
    }

    /// <summary>Runs an agent verb to its end and returns its exit code.</summary>
    public async Task<int> RunAgentAsync(string verb)
    {
        using var process = StartAgent(verb);
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        return process.ExitCode;
    }

    /// <summary>The owner's login through the gateway; returns the CSRF token from its cookie.</summary>
    public static async Task<string> LoginAsync(HttpClient gateway, string password = PatronPassword)
    {
        var login = await gateway.PostAsJsonAsync("/api/patron/auth/login", new { email = PatronEmail, password, deviceId = "telefon-1", deviceLabel = "Telefon" });
        Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
        return Csrf(login);
    }

    public static string Csrf(HttpResponseMessage response) =>
        response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0])
            .First(c => c.StartsWith("drabeno_patron_csrf=", StringComparison.Ordinal))["drabeno_patron_csrf=".Length..];

    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        for (var i = 0; i < 150 && !done(value); i++)
        {
            await Task.Delay(200);
            value = await read();
        }
        return value;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var agent in _agents)
        {
            try { if (!agent.HasExited) agent.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            agent.Dispose();
        }
        Gateway?.Dispose();
        if (_relay is not null) await _relay.DisposeAsync();
        LocalCore?.Dispose();
        if (Provisioning is not null) await Provisioning.DisposeAsync();
    }
}
