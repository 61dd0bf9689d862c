/*
 * Chooses the database back end from configuration and builds its connection. Resolve turns
 * Database:Provider into a canonical name, with Sqlite when unset, and DialectFor and
 * DatabaseProviderFactory map that name to a SQL dialect and a connection factory.
 * ConnectionString then picks the connection text for that provider. ProviderLockPolicy normalises
 * the name and decides whether an expected provider that differs from the resolved one must stop
 * the run.
 */
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Data;

/// <summary>
/// Veritabanı sağlayıcısının seçimi: <c>Database:Provider</c> ("Sqlite" varsayılan, "Postgres") ve
/// <c>Database:ConnectionString</c>.
/// </summary>
public static class DatabaseProviderSelector
{
    public const string Sqlite = "Sqlite";
    public const string Postgres = "Postgres";

    /// <summary>Kurulumun beklediği sağlayıcıyı tutan işaretin bölümü (<c>LocalDb:Provider</c>).</summary>
    public const string SectionATenants = "LocalDb";

    /// <summary>
    /// A blank or missing value yields Sqlite, but an unrecognised name throws from
    /// NormalizeConfigured instead of falling back.
    /// </summary>
    public static string Resolve(IConfiguration configuration)
        => ProviderLockPolicy.NormalizeConfigured(configuration["Database:Provider"]) ?? Sqlite;

    /// <summary>
    /// The comparison with the canonical constant is exact, so pass a value from Resolve. Any other
    /// text, including "postgres" in lower case, maps to SQLite.
    /// </summary>
    public static SqlDialect DialectFor(string provider)
        => provider == Postgres ? SqlDialect.Postgres : SqlDialect.Sqlite;

    /// <summary>
    /// PostgreSQL'de bağlantı dizesi zorunludur. SQLite'ta verilmezse veri klasöründeki
    /// veritabanı dosyası kullanılır.
    /// </summary>
    public static string ConnectionString(IConfiguration configuration, string provider)
    {
        var configured = configuration["Database:ConnectionString"];
        if (provider == Postgres)
        {
            return string.IsNullOrWhiteSpace(configured)
                ? throw new InvalidOperationException("Database:Provider=Postgres için Database:ConnectionString gerekli.")
                : configured;
        }

        // With no configured string, the SQLite default is a Data Source that points at the
        // data-folder database file. The file path and the platform flag are passed to the
        // resolver in both cases.
        var databaseFile = AppDataPaths.CreateDefault().DatabaseFilePath;
        return SqliteProductionConnectionResolver.Resolve(
            string.IsNullOrWhiteSpace(configured) ? "Data Source=" + databaseFile : configured,
            databaseFile,
            OperatingSystem.IsWindows());
    }
}

public static class DatabaseProviderFactory
{
    public static IDbConnectionFactory Create(string provider, string connectionString)
        => provider == DatabaseProviderSelector.Postgres
            ? new PostgresConnectionFactory(connectionString)
            : new SqliteConnectionFactory(connectionString);
}

/// <summary>
/// PostgreSQL beklenen bir kurulumun sessizce SQLite'a düşmesini engeller (kural-4).
/// </summary>
public static class ProviderLockPolicy
{
    /// <summary>Sağlayıcı adını kanonik biçime getirir; boşsa null.</summary>
    public static string? NormalizeConfigured(string? value)
    {
        // Example: " postgresql " trims to "postgresql", matches the PostgreSQL alias without
        // regard to case and returns "Postgres". Whitespace-only input returns null.
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        if (trimmed.Equals(DatabaseProviderSelector.Sqlite, StringComparison.OrdinalIgnoreCase)) return DatabaseProviderSelector.Sqlite;
        if (trimmed.Equals(DatabaseProviderSelector.Postgres, StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PostgreSQL", StringComparison.OrdinalIgnoreCase)) return DatabaseProviderSelector.Postgres;
        throw new InvalidOperationException($"Bilinmeyen veritabanı sağlayıcısı: '{trimmed}' (Sqlite ya da Postgres).");
    }

    /// <summary>
    /// A null expectation never fails closed. Otherwise the result depends on DetectMismatch
    /// returning a non-null mismatch for the pair.
    /// </summary>
    public static bool MustFailClosed(string? expectedProvider, string resolvedProvider)
        => expectedProvider is not null && DatabaseProviderLock.DetectMismatch(expectedProvider, resolvedProvider) is not null;
}
