using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Drabeno.LocalCore.Data;

/// <summary>
/// The single place the service obtains a database connection. The backend is chosen once at
/// startup (<c>Database:Provider</c>) and injected; no call site constructs a connection directly.
/// </summary>
public interface IDbConnectionFactory
{
    /// <summary>
    /// A new, as-yet-unopened connection of the provider's type. The stores in this service take a
    /// connection rather than creating one, so the caller that calls Create also disposes the result.
    /// </summary>
    IDbConnection Create();
}

/// <summary>SQLite connections.</summary>
public sealed class SqliteConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;

    // Per-connection settings re-applied on every open: busy_timeout (derived from the
    // connection's default timeout) and the synchronous mode.
    private readonly string _openPragmas;

    public SqliteConnectionFactory(string connectionString)
        : this(connectionString, SqliteSynchronousMode.Full)
    {
    }

    public SqliteConnectionFactory(string connectionString, SqliteSynchronousMode synchronousMode)
    {
        // Foreign keys are enforced and each connection gets a private cache, whatever the
        // supplied string says.
        var builder = new SqliteConnectionStringBuilder(connectionString)
        {
            ForeignKeys = true,
            Cache = SqliteCacheMode.Private,
        };

        // Raised to at least 5 s; the same value sets busy_timeout below.
        if (builder.DefaultTimeout < 5)
        {
            builder.DefaultTimeout = 5;
        }

        _connectionString = builder.ToString();

        var syncValue = synchronousMode == SqliteSynchronousMode.Normal ? "NORMAL" : "FULL";
        // Seconds to milliseconds: 5 s gives busy_timeout=5000.
        var busyTimeoutMs = builder.DefaultTimeout * 1000;
        _openPragmas = $@"PRAGMA busy_timeout={busyTimeoutMs}; PRAGMA synchronous={syncValue};";
    }

    public IDbConnection Create()
    {
        var conn = new SqliteConnection(_connectionString);

        var pragmas = _openPragmas;
        conn.StateChange += (sender, args) =>
        {
            if (args.CurrentState != ConnectionState.Open)
            {
                return;
            }

            var opened = (SqliteConnection)sender!;
            using var cmd = opened.CreateCommand();
            cmd.CommandText = pragmas;
            cmd.ExecuteNonQuery();
        };

        return conn;
    }
}

/// <summary>
/// PostgreSQL connections, wrapped so list parameters are expanded and query telemetry is recorded.
/// </summary>
public sealed class PostgresConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;
    private readonly PgQueryTelemetry? _telemetry;

    public PostgresConnectionFactory(string connectionString, PgQueryTelemetry? telemetry = null)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);

        // Pool and auto-prepare defaults, applied only where the connection string keeps Npgsql's own defaults.
        if (builder.MinPoolSize == 0)
        {
            builder.MinPoolSize = 3;
        }

        // Only values equal to Npgsql's defaults are replaced, so an explicit MaxPoolSize=100 or
        // AutoPrepareMinUsages=5 is overridden as well.
        if (builder.MaxPoolSize == 100)
        {
            builder.MaxPoolSize = 20;
        }

        // MaxAutoPrepare 0 leaves auto-prepare off; an explicit 0 is raised to 30 too.
        if (builder.MaxAutoPrepare == 0)
        {
            builder.MaxAutoPrepare = 30;
        }

        if (builder.AutoPrepareMinUsages == 5)
        {
            builder.AutoPrepareMinUsages = 2;
        }

        if (builder.KeepAlive == 0)
        {
            builder.KeepAlive = 30;
        }

        _connectionString = builder.ToString();
        _telemetry = telemetry;
        // Telemetry gets the pool size after these overrides.
        telemetry?.Opens.SetPoolConfig(builder.Timeout, builder.MaxPoolSize);
    }

    public IDbConnection Create()
        => new PostgresListExpansionConnection(new NpgsqlConnection(_connectionString), _telemetry);
}
