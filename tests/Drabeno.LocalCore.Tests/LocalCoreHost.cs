using System.Data;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Drabeno.LocalCore.Tests;

/// <summary>
/// LocalCore's own Program on a temporary data folder. Settings reach Program as environment
/// variables because Program reads its configuration before the host is built.
/// </summary>
public sealed class LocalCoreHost : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> _previous = new();

    public LocalCoreHost(string? dataDir = null, IDictionary<string, string>? settings = null)
    {
        DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        Set("DRABENO_DATA_DIR", DataDir);
        // Configuration files are watched by polling: each host's inotify watchers would otherwise
        // count against the machine's small per-user limit.
        Set("DOTNET_USE_POLLING_FILE_WATCHER", "true");
        foreach (var (key, value) in settings ?? new Dictionary<string, string>())
            Set(key.Replace(":", "__"), value);
    }

    public string DataDir { get; }

    private void Set(string name, string value)
    {
        _previous.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Testing");

    /// <summary>Waits until the background start sequence has finished (Ready or Fatal).</summary>
    public Task<StartupState> StartedAsync()
    {
        _ = Server;
        return Tenancy.TestSupport.StartedAsync(Services);
    }

    public IDbConnection OpenDb() => OpenDb(this);

    /// <summary>An open connection to the database of <paramref name="app"/>, this host or one made from it with WithWebHostBuilder.</summary>
    public static IDbConnection OpenDb(WebApplicationFactory<Program> app)
    {
        var conn = app.Services.GetRequiredService<IDbConnectionFactory>().Create();
        conn.Open();
        return conn;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        foreach (var (name, value) in _previous)
            Environment.SetEnvironmentVariable(name, value);
    }
}
