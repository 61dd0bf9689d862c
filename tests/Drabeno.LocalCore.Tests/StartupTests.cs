/*
 * Starts LocalCoreHost against SQLite, or against PostgreSQL when a test database is configured,
 * and checks the StartupPhase that StartedAsync reports along with what migration and license
 * setup left in the database. Two tests force startup to fail, one through a pre-existing table
 * and one through a provider mismatch. They check that the host reaches Fatal, records a reason in
 * DegradedModeState and keeps serving HTTP. AssertMigratedWithTrialAsync is the shared check for a
 * successful start on either provider.
 */
using System.Net;
using Dapper;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests;

/// <summary>PostgreSQL tests run only when DRABENO_TEST_PG holds a connection string to an empty database.</summary>
public sealed class PostgresFactAttribute : FactAttribute
{
    public PostgresFactAttribute()
    {
        // Setting Skip in the constructor makes xUnit skip every test carrying this attribute when
        // the variable is missing, empty or only whitespace, instead of letting those tests fail
        // to connect.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DRABENO_TEST_PG")))
            Skip = "DRABENO_TEST_PG is not set";
    }
}

public sealed class StartupTests
{
    [Fact]
    public async Task Fresh_start_on_sqlite_migrates_creates_the_trial_and_is_ready()
    {
        using var host = new LocalCoreHost();
        var state = await host.StartedAsync();

        Assert.Equal(StartupPhase.Ready, state.Phase);
        Assert.True(File.Exists(Path.Combine(host.DataDir, "Data", "drabeno.db")));
        await AssertMigratedWithTrialAsync(host);
    }

    [PostgresFact]
    public async Task Fresh_start_on_postgres_migrates_creates_the_trial_and_is_ready()
    {
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Database:Provider"] = "Postgres",
            ["Database:ConnectionString"] = Environment.GetEnvironmentVariable("DRABENO_TEST_PG")!,
        });
        var state = await host.StartedAsync();

        Assert.Equal(StartupPhase.Ready, state.Phase);
        await AssertMigratedWithTrialAsync(host);
    }

    [Fact]
    public async Task A_failing_migration_leaves_the_service_up_in_maintenance_mode_with_the_reason()
    {
        // A database someone already used without the migration ledger: 0001_initial cannot create tenants.
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        // SqliteConnection creates the database file but not its folder, so the Data folder is
        // made first, at the same Data/drabeno.db location the SQLite test finds under the host's
        // DataDir.
        Directory.CreateDirectory(Path.Combine(dataDir, "Data"));
        // The connection is disposed before the host is built, so all that remains is a database
        // file that already has a tenants table.
        using (var conn = new SqliteConnection("Data Source=" + Path.Combine(dataDir, "Data", "drabeno.db")))
        {
            conn.Open();
            conn.Execute("CREATE TABLE tenants (id TEXT PRIMARY KEY)");
        }

        using var host = new LocalCoreHost(dataDir);
        var state = await host.StartedAsync();
        var degraded = host.Services.GetRequiredService<DegradedModeState>();

        Assert.Equal(StartupPhase.Fatal, state.Phase);
        Assert.True(degraded.IsDegraded);
        Assert.Contains("0001_initial", degraded.Reason);
        Assert.Contains("0001_initial", state.Detail);
        // The host still answers requests.
        var response = await host.CreateClient().GetAsync("/license/purchase/offers");
        // Getting 401 for an unauthenticated call, rather than a server error, shows the request
        // pipeline still runs while startup is Fatal.
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task A_postgres_marker_with_sqlite_resolved_starts_in_maintenance_mode_without_touching_sqlite()
    {
        // Only the LocalDb provider marker is set to Postgres; the Database settings are left
        // alone, and startup must stop on the mismatch.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["LocalDb:Provider"] = "Postgres",
        });
        var state = await host.StartedAsync();

        Assert.Equal(StartupPhase.Fatal, state.Phase);
        Assert.Contains("PostgreSQL", host.Services.GetRequiredService<DegradedModeState>().Reason);
        // The absence of drabeno.db shows the mismatch was caught before anything was written to
        // SQLite.
        Assert.False(File.Exists(Path.Combine(host.DataDir, "Data", "drabeno.db")));
    }

    private static async Task AssertMigratedWithTrialAsync(LocalCoreHost host)
    {
        using var conn = host.OpenDb();
        // Each check expects exactly one row, so a migration recorded twice or a trial started
        // twice also fails the test.
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM schema_migrations WHERE version='0001_initial'"));
        var status = await conn.ExecuteScalarAsync<string>("SELECT status FROM local_license_state");
        Assert.Equal("TRIAL", status);
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM license_events WHERE event_type='TrialStarted'"));
    }
}
