/*
 * Tests the technician routes of LocalCore: weighted barcode profiles and the normal prefix, the
 * backup schedule, the database link outage log, the PostgreSQL provisioning plan and the event
 * queue depth. The PostgreSQL cases run against a throwaway database whose settings configure the
 * host. They require the Ready startup phase before signing in. The outage case swaps the network
 * probe for SwitchableProbe so the test decides what the monitor sees, and then drives the
 * monitor's checks by hand.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Tenancy;

public sealed class TechnicalTests
{
    [Fact]
    public async Task Weighted_barcode_profiles_are_saved_and_a_clashing_prefix_is_refused()
    {
        using var host = new LocalCoreHost();
        await host.StartedAsync();
        var client = (await TestSupport.SignInAsync(host)).Client;
        // Every profile is a 13-digit code with the PLU at start 2, length 5, and the value at
        // start 7, length 5, read with 3 decimals; only the id, the prefixes and the meaning of
        // the value vary.
        object Profile(string id, string[] prefixes, string value) => new
        {
            id, name = id, prefixes, totalLength = 13, pluField = new { start = 2, length = 5, decimals = 0 },
            valueField = new { start = 7, length = 5, decimals = 3 }, embeddedValue = value, checkDigit = true, ignorePositions = (int[]?)null,
        };

        var saved = await client.PutAsJsonAsync("/technical/barcode-profile-settings/weighted-profiles",
            new { profiles = new[] { Profile("kasap", ["27", "28"], "weight") } });
        // This is expected to be refused because prefix 2 is the start of 29, so a code beginning
        // 29 would match both profiles.
        var clash = await client.PutAsJsonAsync("/technical/barcode-profile-settings/weighted-profiles",
            new { profiles = new[] { Profile("manav", ["2"], "weight"), Profile("fiyat", ["29"], "price") } });
        // 27 is already a weighted prefix, so it cannot also be the normal prefix.
        var clashingNormal = await client.PutAsJsonAsync("/technical/barcode-profile-settings/normal-prefix", new { prefix = "27" });
        var normal = await client.PutAsJsonAsync("/technical/barcode-profile-settings/normal-prefix", new { prefix = "868" });
        var settings = await client.GetFromJsonAsync<JsonElement>("/technical/barcode-profile-settings");

        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, clash.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, clashingNormal.StatusCode);
        Assert.Equal(HttpStatusCode.OK, normal.StatusCode);
        Assert.Equal("868", settings.GetProperty("normalPrefix").GetString());
        // The refused request left the first saved list in place: one profile with prefixes 27 and
        // 28.
        var profile = Assert.Single(settings.GetProperty("weightedProfiles").EnumerateArray());
        Assert.Equal(["27", "28"], profile.GetProperty("prefixes").EnumerateArray().Select(p => p.GetString()));
    }

    [PostgresFact]
    public async Task The_backup_schedule_is_set_and_a_backup_is_taken_on_postgres()
    {
        using var database = new TestSupport.PostgresDatabase();
        using var host = new LocalCoreHost(settings: database.Settings());
        Assert.Equal(StartupPhase.Ready, (await host.StartedAsync()).Phase);
        var client = (await TestSupport.SignInAsync(host)).Client;
        var folder = Path.Combine(host.DataDir, "yedekler");

        // Sets a six-hour schedule into a folder under the host's data folder; run-now then takes
        // a backup at once instead of waiting for the interval.
        var schedule = await client.PutAsJsonAsync("/technical/backup-schedule", new { enabled = true, targetDirectory = folder, intervalHours = 6 });
        var run = await client.PostAsync("/technical/backup-schedule/run-now", null);
        var state = await client.GetFromJsonAsync<JsonElement>("/technical/backup-schedule");

        Assert.Equal(HttpStatusCode.OK, schedule.StatusCode);
        Assert.Equal(HttpStatusCode.OK, run.StatusCode);
        var fileName = (await run.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("fileName").GetString()!;
        // The backup file named in the answer must exist in the target folder and be non-empty.
        Assert.True(new FileInfo(Path.Combine(folder, fileName)).Length > 0);
        Assert.True(state.GetProperty("enabled").GetBoolean());
        Assert.Equal(6, state.GetProperty("intervalHours").GetInt32());
        Assert.True(state.GetProperty("lastRunSucceeded").GetBoolean());
        Assert.Equal(fileName, state.GetProperty("lastRunFileName").GetString());
    }

    [PostgresFact]
    public async Task A_database_link_outage_is_recorded_and_listed()
    {
        using var database = new TestSupport.PostgresDatabase();
        var probe = new SwitchableProbe();
        using var host = new LocalCoreHost(settings: database.Settings());
        // The switchable probe is registered over the app's own INetworkProbe, so every TCP check
        // the monitor makes returns whatever the test last set.
        using var app = host.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<INetworkProbe>(probe)));
        await TestSupport.StartedAsync(app.Services);
        var client = (await TestSupport.SignInAsync(app)).Client;
        var monitor = app.Services.GetRequiredService<DatabaseLinkMonitor>();

        // A diagnosis is cached for three seconds, so each state change waits that out.
        probe.Tcp = TcpProbeResult.Refused;
        // Waiting 3.2 seconds clears the three-second cache, so the check that follows sees the
        // refused state.
        await Task.Delay(DatabaseLinkMonitorCache);
        await monitor.CheckAsync(CancellationToken.None);
        probe.Tcp = TcpProbeResult.Open;
        await Task.Delay(DatabaseLinkMonitorCache);
        // The second check sees the link open again, which closes the outage.
        await monitor.CheckAsync(CancellationToken.None);
        var outages = await client.GetFromJsonAsync<JsonElement>("/technical/network-outages");

        Assert.True(outages.GetProperty("applicable").GetBoolean());
        Assert.False(outages.GetProperty("ongoing").GetBoolean());
        // One refused check followed by one open check gives exactly one outage, already closed,
        // in the seven-day count.
        Assert.Equal(1, outages.GetProperty("count7d").GetInt32());
        var outage = Assert.Single(outages.GetProperty("outages").EnumerateArray());
        Assert.Equal("database_service_down", outage.GetProperty("cause").GetString());
    }

    [PostgresFact]
    public async Task The_provisioning_plan_reports_a_bundled_script_newer_on_the_server()
    {
        using var database = new TestSupport.PostgresDatabase();
        using var host = new LocalCoreHost(settings: database.Settings());
        // A local cluster is recognised by its pg_hba.conf under the data folder.
        Directory.CreateDirectory(Path.Combine(host.DataDir, "Postgres", "data"));
        await File.WriteAllTextAsync(Path.Combine(host.DataDir, "Postgres", "data", "pg_hba.conf"), "");
        Assert.Equal(StartupPhase.Ready, (await host.StartedAsync()).Phase);
        var provisioning = host.Services.GetRequiredService<PgServerProvisioningService>();
        // Waits until the provisioning service has settled on a role before the plan is run.
        await TestSupport.EventuallyAsync(() => Task.FromResult(provisioning.Current), s => s.Role != "unknown");
        var client = (await TestSupport.SignInAsync(host)).Client;
        using (var conn = host.OpenDb())
        {
            // Records the bundled script as applied by a much higher app version with a different
            // hash. The upsert makes this hold whether or not startup already wrote a row for that
            // script.
            await conn.ExecuteAsync("""
                INSERT INTO pg_provisioning_state (script, sha256, app_version, applied_by, applied_at)
                VALUES ('0001_flag_casts.sql', 'ffff', '99.0.0', 'ana-kasa', '2026-12-01T00:00:00Z')
                ON CONFLICT (script) DO UPDATE SET sha256=EXCLUDED.sha256, app_version=EXCLUDED.app_version
                """);
        }

        var plan = await (await client.PostAsync("/technical/pg-provisioning/run", null)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal("server", plan.GetProperty("role").GetString());
        // Both the plan and its only script report newer_on_server, and the recorded app version
        // is echoed back.
        Assert.Equal("newer_on_server", plan.GetProperty("state").GetString());
        var script = Assert.Single(plan.GetProperty("scripts").EnumerateArray());
        Assert.Equal("0001_flag_casts.sql", script.GetProperty("script").GetString());
        Assert.Equal("newer_on_server", script.GetProperty("status").GetString());
        Assert.Equal("99.0.0", script.GetProperty("appliedAppVersion").GetString());
    }

    /// <summary>
    /// Slightly longer than the three-second diagnosis cache, so each wait is sure to outlast it.
    /// </summary>
    private static readonly TimeSpan DatabaseLinkMonitorCache = TimeSpan.FromSeconds(3.2);

    /// <summary>
    /// A probe whose adapter, gateway and ping answers never change; only its TCP result is
    /// switched by the test.
    /// </summary>
    private sealed class SwitchableProbe : INetworkProbe
    {
        /// <summary>
        /// The field is volatile because the test writes it while the monitor reads it, possibly on
        /// another thread.
        /// </summary>
        public volatile TcpProbeResult Tcp = TcpProbeResult.Open;

        public bool AnyAdapterUp() => true;

        public string? DefaultGateway() => null;

        public Task<bool> PingAsync(string host, TimeSpan timeout, CancellationToken ct) => Task.FromResult(true);

        public Task<TcpProbeResult> TcpConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct) => Task.FromResult(Tcp);
    }

    [Fact]
    public async Task The_technical_info_reports_the_events_waiting_for_the_cloud_as_its_queue_depth()
    {
        using var host = new LocalCoreHost();
        var client = await Start.FirstSetup.SignedInAsync(host);
        using (var conn = host.OpenDb())
        {
            // The events first setup queued count as sent; one sale event waits.
            await conn.ExecuteAsync("UPDATE outbox_events SET status='Sent'");
            // One Pending row is copied from each terminal row, so the expected depth of 1 relies
            // on there being exactly one terminal.
            await conn.ExecuteAsync("""
                INSERT INTO outbox_events (id, seq, tenant_id, branch_id, terminal_id, aggregate_type, aggregate_id, event_type, schema_version,
                                           payload_json, status, occurred_at, created_at)
                SELECT 'E1', 100000, tenant_id, branch_id, id, 'Sale', 'S1', 'SaleCompleted', 1, '{}', 'Pending', @Now, @Now FROM terminals
                """, new { Now = DateTimeOffset.UtcNow });
        }

        var info = await client.GetFromJsonAsync<JsonElement>("/technical/info");

        Assert.Equal(1L, info.GetProperty("eventQueueDepth").GetInt64());
    }
}
