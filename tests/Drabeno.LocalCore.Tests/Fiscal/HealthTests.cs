/*
 * Probes the /health/ready and /health/live routes. On a fresh SQLite start, readiness reports
 * database, schema and fiscal entries. When the first migration fails, startup ends in the Fatal
 * phase and readiness answers 503, while liveness stays 200 in both cases.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Tests.Fiscal;

/// <summary>Health probes through the program's own routes.</summary>
public sealed class HealthTests
{
    /// <summary>
    /// StartedAsync must report the Ready phase before the probes are read. Liveness is checked
    /// last, on a separate client.
    /// </summary>
    [Fact]
    public async Task A_fresh_start_on_sqlite_answers_ready_with_its_checks()
    {
        using var host = new LocalCoreHost();
        Assert.Equal(StartupPhase.Ready, (await host.StartedAsync()).Phase);

        var response = await host.CreateClient().GetAsync("/health/ready");
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal("ok", body.GetProperty("database").GetString());
        Assert.Equal("ok", body.GetProperty("schema").GetString());
        Assert.True(body.TryGetProperty("fiscal", out _), body.ToString());
        Assert.Equal(HttpStatusCode.OK, (await host.CreateClient().GetAsync("/health/live")).StatusCode);
    }

    [Fact]
    public async Task A_failing_migration_is_reported_as_maintenance_on_the_readiness_probe()
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dataDir, "Data"));
        // Before the host starts, drabeno.db is created under Data with a bare tenants table. The
        // first migration then fails, and its name, 0001_initial, shows up in the readiness body.
        using (var conn = new SqliteConnection("Data Source=" + Path.Combine(dataDir, "Data", "drabeno.db")))
        {
            conn.Open();
            conn.Execute("CREATE TABLE tenants (id TEXT PRIMARY KEY)");
        }

        using var host = new LocalCoreHost(dataDir);
        // The host still starts and serves HTTP in the Fatal phase. That is why both probes can be
        // reached below.
        Assert.Equal(StartupPhase.Fatal, (await host.StartedAsync()).Phase);
        var response = await host.CreateClient().GetAsync("/health/ready");
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("fatal", body.GetProperty("phase").GetString());
        Assert.Contains("0001_initial", body.GetProperty("migration").GetString());
        Assert.Equal(HttpStatusCode.OK, (await host.CreateClient().GetAsync("/health/live")).StatusCode);
    }
}
