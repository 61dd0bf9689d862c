/*
 * Hosts the client agent as a Windows service that serves HTTP on the loopback interface only,
 * keeping its state in a data directory resolved from the command-line arguments. Configuration, a
 * secret protector and the upstream services are registered as singletons, then device CORS,
 * authentication and authorization run ahead of the mapped device and agent endpoints.
 */
using Drabeno.ClientAgent;
using Drabeno.ClientAgent.Devices;
using Microsoft.Extensions.Hosting.WindowsServices;

var dataDir = AgentPaths.ResolveDataDirectory(args);
// Created before the builder, which uses this folder as its content root.
Directory.CreateDirectory(dataDir);

var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = dataDir,
});

// Read from the binary's folder rather than the data directory, and skipped if absent.
builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true);

// ── Çalışma modu: terminal binary'si kurulu hizmet olarak çalışır ──────────
builder.Host.UseWindowsService(options =>
{
    options.ServiceName = "DrabenoClientAgent";
});

// 127.0.0.1 loopback HTTP
int listenPort = builder.Configuration.GetValue("ClientAgent:Port", 5170);
builder.WebHost.ConfigureKestrel(options =>
{
    options.Listen(System.Net.IPAddress.Loopback, listenPort);
    // Request bodies above 64 MiB (67,108,864 bytes) are rejected.
    options.Limits.MaxRequestBodySize = 64L * 1024 * 1024;
});

builder.Logging.SetMinimumLevel(LogLevel.Information);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

if (!OperatingSystem.IsWindows())
{
    // Sır koruma (DPAPI) yalnız Windows.
    throw new PlatformNotSupportedException("Client ajanı yalnız Windows'ta çalışır (cihaz sırrı DPAPI ile korunur).");
}

ISecretProtector protector = new DpapiSecretProtector();

builder.Services.AddSingleton(new AgentConfigStore(dataDir, protector));
builder.Services.AddSingleton(sp =>
{
    var store = sp.GetRequiredService<AgentConfigStore>();
    // The certificate check fails while no configuration is stored, so no upstream peer is
    // accepted until one exists.
    return new UpstreamConnection(seen =>
    {
        var current = store.Current;
        return current != null
               && UpstreamConnection.FingerprintEquals(current.CertSha256, seen);
    });
});
builder.Services.AddSingleton<UpstreamForwarder>();
builder.Services.AddSingleton<PairingService>();
builder.Services.AddLocalDevices(builder.Configuration);

var app = builder.Build();

app.UseLocalDeviceCors();
app.UseAuthentication();
app.UseAuthorization();
app.MapLocalDevices();
app.MapClientAgent();

app.Run();
