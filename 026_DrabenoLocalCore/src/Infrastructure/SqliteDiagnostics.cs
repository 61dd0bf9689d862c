using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Operational diagnostics and bounded runtime configuration for the local SQLite
/// backend.
/// </summary>
public static class SqliteDiagnostics
{
    /// <summary>
    /// The value is trimmed and parsed ignoring case, so " normal " gives Normal. A missing or
    /// blank setting gives Full silently, and an unparseable one gives Full with a warning.
    /// </summary>
    public static SqliteSynchronousMode ResolveSynchronousMode(string? configuredValue, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(configuredValue))
        {
            return SqliteSynchronousMode.Full;
        }

        if (Enum.TryParse<SqliteSynchronousMode>(configuredValue.Trim(), ignoreCase: true, out var mode))
        {
            return mode;
        }

        logger.LogWarning(
            "Geçersiz Sqlite:SynchronousMode değeri '{Value}' — yalnızca 'Full' veya 'Normal' desteklenir. Güvenli varsayılan (Full) kullanılıyor.",
            configuredValue);
        return SqliteSynchronousMode.Full;
    }

    public static void LogRuntimeConfiguration(
        IDbConnectionFactory factory, SqlDialect dialect, ILogger logger)
    {
        if (dialect != SqlDialect.Sqlite)
        {
            return;
        }

        try
        {
            using var conn = factory.Create();
            conn.Open();

            // A fresh connection from the factory shows whatever settings the factory applies to
            // each new connection.
            var journalMode = conn.ExecuteScalar<string>("PRAGMA journal_mode;");
            var synchronous = conn.ExecuteScalar<long>("PRAGMA synchronous;");
            var busyTimeout = conn.ExecuteScalar<long>("PRAGMA busy_timeout;");
            var foreignKeys = conn.ExecuteScalar<long>("PRAGMA foreign_keys;");

            // A reading of 1 logs as "1(NORMAL)", and any value outside 0 to 3 is shown as its
            // number.
            var synchronousLabel = synchronous switch
            {
                0 => "OFF",
                1 => "NORMAL",
                2 => "FULL",
                3 => "EXTRA",
                _ => synchronous.ToString(),
            };

            // A connection that is not a SqliteConnection reports false for both shared cache and
            // pooling.
            var sharedCache = conn is SqliteConnection sqlite
                              && new SqliteConnectionStringBuilder(sqlite.ConnectionString).Cache
                              == SqliteCacheMode.Shared;
            var pooling = conn is SqliteConnection sqlitePooling
                          && new SqliteConnectionStringBuilder(sqlitePooling.ConnectionString).Pooling;

            logger.LogInformation(
                "SQLite configuration: journal_mode={JournalMode} synchronous={Synchronous}({SynchronousLabel}) busy_timeout={BusyTimeout} foreign_keys={ForeignKeys} pooling={Pooling} shared_cache={SharedCache}",
                journalMode, synchronous, synchronousLabel, busyTimeout, foreignKeys, pooling, sharedCache);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "SQLite runtime PRAGMA teşhisi okunamadı (teşhis amaçlı, süreç etkilenmez).");
        }
    }

    /// <summary>
    /// Codes outside the listed ones still get a label, so 19 becomes "SQLITE_19".
    /// </summary>
    public static string Classify(SqliteException ex) => ex.SqliteErrorCode switch
    {
        5 => "SQLITE_BUSY",
        6 => "SQLITE_LOCKED",
        10 => "SQLITE_IOERR",
        11 => "SQLITE_CORRUPT",
        8 => "SQLITE_READONLY",
        14 => "SQLITE_CANTOPEN",
        _ => $"SQLITE_{ex.SqliteErrorCode}",
    };
}
