/*
 * Deletes rows, and everything that references them, inside the caller's transaction.
 * LoadEdgesAsync reads foreign keys from the Postgres or SQLite catalog into FkEdge records.
 * CascadeDeleteAsync walks those edges from a root table down to the referencing tables, deleting
 * or nulling children before the parent rows are removed. Both methods take the same connection
 * and transaction, so loading the edges and running the deletes see one schema state and roll back
 * together.
 */
#nullable enable
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.DataManagement;

/// <summary>
/// Silme işlemiyle aynı transaction içinde kullanılan, şemadan türetilen FK geçişi.
/// Deterministik cascade için SQLite'ta ON DELETE CASCADE'e güvenilmez (chunk'lar
/// PRAGMA foreign_keys olmadan açılabilir).
/// </summary>
internal static class ForeignKeyCascade
{
    /// <summary>
    /// The column arrays are parallel: ChildColumns[i] references ParentColumns[i].
    /// </summary>
    internal sealed record FkEdge(string ChildTable, string[] ChildColumns, string ParentTable, string[] ParentColumns);

    internal static async Task<IReadOnlyList<FkEdge>> LoadEdgesAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, CancellationToken ct)
    {
        if (dialect == SqlDialect.Postgres)
        {
            // Unnesting conkey and confkey together pairs each child column with its parent
            // column, and ORDER BY k.ord keeps that pairing in both aggregated arrays. Only
            // constraints in the public schema are read.
            var rows = await conn.QueryAsync<(string ChildTable, string[] ChildColumns, string ParentTable, string[] ParentColumns)>(new CommandDefinition(
                """
                SELECT con.conrelid::regclass::text  AS ChildTable,
                       array_agg(a.attname::text ORDER BY k.ord)  AS ChildColumns,
                       con.confrelid::regclass::text  AS ParentTable,
                       array_agg(af.attname::text ORDER BY k.ord) AS ParentColumns
                FROM pg_constraint con
                CROSS JOIN LATERAL unnest(con.conkey, con.confkey) WITH ORDINALITY AS k(attnum, fattnum, ord)
                JOIN pg_attribute a  ON a.attrelid  = con.conrelid  AND a.attnum  = k.attnum
                JOIN pg_attribute af ON af.attrelid = con.confrelid AND af.attnum = k.fattnum
                WHERE con.contype = 'f' AND con.connamespace = 'public'::regnamespace
                GROUP BY con.oid, con.conrelid, con.confrelid
                """,
                transaction: tx, cancellationToken: ct));
            return rows.Select(r => new FkEdge(r.ChildTable, r.ChildColumns, r.ParentTable, r.ParentColumns)).ToList();
        }

        // Internal sqlite_ tables are excluded before each table's foreign key list is read.
        var tables = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'",
            transaction: tx, cancellationToken: ct))).AsList();

        var edges = new List<FkEdge>();
        foreach (var table in tables)
        {
            var rows = await conn.QueryAsync(new CommandDefinition(
                "PRAGMA foreign_key_list(" + Quote(table) + ")",
                transaction: tx, cancellationToken: ct));
            // A key over several columns comes as one row per column, all with the same id.
            foreach (var fk in rows.Cast<IDictionary<string, object>>().GroupBy(d => d["id"]))
            {
                var parent = (string)fk.First()["table"];
                var from = fk.Select(d => (string)d["from"]).ToArray();
                // A null "to" column is read as "id".
                var to = fk.Select(d => d["to"] as string ?? "id").ToArray();
                edges.Add(new FkEdge(table, from, parent, to));
            }
        }
        return edges;
    }

    /// <summary>
    /// <paramref name="predicate"/>'e uyan köklerden geriye (ebeveyn yoluyla) yaprağa doğru
    /// siler. <paramref name="nullOutTables"/> içindeki tablolara bağlı bağlantılar
    /// (ör. users -> sales) NULL'lanır — kullanıcı silme'daki denetim geçmişi korunumu.
    /// </summary>
    internal static Task CascadeDeleteAsync(
        IDbConnection conn, IDbTransaction tx, IReadOnlyList<FkEdge> edges,
        string rootTable, string predicate, object? param,
        ISet<string> nullOutTables, CancellationToken ct)
        => DeleteAsync(conn, tx, edges, rootTable, predicate, param, nullOutTables,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase), ct);

    private static async Task DeleteAsync(
        IDbConnection conn, IDbTransaction tx, IReadOnlyList<FkEdge> edges,
        string table, string predicate, object? param, ISet<string> nullOutTables,
        HashSet<string> path, CancellationToken ct)
    {
        // path holds the tables on the current recursion chain. When a table is already on it, as
        // with a self-reference or a cycle, its matching rows are deleted without descending
        // further, which stops endless recursion.
        if (path.Add(table))
        {
            foreach (var edge in edges.Where(e => string.Equals(e.ParentTable, table, StringComparison.OrdinalIgnoreCase)))
            {
                // Predicates nest. For root customers with "id = @Id" and an edge
                // sales(customer_id) -> customers(id), the child predicate is ("customer_id") IN
                // (SELECT "id" FROM "customers" WHERE id = @Id). Grandchildren wrap that predicate
                // again, so the same param serves every level.
                var childPred = $"({string.Join(", ", edge.ChildColumns.Select(Quote))}) IN (SELECT {string.Join(", ", edge.ParentColumns.Select(Quote))} FROM {Quote(table)} WHERE {predicate})";
                // Child tables listed in nullOutTables keep their rows with the link columns set
                // to NULL, and the walk does not continue below them.
                if (nullOutTables.Contains(edge.ChildTable))
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        $"UPDATE {Quote(edge.ChildTable)} SET {string.Join(", ", edge.ChildColumns.Select(c => Quote(c) + "=NULL"))} WHERE {childPred}",
                        param, transaction: tx, cancellationToken: ct));
                }
                else
                {
                    await DeleteAsync(conn, tx, edges, edge.ChildTable, childPred, param, nullOutTables, path, ct);
                }
            }
            // Removing the table afterwards lets another branch reach it again through a different
            // edge.
            path.Remove(table);
        }

        // This runs after all children are handled, so rows referencing this table are already
        // deleted or nulled when its own rows go.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM " + Quote(table) + " WHERE " + predicate,
            param, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Double quotes, with inner quotes doubled, form a valid identifier in both SQLite and
    /// Postgres.
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
