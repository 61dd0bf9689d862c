/*
 * Stores and reads point-of-sale notifications, with every query limited to one terminal key that
 * is read from the terminal id source at the start of each call. Each public method opens its own
 * connection through OpenAsync and disposes it afterwards. OpenAsync also runs a claim of legacy
 * single-terminal rows, once per key change. Server items enter through UpsertFromServerAsync, and
 * local display, seen, ack and dismiss actions update that terminal's rows. GetPendingSyncAsync
 * lists rows whose sync flags are 0, and MarkSyncedAsync sets those flags to 1. Timestamps are
 * written as UTC round-trip strings and read back through dialect helpers into Row records that
 * ToRecord maps.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Notifications;

/// <summary>
/// Notification persistence, scoped per terminal. All SQL goes through
/// the shared <see cref="SqlDialect"/>.
/// </summary>
public sealed class PosNotificationRepository : IPosNotificationRepository
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Invoked on every call, so a changed key is picked up by the same instance.
    /// </summary>
    private readonly Func<string> _terminalId;
    /// <summary>
    /// When true, the claim copies every legacy row with its own sync flags and carries the legacy
    /// cursor over. When false, it copies only dismissed rows with all sync flags forced to 1, and
    /// the cursor starts at 0.
    /// </summary>
    private readonly bool _legacyIsOwn;
    // The terminal key this instance has already claimed legacy state for, so
    // the claim runs again only when the key changes rather than on every call.
    private volatile string? _claimedKey;

    /// <summary>
    /// Reads "Terminal:Id" lazily on each call. The legacy flag is true for every dialect except
    /// the SqlDialect.Postgres instance; the test is by reference, so only that exact object
    /// counts.
    /// </summary>
    public PosNotificationRepository(
        IDbConnectionFactory factory, SqlDialect dialect, IConfiguration config)
        : this(factory, dialect, () => config["Terminal:Id"], !ReferenceEquals(dialect, SqlDialect.Postgres))
    {
    }

    /// <summary>
    /// Lets a caller supply the key source and the legacy flag directly instead of deriving them
    /// from configuration.
    /// </summary>
    internal PosNotificationRepository(
        IDbConnectionFactory factory, SqlDialect dialect, Func<string> terminalId, bool legacyIsOwn)
    {
        _factory = factory;
        _dialect = dialect;
        _terminalId = terminalId;
        _legacyIsOwn = legacyIsOwn;
    }

    private async Task<(IDbConnection Conn, string Key)> OpenAsync(CancellationToken ct)
    {
        // Surrounding whitespace is trimmed, and a null id becomes the empty string. That empty
        // string is still used as a real key, so all calls without an id share one scope.
        var key = _terminalId()?.Trim() ?? string.Empty;
        var conn = _factory.Create();
        try
        {
            conn.Open();
            // Skip the claim once this instance has already made it for this
            // exact terminal key.
            if (_claimedKey != key)
            {
                // _claimedKey is assigned only after the claim returns, so a failed claim is tried
                // again on the next call.
                await ClaimLegacyAsync(conn, key, ct);
                _claimedKey = key;
            }
            return (conn, key);
        }
        catch
        {
            // The caller never receives the connection on failure, so it must be disposed here.
            conn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Terminal-scoped claim of legacy single-terminal state. Seeds this
    /// terminal's cursor row (ON CONFLICT DO NOTHING); only when that insert
    /// actually added a row is pos_notification_state copied into this
    /// terminal's state, all within one transaction.
    /// </summary>
    private async Task ClaimLegacyAsync(IDbConnection conn, string key, CancellationToken ct)
    {
        // Own is sent as 1 or 0 because the SQL compares it with 1. Now is taken once so every row
        // in the claim gets the same time.
        var args = new { Key = key, Own = _legacyIsOwn ? 1 : 0,
            Now = Iso(DateTimeOffset.UtcNow) };
        // Seeding and copying commit together. If either step throws, disposing the uncommitted
        // transaction leaves neither behind, and the next call retries.
        using var tx = conn.BeginTransaction();
        // Returns the affected row count: 1 when this key had no cursor row yet, and 0 when one
        // already existed. With Own=1 the cursor starts at the legacy cursor row with id 1, or 0
        // if that row is missing; otherwise it starts at 0.
        var seeded = await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO pos_notification_terminal_cursor (terminal_key, cursor_value, updated_at_utc)\r\n" +
            "VALUES (@Key, CASE WHEN @Own = 1 THEN COALESCE((SELECT cursor_value FROM pos_notification_cursor WHERE id=1), 0) ELSE 0 END, @Now)\r\n" +
            "ON CONFLICT (terminal_key) DO NOTHING",
            args, transaction: tx, cancellationToken: ct));
        // Copy the legacy state only when this caller's own seed above won.
        // Legacy rows that are not this terminal's own keep only dismissals
        // and are marked as already synced.
        if (seeded > 0)
        {
            // With Own=1 every legacy row is copied. Otherwise only dismissed rows are copied. For
            // example, a dismissed row with seen_synced=0 arrives with seen_synced=1. ON CONFLICT
            // skips notifications this key already holds.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO pos_notification_terminal_state\r\n" +
                " (terminal_key, notification_id, server_seq, title, body, severity, display_mode, type, action_url,\r\n" +
                "  actions_json, show_once, require_ack, starts_at_utc, expires_at_utc, received_at_utc, displayed_at_utc,\r\n" +
                "  seen_at_utc, acknowledged_at_utc, delivered_synced, seen_synced, ack_synced, dismissed)\r\n" +
                "SELECT @Key, notification_id, server_seq, title, body, severity, display_mode, type, action_url,\r\n" +
                "  actions_json, show_once, require_ack, starts_at_utc, expires_at_utc, received_at_utc, displayed_at_utc,\r\n" +
                "  seen_at_utc, acknowledged_at_utc,\r\n" +
                "  CASE WHEN @Own = 1 THEN delivered_synced ELSE 1 END,\r\n" +
                "  CASE WHEN @Own = 1 THEN seen_synced ELSE 1 END,\r\n" +
                "  CASE WHEN @Own = 1 THEN ack_synced ELSE 1 END,\r\n" +
                "  dismissed\r\n" +
                "FROM pos_notification_state\r\n" +
                "WHERE @Own = 1 OR dismissed = 1\r\n" +
                "ON CONFLICT (terminal_key, notification_id) DO NOTHING",
                args, transaction: tx, cancellationToken: ct));
        }
        tx.Commit();
    }

    /// <summary>
    /// The claim in OpenAsync seeds this key's cursor row, so the query normally finds exactly one
    /// row.
    /// </summary>
    public async Task<long> GetCursorAsync(CancellationToken ct)
    {
        var (conn, key) = await OpenAsync(ct);
        using (conn)
        {
            return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT cursor_value FROM pos_notification_terminal_cursor WHERE terminal_key=@Key",
                new { Key = key }, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Only updates and never inserts, so it relies on the row seeded during OpenAsync.
    /// </summary>
    public async Task SetCursorAsync(long value, DateTimeOffset now, CancellationToken ct)
    {
        var (conn, key) = await OpenAsync(ct);
        using (conn)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE pos_notification_terminal_cursor SET cursor_value=@Value, updated_at_utc=@Now WHERE terminal_key=@Key",
                new { Key = key, Value = value, Now = Iso(now) }, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Items are inserted one at a time without a transaction, so a failure part way through keeps
    /// the earlier rows. NOT EXISTS makes re-delivery of a known id a no-op: stored content, user
    /// timestamps and flags stay as they were. New rows get server_seq 0, received_at set to now,
    /// and all flags 0, which makes them pending for delivery sync.
    /// </summary>
    public async Task UpsertFromServerAsync(
        IEnumerable<ServerNotificationItem> items,
        DateTimeOffset now, CancellationToken ct)
    {
        var (conn, key) = await OpenAsync(ct);
        using var _ = conn;
        foreach (var n in items)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO pos_notification_terminal_state\r\n" +
                " (terminal_key, notification_id, server_seq, title, body, severity, display_mode, type, action_url,\r\n" +
                "  actions_json, show_once, require_ack, starts_at_utc, expires_at_utc, received_at_utc,\r\n" +
                "  delivered_synced, seen_synced, ack_synced, dismissed)\r\n" +
                "SELECT @Key, @Id, @Seq, @Title, @Body, @Severity, @DisplayMode, @Type, @ActionUrl,\r\n" +
                "  @ActionsJson, @ShowOnce, @RequireAck, @StartsAt, @ExpiresAt, @Now, 0, 0, 0, 0\r\n" +
                "WHERE NOT EXISTS (SELECT 1 FROM pos_notification_terminal_state WHERE terminal_key=@Key AND notification_id=@Id)",
                new
                {
                    Key = key, Id = n.NotificationId, Seq = 0L,
                    Title = n.Title, Body = n.Body, Severity = n.Severity,
                    DisplayMode = n.DisplayMode, Type = n.Type, ActionUrl = n.ActionUrl,
                    ActionsJson = n.ActionsJson, ShowOnce = n.ShowOnce ? 1 : 0,
                    RequireAck = n.RequireAcknowledgement ? 1 : 0,
                    StartsAt = IsoOrNull(n.StartsAtUtc), ExpiresAt = IsoOrNull(n.ExpiresAtUtc),
                    Now = Iso(now),
                }, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Booleans and timestamps go through the dialect helpers so each column reaches Row as a long
    /// or a string whatever its storage type. The text ends at FROM so callers append their own
    /// WHERE clause. It is rebuilt on every access.
    /// </summary>
    private string SelectColumns => $"""
        SELECT notification_id AS NotificationId, server_seq AS ServerSeq, title AS Title, body AS Body,
               severity AS Severity, display_mode AS DisplayMode, type AS Type, action_url AS ActionUrl,
               actions_json AS ActionsJson,
               {_dialect.BoolAsInt("show_once")} AS ShowOnceValue,
               {_dialect.BoolAsInt("require_ack")} AS RequireAckValue,
               {_dialect.TimestampAsText("starts_at_utc")} AS StartsAtUtc,
               {_dialect.TimestampAsText("expires_at_utc")} AS ExpiresAtUtc,
               {_dialect.TimestampAsText("received_at_utc")} AS ReceivedAtUtc,
               {_dialect.TimestampAsText("displayed_at_utc")} AS DisplayedAtUtc,
               {_dialect.TimestampAsText("seen_at_utc")} AS SeenAtUtc,
               {_dialect.TimestampAsText("acknowledged_at_utc")} AS AcknowledgedAtUtc,
               {_dialect.BoolAsInt("delivered_synced")} AS DeliveredSyncedValue,
               {_dialect.BoolAsInt("seen_synced")} AS SeenSyncedValue,
               {_dialect.BoolAsInt("ack_synced")} AS AckSyncedValue,
               {_dialect.BoolAsInt("dismissed")} AS DismissedValue
            FROM pos_notification_terminal_state
        """;

    /// <summary>
    /// Dismissed is compared through the same BoolAsInt conversion used in the select list. Rows
    /// come back oldest received first.
    /// </summary>
    public async Task<IReadOnlyList<PosNotification>> GetNonDismissedAsync(CancellationToken ct)
    {
        var (conn, key) = await OpenAsync(ct);
        using var _ = conn;
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            $"""
            {SelectColumns}
            WHERE terminal_key = @Key AND {_dialect.BoolAsInt("dismissed")} = 0
            ORDER BY received_at_utc
            """,
            new { Key = key }, cancellationToken: ct));
        return rows.Select(ToRecord).ToList();
    }

    /// <summary>
    /// Unlike the non-dismissed query, this one includes dismissed rows. It returns at most limit
    /// rows, newest first. Since is bound as the same ISO text that Iso writes.
    /// </summary>
    public async Task<IReadOnlyList<PosNotification>> GetHistoryAsync(
        DateTimeOffset since, int limit, CancellationToken ct)
    {
        var (conn, key) = await OpenAsync(ct);
        using var _ = conn;
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            SelectColumns + """

            WHERE terminal_key = @Key AND received_at_utc >= @Since
            ORDER BY received_at_utc DESC
            LIMIT @Limit
            """,
            new { Key = key, Since = Iso(since), Limit = limit }, cancellationToken: ct));
        return rows.Select(ToRecord).ToList();
    }

    /// <summary>
    /// Only the first display is recorded because of the IS NULL guard. No sync flag changes.
    /// </summary>
    public Task MarkDisplayedAsync(string id, DateTimeOffset now, CancellationToken ct)
        => SetTimestampAsync("displayed_at_utc", id, now, ct);

    /// <summary>
    /// Only the first seen time is stored. Clearing seen_synced puts the row back in the pending
    /// list.
    /// </summary>
    public Task MarkSeenAsync(string id, DateTimeOffset now, CancellationToken ct)
        => ExecAsync("UPDATE pos_notification_terminal_state SET seen_at_utc=@Now, seen_synced=0 WHERE terminal_key=@Key AND notification_id=@Id AND seen_at_utc IS NULL",
            id, now, ct);

    /// <summary>
    /// Fills seen_at_utc only when it is empty and leaves seen_synced as it is. Repeated acks keep
    /// the first time.
    /// </summary>
    public Task MarkAckAsync(string id, DateTimeOffset now, CancellationToken ct)
        => ExecAsync(
            "UPDATE pos_notification_terminal_state SET acknowledged_at_utc=@Now, ack_synced=0, seen_at_utc=COALESCE(seen_at_utc,@Now) WHERE terminal_key=@Key AND notification_id=@Id AND acknowledged_at_utc IS NULL",
            id, now, ct);

    /// <summary>
    /// No timestamp is involved, so Now is bound as null and goes unused.
    /// </summary>
    public Task MarkDismissedAsync(string id, CancellationToken ct)
        => ExecAsync("UPDATE pos_notification_terminal_state SET dismissed=1 WHERE terminal_key=@Key AND notification_id=@Id",
            id, now: null, ct);

    public async Task MarkSyncedAsync(
        string id, bool delivered, bool seen, bool ack, CancellationToken ct)
    {
        var sets = new List<string>();
        if (delivered) sets.Add("delivered_synced=1");
        if (seen) sets.Add("seen_synced=1");
        if (ack) sets.Add("ack_synced=1");
        // With no flags requested, the method returns before opening a connection, so no claim
        // runs either. The SET list is built only from the three fixed strings above.
        if (sets.Count == 0) return;
        var (conn, key) = await OpenAsync(ct);
        using var _ = conn;
        // Flags are only ever set to 1 here, so a delayed response racing a
        // later successful attempt stays harmless.
        await conn.ExecuteAsync(new CommandDefinition(
            $"UPDATE pos_notification_terminal_state SET {string.Join(", ", sets)} WHERE terminal_key=@Key AND notification_id=@Id",
            new { Key = key, Id = id }, cancellationToken: ct));
    }

    /// <summary>
    /// Ids starting with "local:" are never listed. A row is pending when delivery is unsynced, or
    /// when seen or ack is recorded but not yet synced.
    /// </summary>
    public async Task<IReadOnlyList<PendingNotificationSync>> GetPendingSyncAsync(CancellationToken ct)
    {
        var (conn, key) = await OpenAsync(ct);
        using var _ = conn;
        var rows = await conn.QueryAsync<PendingRow>(new CommandDefinition(
            $"""
            SELECT notification_id AS NotificationId,
                   {_dialect.BoolAsInt("delivered_synced")} AS DeliveredSyncedValue,
                   {_dialect.BoolAsInt("seen_synced")} AS SeenSyncedValue,
                   {_dialect.BoolAsInt("ack_synced")} AS AckSyncedValue,
                   {_dialect.TimestampAsText("seen_at_utc")} AS SeenAtUtc,
                   {_dialect.TimestampAsText("acknowledged_at_utc")} AS AcknowledgedAtUtc
            FROM pos_notification_terminal_state
            WHERE terminal_key = @Key
              AND notification_id NOT LIKE @LocalPattern
              AND (delivered_synced = 0 OR (seen_at_utc IS NOT NULL AND seen_synced = 0)
                   OR (acknowledged_at_utc IS NOT NULL AND ack_synced = 0))
            """,
            new { Key = key, LocalPattern = "local:%" }, cancellationToken: ct));
        // Applies the same tests per part as the WHERE clause. For example, delivered_synced=1,
        // seen set with seen_synced=0, and no ack gives (id, false, true, false).
        return rows.Select(r => new PendingNotificationSync(
            r.NotificationId,
            r.DeliveredSyncedValue == 0,
            r.SeenAtUtc != null && r.SeenSyncedValue == 0,
            r.AcknowledgedAtUtc != null && r.AckSyncedValue == 0)).ToList();
    }

    /// <summary>
    /// The column name is interpolated into the SQL, and its only caller passes a literal. The IS
    /// NULL guard keeps the first time stamped.
    /// </summary>
    private async Task SetTimestampAsync(string column, string id, DateTimeOffset now, CancellationToken ct)
    {
        var (conn, key) = await OpenAsync(ct);
        using var _ = conn;
        await conn.ExecuteAsync(new CommandDefinition(
            $"UPDATE pos_notification_terminal_state SET {column}=@Now WHERE terminal_key=@Key AND notification_id=@Id AND {column} IS NULL",
            new { Key = key, Id = id, Now = Iso(now) }, cancellationToken: ct));
    }

    /// <summary>
    /// Shared single-statement runner that binds Key, Id and Now. Now is null when the action has
    /// no time.
    /// </summary>
    private async Task ExecAsync(string sql, string id, DateTimeOffset? now, CancellationToken ct)
    {
        var (conn, key) = await OpenAsync(ct);
        using var _ = conn;
        await conn.ExecuteAsync(new CommandDefinition(sql,
            new { Key = key, Id = id, Now = now.HasValue ? Iso(now.Value) : null }, cancellationToken: ct));
    }

    /// <summary>
    /// Converts to UTC first, so every stored value has a +00:00 offset in the round-trip "O"
    /// format.
    /// </summary>
    private static string Iso(DateTimeOffset v) => v.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    private static string? IsoOrNull(DateTimeOffset? v) => v.HasValue ? Iso(v.Value) : null;
    /// <summary>
    /// Text without an offset is taken as UTC, and the result is always adjusted to UTC.
    /// </summary>
    private static DateTimeOffset Parse(string v)
        => DateTimeOffset.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    private static DateTimeOffset? ParseOrNull(string? v) => v is null ? null : Parse(v);

    /// <summary>
    /// Any non-zero integer flag becomes true. ReceivedAtUtc is parsed without a null check because
    /// every insert path sets it.
    /// </summary>
    private static PosNotification ToRecord(Row r) => new(r.NotificationId, r.ServerSeq, r.Title, r.Body,
        r.Severity, r.DisplayMode, r.Type, r.ActionUrl, r.ActionsJson,
        r.ShowOnceValue != 0, r.RequireAckValue != 0,
        ParseOrNull(r.StartsAtUtc), ParseOrNull(r.ExpiresAtUtc),
        Parse(r.ReceivedAtUtc),
        ParseOrNull(r.DisplayedAtUtc), ParseOrNull(r.SeenAtUtc), ParseOrNull(r.AcknowledgedAtUtc),
        r.DeliveredSyncedValue != 0, r.SeenSyncedValue != 0, r.AckSyncedValue != 0, r.DismissedValue != 0);

    /// <summary>
    /// The constructor parameter names match the column aliases in SelectColumns, which is how
    /// Dapper binds each column to this positional record.
    /// </summary>
    private sealed record Row(
        string NotificationId, long ServerSeq, string Title, string Body,
        string Severity, string DisplayMode, string Type, string? ActionUrl, string? ActionsJson,
        long ShowOnceValue, long RequireAckValue,
        string? StartsAtUtc, string? ExpiresAtUtc, string ReceivedAtUtc,
        string? DisplayedAtUtc, string? SeenAtUtc, string? AcknowledgedAtUtc,
        long DeliveredSyncedValue, long SeenSyncedValue, long AckSyncedValue, long DismissedValue);

    /// <summary>
    /// Carries only the columns GetPendingSyncAsync needs, with names matching that query's
    /// aliases.
    /// </summary>
    private sealed record PendingRow(
        string NotificationId,
        long DeliveredSyncedValue, long SeenSyncedValue, long AckSyncedValue,
        string? SeenAtUtc, string? AcknowledgedAtUtc);
}
