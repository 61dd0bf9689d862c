/*
 * Records restaurant table sessions and an audit trail of table events, always inside a connection
 * and transaction supplied by the caller. Opening, attaching, closing and moving a session each
 * write to restaurant_table_sessions and then append a row to restaurant_table_events through
 * InsertEventAsync, so both writes commit or roll back together. OpenOrAttachSessionAsync reuses
 * an Open session that has no check before falling back to OpenSessionAsync.
 * CloseSessionForCheckAsync looks up a session by its check and then delegates to
 * CloseSessionAsync. Session status moves from 'Open' to 'Closed', inserts start row_version at 1,
 * and each update adds one to it.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

public static class RestaurantTableSessions
{
    /// <summary>
    /// The lower-case member names match the selected columns id and table_id, so Dapper can map
    /// the row onto this record.
    /// </summary>
    private sealed record OpenSessionRef(string id, string table_id);

    /// <summary>
    /// Turns blank or whitespace-only input into null and trims anything else, e.g. "  A5 " becomes
    /// "A5" and "   " becomes null.
    /// </summary>
    public static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Appends one audit row stamped with the scope's tenant and branch, storing the nullable ids
    /// and metadataJson as given. Passing tx ties the row to the same transaction as the change it
    /// records.
    /// </summary>
    public static async Task InsertEventAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string eventType, string? tableId, string? sessionId,
        string? checkId, string? userId, string? metadataJson,
        DateTimeOffset now, CancellationToken ct)
    {
        const string sql = """
            INSERT INTO restaurant_table_events
                (id, tenant_id, branch_id, event_type, table_id, session_id, check_id, user_id, metadata_json, created_at)
            VALUES (@Id, @TenantId, @BranchId, @EventType, @TableId, @SessionId, @CheckId, @UserId, @Metadata, @Now)
            """;

        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = Ulid.NewUlid(now).ToString(),
            scope.TenantId,
            scope.BranchId,
            EventType = eventType,
            TableId = tableId,
            SessionId = sessionId,
            CheckId = checkId,
            UserId = userId,
            Metadata = metadataJson,
            Now = now
        }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Inserts a new Open session with row_version 1 and opened_by set to the scope's user. It then
    /// logs TABLE_OPENED and returns the new session id.
    /// </summary>
    public static async Task<string> OpenSessionAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string tableId, string? checkId, int guestCount, string? waiterId,
        string? note, DateTimeOffset now, CancellationToken ct)
    {
        // The id is generated here so that the same value can be returned and also written into
        // the TABLE_OPENED event.
        var sessionId = Ulid.NewUlid(now).ToString();

        const string sql = """
            INSERT INTO restaurant_table_sessions
                (id, tenant_id, branch_id, table_id, check_id, guest_count, status, opened_by_user_id,
                 assigned_waiter_id, note, opened_at, created_at, updated_at, row_version)
            VALUES (@Id, @TenantId, @BranchId, @TableId, @CheckId, @GuestCount, 'Open', @OpenedBy,
                    @Waiter, @Note, @Now, @Now, @Now, 1)
            """;

        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = sessionId,
            scope.TenantId,
            scope.BranchId,
            TableId = tableId,
            CheckId = checkId,
            GuestCount = guestCount,
            OpenedBy = scope.UserId,
            Waiter = waiterId,
            Note = note,
            Now = now
        }, transaction: tx, cancellationToken: ct));

        await InsertEventAsync(conn, tx, scope, "TABLE_OPENED", tableId, sessionId, checkId, scope.UserId, null, now, ct);
        return sessionId;
    }

    /// <summary>
    /// Attach check to an Open session of the table that has no check yet; else create.
    /// </summary>
    public static async Task<string> OpenOrAttachSessionAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string tableId, string? checkId, int guestCount, string? waiterId,
        DateTimeOffset now, CancellationToken ct)
    {
        // Only an Open session without a check qualifies. QuerySingleOrDefaultAsync throws if the
        // table has more than one such row, so at most one is expected.
        const string findSql = """
            SELECT id FROM restaurant_table_sessions WHERE table_id=@TableId AND status='Open' AND check_id IS NULL
            """;

        var existing = await conn.QuerySingleOrDefaultAsync<string>(
            new CommandDefinition(findSql, new { TableId = tableId },
                transaction: tx, cancellationToken: ct));

        // The attach path writes no event; only the create path below logs TABLE_OPENED.
        if (existing is not null)
        {
            // A null waiterId keeps the previously assigned waiter through COALESCE, while
            // check_id and guest_count are always overwritten.
            const string updateSql = """
                UPDATE restaurant_table_sessions
                   SET check_id=@CheckId, guest_count=@GuestCount,
                       assigned_waiter_id=COALESCE(@Waiter, assigned_waiter_id),
                       updated_at=@Now, row_version=row_version+1
                 WHERE id=@Id
                """;
            await conn.ExecuteAsync(new CommandDefinition(updateSql, new
            {
                CheckId = checkId,
                GuestCount = guestCount,
                Waiter = waiterId,
                Now = now,
                Id = existing
            }, transaction: tx, cancellationToken: ct));
            return existing;
        }

        // When no session can be reused, a fresh one is opened with a null note.
        return await OpenSessionAsync(conn, tx, scope, tableId, checkId, guestCount, waiterId, null, now, ct);
    }

    public static async Task CloseSessionForCheckAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string checkId, string closedByUserId, DateTimeOffset now, CancellationToken ct)
    {
        const string findSql = """
            SELECT id, table_id FROM restaurant_table_sessions WHERE check_id=@CheckId AND status='Open'
            """;
        // If no Open session holds this check, the method returns without closing anything or
        // logging an event.
        var row = await conn.QuerySingleOrDefaultAsync<OpenSessionRef>(
            new CommandDefinition(findSql, new { CheckId = checkId },
                transaction: tx, cancellationToken: ct));
        if (row is null) return;

        await CloseSessionAsync(conn, tx, scope,
            row.id, row.table_id, checkId, closedByUserId, now, ct);
    }

    public static async Task CloseSessionAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string sessionId, string tableId, string? checkId,
        string closedByUserId, DateTimeOffset now, CancellationToken ct)
    {
        // The status='Open' guard leaves the closed_at and closed_by values of a session that is
        // already Closed untouched.
        const string sql = """
            UPDATE restaurant_table_sessions SET status='Closed', closed_at=@Now, closed_by_user_id=@By, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND status='Open'
            """;
        await conn.ExecuteAsync(new CommandDefinition(sql, new { Now = now, By = closedByUserId, Id = sessionId },
            transaction: tx, cancellationToken: ct));

        await InsertEventAsync(conn, tx, scope, "TABLE_CLOSED", tableId, sessionId, checkId, closedByUserId, null, now, ct);
    }

    public static async Task RepointSessionAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string checkId, string fromTableId, string newTableId,
        string userId, DateTimeOffset now, CancellationToken ct)
    {
        // Moves every Open session of the check to newTableId; closed sessions of the check keep
        // their table.
        const string sql = """
            UPDATE restaurant_table_sessions SET table_id=@NewTable, updated_at=@Now, row_version=row_version+1 WHERE check_id=@CheckId AND status='Open'
            """;
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            NewTable = newTableId,
            Now = now,
            CheckId = checkId
        }, transaction: tx, cancellationToken: ct));

        // The event is filed under the new table with a null session id, and the old table goes
        // into the metadata, e.g. {"fromTableId":"T1","toTableId":"T2"}.
        await InsertEventAsync(conn, tx, scope, "TABLE_TRANSFERRED", newTableId, null, checkId, userId,
            JsonSerializer.Serialize(new { fromTableId, toTableId = newTableId }), now, ct);
    }
}
