/*
 * Manages local patron accounts: creating or reactivating them by normalized email, looking them
 * up, tracking login failures with a timed lockout, and changing passwords or emails. Create and
 * the credential writes run in a transaction that also calls PatronUserEvents.EmitAsync on the
 * same connection and transaction, so the row change and its outbox event commit or roll back
 * together. Login bookkeeping writes run without a transaction and emit no event. Each public
 * method opens its own connection from the factory and disposes it before returning.
 */
using System.Data;
using Dapper;
using Isopoh.Cryptography.Argon2;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Sync.Contracts.Payloads;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Snapshot of one patron_users row as returned by the Find methods; LockedUntil is null when no
/// lock time is stored.
/// </summary>
public sealed record PatronUserRecord(
    string Id,
    string TenantId,
    string InstallationId,
    string EmailNormalized,
    string PasswordHash,
    string? DisplayName,
    bool IsActive,
    bool MustChangePassword,
    int FailedLoginCount,
    DateTimeOffset? LockedUntil);

public sealed class PatronUserService : IPatronUserService
{
    /// <summary>
    /// A failure count at or above this sets locked_until; the fifth consecutive failure is the
    /// first to lock.
    /// </summary>
    private const int MaxFailedLogins = 5;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;
    private readonly SqlDialect _dialect;

    public PatronUserService(IDbConnectionFactory factory, TimeProvider clock, SqlDialect dialect)
    {
        _factory = factory;
        _clock = clock;
        _dialect = dialect;
    }

    /// <summary>
    /// Returns the stored user's id, which is the existing id rather than the fresh ULID when the
    /// normalized email already exists for the tenant.
    /// </summary>
    public async Task<string> CreateAsync(string tenantId, string installationId, string email, string temporaryPassword, CancellationToken ct)
    {
        var normalized = Normalize(email);
        var now = _clock.GetUtcNow();
        var id = Ulid.NewUlid(now);
        // Hashed once before the transaction opens and used by either the update or the insert
        // branch.
        var passwordHash = Argon2.Hash(temporaryPassword);

        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Local dedup keyed on the natural key.
            var existingId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT id FROM patron_users WHERE tenant_id=@TenantId AND email_normalized=@Email",
                new { TenantId = tenantId, Email = normalized }, tx, cancellationToken: ct));

            // An existing user is reactivated with the new temporary password, its lockout is
            // cleared and a password change is forced; display_name and installation_id are left
            // as stored.
            if (existingId is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE patron_users
   SET password_hash=@Hash, is_active=TRUE, must_change_password=TRUE,
       failed_login_count=0, locked_until=NULL, updated_at=@Now, password_changed_at=@Now
 WHERE id=@Id",
                    new { Id = existingId, Hash = passwordHash, Now = now }, tx, cancellationToken: ct));
                // Replacing the id makes the event and the return value refer to the row that
                // actually exists.
                id = existingId;
            }
            else
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO patron_users
 (id, tenant_id, installation_id, email_normalized, password_hash, display_name,
  is_active, must_change_password, failed_login_count, created_at, updated_at, created_by, password_changed_at)
VALUES (@Id, @TenantId, @InstallationId, @Email, @Hash, NULL, TRUE, TRUE, 0, @Now, @Now, 'superadmin', @Now)",
                    new { Id = id, TenantId = tenantId, InstallationId = installationId, Email = normalized, Hash = passwordHash, Now = now },
                    tx, cancellationToken: ct));
            }

            // Emitted with the default version bump before Commit; if emitting throws, the catch
            // rolls back the insert or update as well.
            await PatronUserEvents.EmitAsync(conn, tx, _dialect, id, previousEmail: null, ct);
            tx.Commit();
            return id;
        }
        catch
        {
            // Any failure, including in emit or commit, rolls back and rethrows the original
            // exception.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    public async Task<PatronUserRecord?> FindByEmailAsync(string tenantId, string email, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await QueryRecordAsync(conn,
            SelectColumns() + " WHERE tenant_id=@TenantId AND email_normalized=@Email",
            new { TenantId = tenantId, Email = Normalize(email) }, ct);
    }

    public async Task<PatronUserRecord?> FindByIdAsync(string tenantId, string patronUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await QueryRecordAsync(conn,
            SelectColumns() + " WHERE tenant_id=@TenantId AND id=@Id",
            new { TenantId = tenantId, Id = patronUserId }, ct);
    }

    /// <summary>
    /// Picks the earliest created user of the tenant; rows with equal created_at have no defined
    /// order.
    /// </summary>
    public async Task<PatronUserRecord?> FindFirstForTenantAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await QueryRecordAsync(conn,
            SelectColumns() + " WHERE tenant_id=@TenantId ORDER BY created_at LIMIT 1",
            new { TenantId = tenantId }, ct);
    }

    /// <summary>
    /// locked_until is turned into text by the dialect so Row can hold it as a string for
    /// QueryRecordAsync to parse.
    /// </summary>
    private string SelectColumns() =>
        $@"SELECT id, tenant_id, installation_id, email_normalized, password_hash, display_name,
       is_active, must_change_password, failed_login_count,
       {_dialect.TimestampAsText("locked_until")} AS locked_until
  FROM patron_users";

    /// <summary>
    /// Clears the failure count and any lock; it runs outside a transaction and emits no outbox
    /// event.
    /// </summary>
    public async Task RecordLoginSuccessAsync(string patronUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_users SET failed_login_count=0, locked_until=NULL, last_login_at=@Now, updated_at=@Now WHERE id=@Id",
            new { Id = patronUserId, Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }

    /// <summary>
    /// Returns true when this failure reaches the threshold: with a stored count of 4 the update
    /// makes it 5, 5 &gt;= 5, so locked_until becomes now plus 15 minutes; a sixth failure pushes
    /// the lock out again from its own time.
    /// </summary>
    public async Task<bool> RegisterFailedLoginAsync(string tenantId, string patronUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var now = _clock.GetUtcNow();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_users SET failed_login_count=failed_login_count+1, updated_at=@Now WHERE id=@Id",
            new { Id = patronUserId, Now = now }, cancellationToken: ct));

        // The count is read back after the increment so the threshold check sees this failure
        // included.
        var failed = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT failed_login_count FROM patron_users WHERE id=@Id", new { Id = patronUserId }, cancellationToken: ct));
        if (failed >= MaxFailedLogins)
        {
            var lockedUntil = now.Add(LockoutDuration);
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE patron_users SET locked_until=@LockedUntil, updated_at=@Now WHERE id=@Id",
                new { Id = patronUserId, LockedUntil = lockedUntil, Now = now }, cancellationToken: ct));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears the forced-change flag but leaves the failure count and lock as they are; the version
    /// bump and event happen only when the id matches a row.
    /// </summary>
    public Task ChangePasswordAsync(string patronUserId, string newPassword, CancellationToken ct) =>
        UpdateAndEmitAsync(patronUserId,
            "UPDATE patron_users SET password_hash=@Hash, must_change_password=FALSE, updated_at=@Now, password_changed_at=@Now WHERE id=@Id",
            new { Id = patronUserId, Hash = Argon2.Hash(newPassword), Now = _clock.GetUtcNow() }, previousEmail: null, ct);

    /// <summary>
    /// Unlike ChangePasswordAsync, this forces a change at next login and also clears the failure
    /// count and lock.
    /// </summary>
    public Task ResetPasswordAsync(string patronUserId, string newTemporaryPassword, CancellationToken ct) =>
        UpdateAndEmitAsync(patronUserId,
            @"UPDATE patron_users
   SET password_hash=@Hash, must_change_password=TRUE, failed_login_count=0, locked_until=NULL, updated_at=@Now,
       password_changed_at=@Now
 WHERE id=@Id",
            new { Id = patronUserId, Hash = Argon2.Hash(newTemporaryPassword), Now = _clock.GetUtcNow() }, previousEmail: null, ct);

    /// <summary>
    /// The old email is read on a separate connection before the update transaction starts, so the
    /// emitted event can carry it as PreviousEmail.
    /// </summary>
    public async Task SetEmailAsync(string patronUserId, string newEmail, CancellationToken ct)
    {
        string? previousEmail;
        using (var conn = _factory.Create())
        {
            conn.Open();
            previousEmail = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT email_normalized FROM patron_users WHERE id=@Id", new { Id = patronUserId }, cancellationToken: ct));
        }

        await UpdateAndEmitAsync(patronUserId,
            "UPDATE patron_users SET email_normalized=@Email, updated_at=@Now WHERE id=@Id",
            new { Id = patronUserId, Email = Normalize(newEmail), Now = _clock.GetUtcNow() }, previousEmail, ct);
    }

    /// <summary>
    /// Runs the given update and the event emit in one transaction; when the update matches no row,
    /// nothing is emitted and the empty transaction commits.
    /// </summary>
    private async Task UpdateAndEmitAsync(string patronUserId, string sql, object parameters,
        string? previousEmail, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var rows = await conn.ExecuteAsync(new CommandDefinition(sql, parameters, tx, cancellationToken: ct));
            if (rows > 0)
            {
                // Password/email changes bump the version.
                await PatronUserEvents.EmitAsync(conn, tx, _dialect, patronUserId, previousEmail, ct);
            }
            tx.Commit();
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Trims and lower-cases with the invariant culture; both stored and searched emails pass
    /// through here.
    /// </summary>
    private static string Normalize(string email) => email.Trim().ToLowerInvariant();

    /// <summary>
    /// Reads outside any transaction; Dapper's QuerySingleOrDefault throws if the query returns
    /// more than one row.
    /// </summary>
    private static async Task<PatronUserRecord?> QueryRecordAsync(IDbConnection conn, string sql, object parameters, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(sql, parameters, cancellationToken: ct));
        if (row is null) return null;

        // An empty or null text means no lock; otherwise the text is parsed with the current
        // culture's rules.
        DateTimeOffset? lockedUntil = string.IsNullOrEmpty(row.locked_until) ? null : DateTimeOffset.Parse(row.locked_until);
        return new PatronUserRecord(
            row.id, row.tenant_id, row.installation_id, row.email_normalized, row.password_hash, row.display_name,
            row.is_active, row.must_change_password, (int)row.failed_login_count, lockedUntil);
    }

    /// <summary>
    /// Property names match the snake_case column names so Dapper maps the SELECT without aliases.
    /// </summary>
    private sealed class Row
    {
        public string id { get; set; } = "";
        public string tenant_id { get; set; } = "";
        public string installation_id { get; set; } = "";
        public string email_normalized { get; set; } = "";
        public string password_hash { get; set; } = "";
        public string? display_name { get; set; }
        public bool is_active { get; set; }
        public bool must_change_password { get; set; }
        /// <summary>
        /// Read as long and narrowed to int when building PatronUserRecord.
        /// </summary>
        public long failed_login_count { get; set; }
        public string? locked_until { get; set; }
    }
}
