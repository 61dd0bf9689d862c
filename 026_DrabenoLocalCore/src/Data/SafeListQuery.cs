/*
 * Reads a query's first result set into a list with Dapper's row parser, disposing the reader on
 * every path.
 */
using System.Data;
using System.Data.Common;
using Dapper;

namespace Drabeno.LocalCore.Data;

internal static class SafeListQuery
{
    public static async Task<List<T>> QueryListSafeAsync<T>(this IDbConnection conn, CommandDefinition command)
    {
        var reader = (DbDataReader)await conn.ExecuteReaderAsync(command);
        try
        {
            var results = new List<T>();
            // No rows returns an empty list without building a parser.
            if (!await reader.ReadAsync(command.CancellationToken))
                return results;

            // The parser is built from the reader's column layout once a first row exists.
            var parse = reader.GetRowParser<T>();
            do
            {
                results.Add(parse(reader));
            }
            while (await reader.ReadAsync(command.CancellationToken));
            return results;
        }
        finally
        {
            await reader.DisposeAsync();
        }
    }
}
