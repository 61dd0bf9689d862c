/*
 * Shared helpers for the tenancy tests: two bounded pollers, a log reader, a sign-in that writes
 * the setup rows straight into the database and mints a bearer token, and a throwaway PostgreSQL
 * database. Both pollers wait 100 ms between reads and return the last value instead of throwing,
 * so the caller's assertion decides whether the wait failed. SignInAsync needs the host's schema
 * in place, so tests call it after the start sequence has finished. PostgresDatabase creates its
 * database in the constructor and drops it in Dispose, and Settings hands the new connection
 * string to a host's configuration.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Drabeno.LocalCore.Tests.Tenancy;

internal static class TestSupport
{
    /// <summary>Waits for the start sequence of a derived factory (Ready or Fatal).</summary>
    public static async Task<StartupState> StartedAsync(IServiceProvider services)
    {
        var state = services.GetRequiredService<StartupState>();
        // Allows at most 300 × 100 ms, about 30 seconds; a host still starting after that is
        // returned as it is, so callers must check Phase themselves.
        for (var i = 0; i < 300 && state.Phase is not (StartupPhase.Ready or StartupPhase.Fatal); i++)
            await Task.Delay(100);
        return state;
    }

    /// <summary>Polls until the condition holds or about five seconds pass.</summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        // The first read comes before the loop, so a condition that already holds costs no delay;
        // after 50 retries the value is returned even if done still rejects it.
        for (var i = 0; i < 50 && !done(value); i++)
        {
            await Task.Delay(100);
            value = await read();
        }
        return value;
    }

    /// <summary>The program's own log files, read while Serilog still holds them open.</summary>
    public static string ReadLogs(string dataDir)
    {
        var text = new System.Text.StringBuilder();
        // Subdirectories are searched too, and the texts are joined in enumeration order with no
        // separator between files.
        foreach (var path in Directory.EnumerateFiles(dataDir, "localcore-*.log", SearchOption.AllDirectories))
        {
            // FileShare.ReadWrite lets this open succeed while another handle still has the file
            // open for writing; without it the open fails with a sharing error.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            text.Append(reader.ReadToEnd());
        }
        return text.ToString();
    }

    public sealed record Session(HttpClient Client, string TenantId, string BranchId, string TerminalId, string UserId);

    /// <summary>
    /// A signed-in administrator: the tenant, branch, warehouse, terminal and user rows first setup
    /// writes, and a bearer ticket issued with the program's own BearerToken options, as
    /// /auth/login issues it. (The setup and login routes are not mapped yet.)
    /// </summary>
    public static async Task<Session> SignInAsync(WebApplicationFactory<Program> app)
    {
        var now = DateTimeOffset.UtcNow;
        // The ids are fixed, so a second call against the same database inserts the same ids
        // again.
        var (tenant, branch, warehouse, terminal, user) = ("T0000000000000000000000001", "B0000000000000000000000001",
            "W0000000000000000000000001", "K0000000000000000000000001", "U0000000000000000000000001");
        // The using block closes the connection before the HTTP client is created.
        using (var conn = app.Services.GetRequiredService<IDbConnectionFactory>().Create())
        {
            conn.Open();
            var p = new { tenant, branch, warehouse, terminal, user, now };
            // Rows go in parent-first order (tenant, branch, warehouse and terminal, user, role,
            // user_roles), so every row refers only to ids already written.
            await conn.ExecuteAsync("INSERT INTO tenants (id, name, created_at, updated_at) VALUES (@tenant, 'Deneme Gıda', @now, @now)", p);
            await conn.ExecuteAsync("INSERT INTO branches (id, tenant_id, code, name, created_at, updated_at) VALUES (@branch, @tenant, 'MRK', 'Merkez', @now, @now)", p);
            await conn.ExecuteAsync("INSERT INTO warehouses (id, tenant_id, branch_id, code, name, is_default, created_at, updated_at) VALUES (@warehouse, @tenant, @branch, 'D1', 'Depo', 1, @now, @now)", p);
            await conn.ExecuteAsync("INSERT INTO terminals (id, tenant_id, branch_id, code, name, created_at, updated_at) VALUES (@terminal, @tenant, @branch, 'K1', 'Kasa 1', @now, @now)", p);
            await conn.ExecuteAsync("INSERT INTO users (id, tenant_id, username, full_name, created_at, updated_at) VALUES (@user, @tenant, 'yonetici', 'Yönetici', @now, @now)", p);
            await conn.ExecuteAsync("INSERT INTO roles (id, tenant_id, code, name, created_at, updated_at) VALUES ('R1', @tenant, 'admin', 'Yönetici', @now, @now)", p);
            await conn.ExecuteAsync("INSERT INTO user_roles (user_id, role_id) VALUES (@user, 'R1')", p);
        }
        // The ids in the claims match the rows just inserted, so the ticket and the database
        // describe the same tenant, branch, terminal, warehouse and user.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user), new("tenant_id", tenant), new("branch_id", branch),
            new("terminal_id", terminal), new("warehouse_id", warehouse), new("amr", "pwd"), new("auth_version", "1"),
        };
        // Every name in Permissions.All becomes its own permission claim, so the session holds all
        // of them.
        claims.AddRange(Permissions.All.Select(x => new Claim("permission", x)));
        // The named options for the bearer scheme supply the host's own BearerTokenProtector, so
        // the token made here is one the host can unprotect.
        var options = app.Services.GetRequiredService<IOptionsMonitor<BearerTokenOptions>>().Get(BearerTokenDefaults.AuthenticationScheme);
        var ticket = new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, BearerTokenDefaults.AuthenticationScheme)),
            new AuthenticationProperties { ExpiresUtc = now.AddHours(1) }, BearerTokenDefaults.AuthenticationScheme);
        var client = app.CreateClient();
        // Set as a default header, so every request from this client carries the token until it
        // expires one hour after now.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", options.BearerTokenProtector.Protect(ticket));
        return new Session(client, tenant, branch, terminal, user);
    }

    /// <summary>A fresh database next to the one DRABENO_TEST_PG names, dropped afterwards.</summary>
    public sealed class PostgresDatabase : IDisposable
    {
        private readonly string _admin;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the name can go unquoted into the
        /// CREATE and DROP statements.
        /// </summary>
        private readonly string _name = "drabeno_t_" + Guid.NewGuid().ToString("N");

        public PostgresDatabase()
        {
            // DRABENO_TEST_PG must hold an admin connection string; it is kept so that Dispose can
            // reconnect and drop the database.
            _admin = Environment.GetEnvironmentVariable("DRABENO_TEST_PG")!;
            using var conn = new NpgsqlConnection(_admin);
            conn.Open();
            conn.Execute($"CREATE DATABASE {_name}");
            // Same server and credentials as the admin string, with only Database switched to the
            // new name.
            ConnectionString = new NpgsqlConnectionStringBuilder(_admin) { Database = _name }.ConnectionString;
        }

        public string ConnectionString { get; }

        public Dictionary<string, string> Settings() => new()
        {
            ["Database:Provider"] = "Postgres",
            ["Database:ConnectionString"] = ConnectionString,
        };

        public void Dispose()
        {
            // Clearing the pools first closes idle pooled connections to the test database; WITH
            // (FORCE) ends any sessions that remain, so the drop is not blocked.
            NpgsqlConnection.ClearAllPools();
            using var conn = new NpgsqlConnection(_admin);
            conn.Open();
            conn.Execute($"DROP DATABASE IF EXISTS {_name} WITH (FORCE)");
        }
    }
}
