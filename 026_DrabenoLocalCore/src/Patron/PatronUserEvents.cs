using System.Data;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.Sync.Contracts.Payloads;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Emits a <c>PatronUserUpserted</c> outbox event for a patron user — the single writer of that event type,
/// shared by <see cref="PatronUserService"/> (login/register) and the Plutus authorization authority (which
/// grants/revokes patron access from the table's read side).
/// </summary>
public static class PatronUserEvents
{
    /// <summary>
    /// Millisecond precision with a literal Z suffix; it is only applied to UtcDateTime, so the Z
    /// always matches the value.
    /// </summary>
    private const string Iso = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>
    /// The flags are longs because the query reads them through dialect.BoolAsInt, so 1 means true
    /// on every database.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string Email { get; set; } = "";
        public string PasswordHash { get; set; } = "";
        public string? DisplayName { get; set; }
        public long IsActive { get; set; }
        public long? AppEnabled { get; set; }
        public string? UpdatedAt { get; set; }
        public long? SyncVersion { get; set; }
    }

    /// <summary>
    /// Writes the outbox event for <paramref name="patronUserId"/>, bumping its monotonic <c>sync_version</c> when
    /// <paramref name="bumpVersion"/> (use bump=true whenever an auth-relevant field — hash/active/app-enabled/email
    /// — changes; bump=false re-emits the current version). Returns false if the user is gone (row deleted).
    /// </summary>
    public static async Task<bool> EmitAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        string patronUserId, string? previousEmail, CancellationToken ct, bool bumpVersion = true)
    {
        // AppEnabled comes from the tenant's lowest-id settings row, and is null when the tenant
        // has none.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(
                $@"SELECT u.id AS Id, u.tenant_id AS TenantId, u.email_normalized AS Email, u.password_hash AS PasswordHash,
       u.display_name AS DisplayName, {dialect.BoolAsInt("u.is_active")} AS IsActive,
       (SELECT {dialect.BoolAsInt("s.patron_app_enabled")} FROM patron_installation_settings s
         WHERE s.tenant_id = u.tenant_id ORDER BY s.id LIMIT 1) AS AppEnabled,
       {dialect.TimestampAsText("u.updated_at")} AS UpdatedAt, u.sync_version AS SyncVersion
  FROM patron_users u WHERE u.id=@Id",
                new { Id = patronUserId }, tx, cancellationToken: ct));
        if (row is null) return false;

        // A missing timestamp falls back to the Unix epoch, which makes updatedAtMs 0.
        var updatedAt = ParseUtc(row.UpdatedAt);
        var version = NextVersion(row.SyncVersion, updatedAt.ToUnixTimeMilliseconds(), bumpVersion);
        // Only a bump writes the version back; bump=false re-emits the stored value unchanged.
        if (bumpVersion)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE patron_users SET sync_version=@V WHERE id=@Id", new { V = version, row.Id }, tx, cancellationToken: ct));

        // The event is stamped with the tenant's earliest-created branch, with id breaking ties,
        // or an empty string when the tenant has no branch.
        var localBranchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM branches WHERE tenant_id=@T ORDER BY created_at, id LIMIT 1",
            new { T = row.TenantId }, tx, cancellationToken: ct)) ?? string.Empty;
        // A user counts as active only when their own flag and the app flag are both 1; a tenant
        // without a settings row counts as enabled.
        var payload = new PatronUserUpsertedV1
        {
            Email = row.Email,
            DisplayName = string.IsNullOrWhiteSpace(row.DisplayName) ? row.Email : row.DisplayName,
            PasswordHash = row.PasswordHash,
            Active = row.IsActive == 1 && (row.AppEnabled ?? 1) == 1,
            UpdatedAtUtc = updatedAt.UtcDateTime.ToString(Iso, System.Globalization.CultureInfo.InvariantCulture),
            PreviousEmail = string.IsNullOrWhiteSpace(previousEmail) || previousEmail == row.Email ? null : previousEmail
        };
        // The message id derives from the version, email and password hash, keyed on the user id,
        // so every credential change yields a distinct event.
        await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
            EventId: Drabeno.LocalCore.Domain.Ulid.Derive(
                $"PatronUserUpserted:{version}:{row.Email}:{row.PasswordHash}", row.Id),
            TenantId: row.TenantId, BranchId: localBranchId, TerminalId: null, AggregateType: "PatronUser", AggregateId: row.Id,
            EventType: "PatronUserUpserted", SchemaVersion: 1, AggregateVersion: version,
            PayloadJson: OutboxWriter.Serialize(payload), updatedAt, null, null), ct);
        return true;
    }

    /// <summary>Re-emits the current state of every patron user for a tenant (startup backfill on upgrade).</summary>
    public static async Task<int> EmitAllForTenantAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        // Ids are read in id order, so the backfill emits events in a stable order.
        var ids = (await conn.QueryAsync<string>(
            new CommandDefinition(
                "SELECT id FROM patron_users WHERE tenant_id=@T ORDER BY id",
                new { T = tenantId }, tx, cancellationToken: ct))).ToList();
        if (ids.Count == 0) return 0;

        // Stamping updated_at with now makes every bumped version at least now in milliseconds, so
        // it sorts after earlier versions.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_users SET updated_at=@Now WHERE tenant_id=@T",
            new { T = tenantId, Now = now }, tx, cancellationToken: ct));
        foreach (var id in ids)
        {
            // This uses the default bump, so every user gets a new version; the return value is
            // ignored because these ids were just read in this transaction.
            await EmitAsync(conn, tx, dialect, id, null, ct);
        }

        return ids.Count;
    }

    /// <summary>
    /// A bump gives max(previous + 1, updatedAtMs), for example (5, 1700000000000) gives
    /// 1700000000000 and (1700000000500, 1700000000000) gives 1700000000501. The result is always
    /// above previous. Without a bump it is previous, or updatedAtMs when there is none.
    /// </summary>
    public static long NextVersion(long? previous, long updatedAtMs, bool bump) =>
        bump ? Math.Max((previous ?? 0) + 1, updatedAtMs) : previous ?? updatedAtMs;

    /// <summary>
    /// AssumeUniversal reads text without an offset as UTC before the conversion.
    /// </summary>
    private static DateTimeOffset ParseUtc(string? text) => string.IsNullOrWhiteSpace(text)
        ? DateTimeOffset.UnixEpoch
        : DateTimeOffset.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal).ToUniversalTime();
}
