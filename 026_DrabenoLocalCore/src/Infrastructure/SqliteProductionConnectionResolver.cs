/*
 * Builds the production SQLite connection string. A relative data source is replaced with the
 * given file path on Windows and rejected with an exception elsewhere. On Windows the open mode is
 * always set to ReadWriteCreate.
 */
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Infrastructure;

public static class SqliteProductionConnectionResolver
{
    public static string Resolve(string connectionString, string productionDatabaseFilePath, bool isWindows)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString);
        if (!Path.IsPathFullyQualified(builder.DataSource))
        {
            if (!isWindows)
            {
                throw new InvalidOperationException(
                    "Production ortamında SQLite Data Source mutlak bir dosya yolu olmalıdır. " +
                    "Database__ConnectionString ortam değişkenini yapılandırın.");
            }

            // Only the data source changes here; every other key in the given string is kept.
            builder.DataSource = productionDatabaseFilePath;
        }

        if (isWindows)
        {
            builder.Mode = SqliteOpenMode.ReadWriteCreate;
        }

        return builder.ToString();
    }
}
