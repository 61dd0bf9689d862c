using System.Linq;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.RongtaSyncAgent;
using AgentConfigureRequest = Drabeno.Drivers.PriceLabelScale.RongtaRls1000.AgentConfigureRequest;
using AgentConfigureResponse = Drabeno.Drivers.PriceLabelScale.RongtaRls1000.AgentConfigureResponse;

// Registers legacy code-page encodings first, so later Encoding.GetEncoding lookups in this
// process can find them.
System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

// The Global\ prefix makes the mutex machine-wide across sessions, so a second copy exits here;
// using var holds the mutex until the program ends after app.Run returns.
using var instanceMutex = new Mutex(true, "Global\\DrabenoRongtaSyncAgent", out var createdNew);
if (!createdNew)
{
    Console.Error.WriteLine("RongtaSyncAgent zaten çalışıyor; ikinci örnek başlatılmadı.");
    return;
}

var builder = WebApplication.CreateBuilder(args);
// Only the first semicolon-separated address passes through ResolveLoopbackUrl, and a non-loopback
// one is replaced, so this setting cannot move the agent off loopback.
var urls = builder.Configuration["urls"] ?? Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
var listenUrl = ResolveLoopbackUrl(urls);
builder.WebHost.UseUrls(listenUrl);

var config = AgentConfig.FromConfiguration(builder.Configuration);
builder.Services.AddSingleton(config);
builder.Services.AddSingleton<IRongtaWindowAutomation, Win32RongtaWindowAutomation>();
builder.Services.AddSingleton<RongtaFileWriter>();
builder.Services.AddSingleton<RongtaProcessManager>();
builder.Services.AddSingleton<AgentJobStore>();
builder.Services.AddSingleton<IBilkurStatusSource, Win32BilkurStatusSource>();
builder.Services.AddSingleton<BilkurController>();
builder.Services.AddSingleton<RongtaSyncExecutor>();
// Masaüstü programların yerine stubs/RongtaDesktop (Windows dışında geliştirme/test): Agent:Desktop=StandIn.
if (string.Equals(builder.Configuration["Agent:Desktop"], "StandIn", StringComparison.OrdinalIgnoreCase))
{
    builder.Services.AddSingleton<Drabeno.Stubs.RongtaDesktop.RongtaDesktopStandIn>();
    builder.Services.AddSingleton<IRongtaWindowAutomation>(sp => sp.GetRequiredService<Drabeno.Stubs.RongtaDesktop.RongtaDesktopStandIn>());
    builder.Services.AddSingleton<IBilkurStatusSource>(sp => sp.GetRequiredService<Drabeno.Stubs.RongtaDesktop.RongtaDesktopStandIn>());
}

var app = builder.Build();
var logger = app.Services.GetRequiredService<ILogger<Program>>();

if (!OperatingSystem.IsWindows())
{
    logger.LogWarning("RongtaSyncAgent Windows dışı bir platformda çalışıyor; UI automation kullanılamaz (yalnızca geliştirme).");
}

if (string.IsNullOrEmpty(config.Token))
{
    logger.LogWarning("RONGTA_AGENT_TOKEN ayarlı değil; agent yalnızca loopback güvenine dayanıyor. Üretimde token ayarlayın (spec §18).");
}
logger.LogInformation("RongtaSyncAgent dinliyor: {Url} (windowClass={Class})", listenUrl, config.WindowClass);

// Token zorunluluğu: sync/bilkur yolları X-Agent-Token ister.
app.Use(async (context, next) =>
{
    // StartsWithSegments matches /sync and /sync/... but not /syncx, so GET /sync/{jobId} is
    // protected too, while /health, /version and /info stay open.
    if (context.Request.Path.StartsWithSegments("/sync") || context.Request.Path.StartsWithSegments("/bilkur"))
    {
        // With no token configured the check is skipped entirely, and protected paths rely on
        // loopback alone.
        if (!string.IsNullOrEmpty(config.Token))
        {
            var provided = context.Request.Headers["X-Agent-Token"].ToString();
            // The comparison is ordinal and case-sensitive; a missing header gives an empty string
            // and fails.
            if (!string.Equals(provided, config.Token, StringComparison.Ordinal))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { success = false, errorCode = "RONGTA_UNAUTHORIZED" });
                return;
            }
        }
    }

    await next();
});

var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";

app.MapGet("/health", (RongtaProcessManager pm, BilkurController bilkur) =>
{
    var running = SafeIsRunning(pm);
    return Results.Ok(new
    {
        status = "ok",
        rongtaRunning = running,
        agentVersion = version,
        bilkurRunning = bilkur.IsRunning(),
        bilkurLastReloadAt = bilkur.LastReloadAtUtc?.ToString("O"),
    });
});

app.MapGet("/version", () => Results.Ok(new { agentVersion = version, contractVersion = 1 }));

app.MapGet("/info", (RongtaProcessManager pm, BilkurController bilkur) =>
    Results.Ok(new { agentVersion = version, contractVersion = 1, rongtaRunning = SafeIsRunning(pm), bilkurRunning = bilkur.IsRunning() }));

// BILKUR DisVeri.ini (terazi Device Manager ağ alanları) API üzerinden ayarlanır — el ile dosya düzenleme yok.
app.MapPost("/bilkur/configure", async (AgentConfigureRequest request, BilkurController bilkur, CancellationToken ct) =>
{
    byte[] bytes;
    // A null field becomes an empty string, which decodes to zero bytes and goes on to
    // WriteDisVeriIniAsync; only malformed base64 stops here.
    try { bytes = Convert.FromBase64String(request.DisVeriIniBase64 ?? string.Empty); }
    catch (FormatException) { return Results.Ok(new AgentConfigureResponse(false, "RONGTA_INVALID_REQUEST", "DisVeri.ini içeriği geçersiz.", null)); }
    var (written, err, installationPath) = await bilkur.WriteDisVeriIniAsync(request.InstallationPath, bytes, ct);
    // Failures still return HTTP 200, with success false and an error code in the body.
    return Results.Ok(written
        ? new AgentConfigureResponse(true, null, null, installationPath)
        : new AgentConfigureResponse(false, err, "DisVeri.ini yazılamadı.", null));
});

// Both sync routes return 200 with whatever ExecuteAsync produces and pass the request's
// cancellation token through.
app.MapPost("/sync/incremental", async (AgentSyncRequest request, RongtaSyncExecutor exec, CancellationToken ct) =>
{
    var result = await exec.ExecuteAsync(request, forceFullSync: false, ct);
    return Results.Ok(result);
});

app.MapPost("/sync/full", async (AgentSyncRequest request, RongtaSyncExecutor exec, CancellationToken ct) =>
{
    var result = await exec.ExecuteAsync(request, forceFullSync: true, ct);
    return Results.Ok(result);
});

app.MapGet("/sync/{jobId}", (string jobId, AgentJobStore jobs) =>
{
    var job = jobs.Get(jobId);
    return job is null ? Results.NotFound(new { error = "RONGTA_JOB_NOT_FOUND" }) : Results.Ok(job);
});

app.Run();

public partial class Program
{
    /// <summary>
    /// Any exception from IsRunning is treated as not running, so /health and /info still answer.
    /// </summary>
    internal static bool SafeIsRunning(RongtaProcessManager pm)
    {
        try { return pm.IsRunning(); }
        catch { return false; }
    }

    /// <summary>Agent daima loopback dinler. İstenen adres loopback değilse 127.0.0.1'e düşülür.</summary>
    internal static string ResolveLoopbackUrl(string? requested)
    {
        // Used when no address is given, when the first entry is not an absolute URI, or when its
        // host is not loopback.
        const string fallback = "http://127.0.0.1:5177";
        if (string.IsNullOrWhiteSpace(requested))
        {
            return fallback;
        }

        var first = requested.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        if (first is null || !Uri.TryCreate(first, UriKind.Absolute, out var uri))
        {
            return fallback;
        }

        var host = uri.Host;
        var isLoopback = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip));
        return isLoopback ? first : fallback;
    }
}
