using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Data;

internal sealed class SqliteTempStoreInMemoryScope : IDisposable
{
    private readonly IDbConnection _conn;

    private SqliteTempStoreInMemoryScope(IDbConnection conn) => _conn = conn;

    public static SqliteTempStoreInMemoryScope? Enter(IDbConnection conn)
    {
        // Non-SQLite connections get null, which a using statement accepts.
        if (conn is not SqliteConnection) return null;
        conn.Execute("PRAGMA temp_store=MEMORY");
        return new SqliteTempStoreInMemoryScope(conn);
    }

    public void Dispose()
    {
        try
        {
            // The reset is skipped on a closed connection, and any failure is swallowed.
            if (_conn.State == ConnectionState.Open)
                _conn.Execute("PRAGMA temp_store=DEFAULT");
        }
        catch (Exception)
        {
        }
    }
}
