using System.Buffers;

namespace Drabeno.LocalCore.Data;

/// <summary>
/// Every place the codebase's SQL differs by database vendor, in one place: the handful of strings that
/// are vendor syntax rather than SQL shared by SQLite and PostgreSQL.
/// <para>
/// Each member is either a SQL fragment to inline, or a function that wraps a column, expression or
/// parameter in the vendor's syntax.
/// </para>
/// </summary>
public sealed class SqlDialect
{
    /// <summary>
    /// Folds Turkish characters with nested <c>REPLACE</c> calls, one per <see cref="TurkishFoldMap" />
    /// pair in order, around <paramref name="expr" />.
    /// </summary>
    private static string TurkishFoldReplaceChain(string expr)
    {
        var result = expr;
        foreach (var (from, to) in TurkishFoldMap)
        {
            // Each pair wraps the previous result, so the first pair is innermost and the order
            // matches FoldSearchTerm. With two pairs, name becomes REPLACE(REPLACE(name, 'İ',
            // 'i'), 'ı', 'i').
            result = $"REPLACE({result}, '{from}', '{to}')";
        }

        return result;
    }

    /// <summary>
    /// Folds a search term in application code the same way <see cref="SearchFold" /> folds the column:
    /// the Turkish replacements first, then ASCII upper-case letters to lower case.
    /// </summary>
    public static string FoldSearchTerm(string value)
    {
        var result = value;
        foreach (var (from, to) in TurkishFoldMap)
        {
            // Ordinal, in the same order as the SQL chain, so both sides fold alike.
            result = result.Replace(from, to, StringComparison.Ordinal);
        }

        return string.Create(result.Length, result, (span, src) =>
        {
            for (var i = 0; i < src.Length; i++)
            {
                var c = src[i];
                // Only ASCII A–Z are lowered, like LOWER under COLLATE "C" and SQLite's built-in
                // LOWER; other capitals such as É stay as they are.
                span[i] = c is >= 'A' and <= 'Z' ? (char)(c + 32) : c;
            }
        });
    }

    /// <summary>
    /// Upper-case Turkish letters are mapped here because neither LOWER lowers non-ASCII letters. İ
    /// and ı both fold to i, so dotted and dotless i match each other.
    /// </summary>
    private static readonly (string From, string To)[] TurkishFoldMap =
    [
        ("İ", "i"), ("ı", "i"), ("Ş", "ş"), ("Ğ", "ğ"), ("Ü", "ü"), ("Ö", "ö"), ("Ç", "ç"),
    ];

    /// <summary>Provider name (<c>sqlite</c> or <c>postgres</c>).</summary>
    public string Name { get; private init; } = string.Empty;

    /// <summary>Query returning the database size in bytes.</summary>
    public string DatabaseSizeBytesSql { get; private init; } = string.Empty;

    /// <summary>Row lock clause appended to a SELECT; empty where the vendor has none.</summary>
    public string RowLockSuffix { get; private init; } = string.Empty;

    /// <summary>Renders a timestamp column as ISO 8601 text without a zone suffix.</summary>
    public Func<string, string> WallClockAsText { get; private init; } = c => c;

    /// <summary>Wraps an expression so it compares like <see cref="FoldSearchTerm" /> output.</summary>
    public Func<string, string> SearchFold { get; private init; } = c => c;

    private SqlDialect(
        string coalesce,
        string outboxSeqColumn,
        string outboxSeqValue,
        string upsertStockSnapshot,
        Func<string, string> boolAsInt,
        Func<string, string> timestampAsText,
        Func<string, string> asLong,
        Func<string, string> dateFromText,
        Func<string, string> timestampFromText,
        Func<string, string> ulidParam,
        Func<string, string> filterOnly,
        Func<string, string> dateOf,
        Func<string, string> groupConcat)
    {
        Coalesce = coalesce;
        OutboxSeqColumn = outboxSeqColumn;
        OutboxSeqValue = outboxSeqValue;
        UpsertStockSnapshot = upsertStockSnapshot;
        BoolAsInt = boolAsInt;
        AsLong = asLong;
        DateFromText = dateFromText;
        TimestampAsText = timestampAsText;
        TimestampFromText = timestampFromText;
        UlidParam = ulidParam;
        FilterOnly = filterOnly;
        DateOf = dateOf;
        GroupConcat = groupConcat;
    }

    /// <summary>Statement sending a change notification; <c>null</c> where the vendor has none.</summary>
    public string? NotifySql { get; private init; }

    public string Coalesce { get; }

    /// <summary>
    /// The trailing comma lets it be inlined into a column list; empty on PostgreSQL, which leaves
    /// the column out.
    /// </summary>
    public string OutboxSeqColumn { get; }

    /// <summary>
    /// On SQLite, one more than the larger of the highest seq and the seq floor; highest seq 40 and
    /// floor 100 give 101, so the next number is never at or below the floor.
    /// </summary>
    public string OutboxSeqValue { get; }

    /// <summary>
    /// Adds the delta to an existing row's quantity; a new row stores the delta as its quantity.
    /// </summary>
    public string UpsertStockSnapshot { get; }

    /// <summary>
    /// PostgreSQL casts to bigint; SQLite returns the column unchanged.
    /// </summary>
    public Func<string, string> BoolAsInt { get; }

    public Func<string, string> AsLong { get; }

    public Func<string, string> DateFromText { get; }

    /// <summary>
    /// PostgreSQL casts the parameter text; SQLite passes the parameter through.
    /// </summary>
    public Func<string, string> TimestampFromText { get; }

    public Func<string, string> UlidParam { get; }

    /// <summary>
    /// SQLite's unary + keeps the term out of index selection without changing its value;
    /// PostgreSQL gets the expression as is.
    /// </summary>
    public Func<string, string> FilterOnly { get; }

    public Func<string, string> TimestampAsText { get; }

    /// <summary>
    /// SQLite takes the first 10 characters of the stored text, the YYYY-MM-DD part; PostgreSQL
    /// casts to DATE.
    /// </summary>
    public Func<string, string> DateOf { get; }

    /// <summary>
    /// Both concatenate with a single space.
    /// </summary>
    public Func<string, string> GroupConcat { get; }

    /// <summary>The local SQLite store.</summary>
    public static SqlDialect Sqlite { get; } = new(
        coalesce: "COALESCE",
        outboxSeqColumn: "seq,",
        outboxSeqValue: "(SELECT MAX((SELECT COALESCE(MAX(seq),0) FROM outbox_events), (SELECT COALESCE(MAX(seq_floor),0) FROM outbox_seq_floor))+1),",
        upsertStockSnapshot: """
INSERT INTO stock_snapshots (tenant_id, branch_id, warehouse_id, product_id, variant_id, quantity, last_movement_id, updated_at)
VALUES (@TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @Delta, @MovementId, @Now)
ON CONFLICT (tenant_id, branch_id, warehouse_id, product_id, variant_id)
DO UPDATE SET quantity = stock_snapshots.quantity + excluded.quantity,
              last_movement_id = excluded.last_movement_id,
              updated_at = excluded.updated_at
""",
        boolAsInt: column => column,
        timestampAsText: column => column,
        asLong: expr => expr,
        dateFromText: param => param,
        timestampFromText: param => param,
        ulidParam: param => param,
        filterOnly: expr => $"+{expr}",
        dateOf: column => $"substr({column},1,10)",
        groupConcat: expr => $"GROUP_CONCAT({expr}, ' ')")
    {
        Name = "sqlite",
        DatabaseSizeBytesSql = "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size()",
        WallClockAsText = column => column, // SQLite stores the ISO 8601 text as-is.
        SearchFold = expr => $"LOWER({TurkishFoldReplaceChain(expr)})",
    };

    /// <summary>
    /// PostgreSQL. Turkish characters are folded with the same <c>REPLACE</c> chain as on SQLite, and
    /// <c>LOWER</c> runs under <c>COLLATE "C"</c> so that only ASCII letters are lowered, matching
    /// <see cref="FoldSearchTerm" />.
    /// </summary>
    public static SqlDialect Postgres { get; } = new(
        coalesce: "COALESCE",
        outboxSeqColumn: string.Empty,
        outboxSeqValue: string.Empty,
        upsertStockSnapshot: """
INSERT INTO stock_snapshots (tenant_id, branch_id, warehouse_id, product_id, variant_id, quantity, last_movement_id, updated_at)
VALUES (@TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, @Delta, @MovementId, @Now)
ON CONFLICT (tenant_id, branch_id, warehouse_id, product_id, variant_id)
DO UPDATE SET quantity = stock_snapshots.quantity + EXCLUDED.quantity,
              last_movement_id = EXCLUDED.last_movement_id,
              updated_at = EXCLUDED.updated_at
""",
        boolAsInt: column => $"{column}::int::bigint",
        timestampAsText: column => $"CAST({column} AS TEXT)",
        asLong: expr => $"CAST({expr} AS BIGINT)", // SUM off a 'bigint' column already gives Postgres a NUMERIC (arbitrary-precision) result — Dapper can't map that to the same DTO the SQLite driver hands back for SUM() off an INTEGER, which is always a plain int64
        dateFromText: param => $"CAST({param} AS DATE)",
        timestampFromText: param => $"CAST({param} AS TIMESTAMPTZ)",
        ulidParam: param => $"CAST({param} AS char(26))",
        filterOnly: expr => expr,
        dateOf: column => $"CAST({column} AS DATE)",
        groupConcat: expr => $"STRING_AGG({expr}, ' ')")
    {
        Name = "postgres",
        DatabaseSizeBytesSql = "SELECT pg_database_size(current_database())",
        RowLockSuffix = " FOR UPDATE",

        // to_char without a zone suffix, so the text has the same form as on SQLite.
        WallClockAsText = column => $"to_char({column}, 'YYYY-MM-DD\"T\"HH24:MI:SS')",
        SearchFold = expr => $"LOWER(({TurkishFoldReplaceChain(expr)}) COLLATE \"C\")",
        NotifySql = "SELECT pg_notify(@Channel, @Payload)",
    };
}
