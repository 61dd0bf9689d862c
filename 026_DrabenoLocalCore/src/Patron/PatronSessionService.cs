/*
 * Issues and manages patron login sessions whose refresh tokens rotate and are stored only as
 * SHA-256 hex hashes, with every lookup scoped by tenant. CreateSessionAsync writes a session row
 * and a first refresh-token row that share one expiry, and it records the device when an id is
 * given. ValidateSessionAsync checks the session and its user, then bumps last_seen_at.
 * RotateRefreshTokenAsync exchanges a valid refresh token for a new one and slides the session
 * expiry forward. The revoke methods stamp sessions and their open refresh tokens. Each public
 * method opens its own connection from the factory and takes the current time from the injected
 * clock.
 */
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Patron portal oturumları ve rotasyonlu refresh token'ları. Oturum, refresh satırı ve aygıt kaydı ayrı komutlarla yazılır;
/// rotasyonda eski refresh token tek bir transaction içinde iptal edilip yerine yenisi üretilir.
/// </summary>
public sealed class PatronSessionService : IPatronSessionService
{
    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;
    /// <summary>
    /// The dialect renders timestamp columns as text, so they map onto the string properties of the
    /// row classes and are parsed in C#.
    /// </summary>
    private readonly SqlDialect _dialect;

    public PatronSessionService(IDbConnectionFactory factory, TimeProvider clock, SqlDialect dialect)
    {
        _factory = factory;
        _clock = clock;
        _dialect = dialect;
    }

    public async Task<(string SessionId, string RawRefreshToken)> CreateSessionAsync(
        string tenantId, string patronUserId, string? deviceId, string? deviceLabel, string? ipAddress, string? userAgent,
        TimeSpan sessionLifetime, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // The session id is a ULID built from the same instant that is stored as created_at and
        // last_seen_at.
        var sessionId = Ulid.NewUlid(now);
        // The session and its first refresh token get the same expiry: with a 30-day lifetime,
        // both end exactly 30 days after now.
        var expiresAt = now.Add(sessionLifetime);

        using var conn = _factory.Create();
        conn.Open();

        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO patron_sessions
             (id, tenant_id, patron_user_id, device_id, ip_address, user_agent, created_at, expires_at, last_seen_at)
            VALUES (@Id, @TenantId, @PatronUserId, @DeviceId, @IpAddress, @UserAgent, @Now, @ExpiresAt, @Now)
            """, new { Id = sessionId, TenantId = tenantId, PatronUserId = patronUserId, DeviceId = deviceId, IpAddress = ipAddress, UserAgent = userAgent, Now = now, ExpiresAt = expiresAt }, cancellationToken: ct));

        // Only the hash is written. The raw token leaves this method once, in the returned tuple,
        // and cannot be rebuilt from the table.
        var raw = IssueRefreshToken();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO patron_refresh_tokens (id, tenant_id, patron_user_id, session_id, token_hash, expires_at, ip_address, created_at)
            VALUES (@Id, @TenantId, @PatronUserId, @SessionId, @TokenHash, @ExpiresAt, @IpAddress, @Now)
            """, new { Id = Ulid.NewUlid(now), TenantId = tenantId, PatronUserId = patronUserId, SessionId = sessionId, TokenHash = Hash(raw), ExpiresAt = expiresAt, IpAddress = ipAddress, Now = now }, cancellationToken: ct));

        // Devices are tracked only when the caller supplies a device id.
        if (deviceId is not null)
        {
            await UpsertDeviceAsync(conn, tenantId, patronUserId, deviceId, deviceLabel, userAgent, now, ct);
        }

        return (sessionId, raw);
    }

    public async Task<PatronSessionValidation> ValidateSessionAsync(string tenantId, string sessionId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var now = _clock.GetUtcNow();

        // The join on patron_users lets a deactivated user fail validation without any change to
        // session rows. The tenant_id filter stops a session id from another tenant from matching.
        var row = await conn.QuerySingleOrDefaultAsync<SessionRow>(new CommandDefinition(
            $"""
            SELECT s.patron_user_id AS PatronUserId, {_dialect.TimestampAsText("s.expires_at")} AS ExpiresAt,
                   {_dialect.TimestampAsText("s.revoked_at")} AS RevokedAt,
                   u.display_name AS DisplayName, u.email_normalized AS Email, u.is_active AS IsActive
              FROM patron_sessions s
              JOIN patron_users u ON u.id = s.patron_user_id
             WHERE s.id=@SessionId AND s.tenant_id=@TenantId
            """, new { SessionId = sessionId, TenantId = tenantId }, cancellationToken: ct));

        // The session is rejected when it is missing, revoked, belongs to an inactive user, or has
        // expired. An expiry equal to now already counts as expired. On rejection every identity
        // field is null.
        if (row is null || row.RevokedAt is not null || !row.IsActive || DateTimeOffset.Parse(row.ExpiresAt) <= now)
        {
            return new PatronSessionValidation(false, null, null, null);
        }

        // last_seen_at is only bumped for sessions that passed the check above, and that check
        // already matched the tenant.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_sessions SET last_seen_at=@Now WHERE id=@Id",
            new { Id = sessionId, Now = now }, cancellationToken: ct));

        return new PatronSessionValidation(true, row.PatronUserId, row.DisplayName, row.Email);
    }

    public async Task<(string SessionId, string NewRawRefreshToken)?> RotateRefreshTokenAsync(
        string tenantId, string rawRefreshToken, TimeSpan sessionLifetime, CancellationToken ct)
    {
        // Lookup is by hash, so the raw token is never sent to the database.
        var incomingHash = Hash(rawRefreshToken);

        using var conn = _factory.Create();
        conn.Open();
        // The revoke of the old token, the insert of the new one and the session extension share
        // this transaction, so they commit or roll back together.
        using var tx = conn.BeginTransaction();
        try
        {
            var now = _clock.GetUtcNow();
            var row = await conn.QuerySingleOrDefaultAsync<RefreshRow>(new CommandDefinition(
                $"""
                SELECT id, session_id AS SessionId, patron_user_id AS PatronUserId,
                       {_dialect.TimestampAsText("expires_at")} AS ExpiresAt,
                       {_dialect.TimestampAsText("revoked_at")} AS RevokedAt
                  FROM patron_refresh_tokens WHERE token_hash=@Hash AND tenant_id=@TenantId
                """, new { Hash = incomingHash, TenantId = tenantId }, transaction: tx, cancellationToken: ct));

            // Unknown, revoked or expired tokens yield null and change nothing. A revoked token
            // presented again also just yields null, and its session stays as it is.
            if (row is null || row.RevokedAt is not null || DateTimeOffset.Parse(row.ExpiresAt) <= now)
            {
                tx.Rollback();
                return null;
            }

            var newExpiresAt = now.Add(sessionLifetime);
            var newTokenId = Ulid.NewUlid(now);
            var newRaw = IssueRefreshToken();

            // The revoked_at IS NULL guard makes the revoke conditional. A second rotation of the
            // same row that reaches this update after the first has revoked it changes zero rows
            // and returns null below.
            var revokedCount = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE patron_refresh_tokens SET revoked_at=@Now, replaced_by_id=@NewId WHERE id=@Id AND revoked_at IS NULL",
                new { Id = row.id, Now = now, NewId = newTokenId }, transaction: tx, cancellationToken: ct));

            if (revokedCount != 1)
            {
                tx.Rollback();
                return null;
            }

            // The new token inherits the session and user from the old row. Unlike the first token
            // written in CreateSessionAsync, it gets no ip_address.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO patron_refresh_tokens (id, tenant_id, patron_user_id, session_id, token_hash, expires_at, created_at)
                VALUES (@Id, @TenantId, @PatronUserId, @SessionId, @TokenHash, @ExpiresAt, @Now)
                """, new { Id = newTokenId, TenantId = tenantId, PatronUserId = row.PatronUserId, SessionId = row.SessionId, TokenHash = Hash(newRaw), ExpiresAt = newExpiresAt, Now = now }, transaction: tx, cancellationToken: ct));

            // Expiry slides: rotating on day 29 of a 30-day lifetime gives the session a fresh 30
            // days from that moment.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE patron_sessions SET expires_at=@ExpiresAt, last_seen_at=@Now WHERE id=@Id",
                new { Id = row.SessionId, ExpiresAt = newExpiresAt, Now = now }, transaction: tx, cancellationToken: ct));

            tx.Commit();
            return (row.SessionId, newRaw);
        }
        catch
        {
            // Any exception, cancellation included, rolls back the whole rotation and is rethrown
            // unchanged.
            tx.Rollback();
            throw;
        }
    }

    public async Task RevokeSessionAsync(string tenantId, string sessionId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var now = _clock.GetUtcNow();

        // The session update has no revoked_at filter, so revoking again overwrites the earlier
        // timestamp. The token update below only touches open tokens, so they can no longer be
        // rotated. The two updates run as separate commands.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_sessions SET revoked_at=@Now WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = sessionId, TenantId = tenantId, Now = now }, cancellationToken: ct));

        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_refresh_tokens SET revoked_at=@Now WHERE session_id=@Id AND tenant_id=@TenantId AND revoked_at IS NULL",
            new { Id = sessionId, TenantId = tenantId, Now = now }, cancellationToken: ct));
    }

    public async Task RevokeAllSessionsAsync(string tenantId, string patronUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var now = _clock.GetUtcNow();

        // Both updates skip rows that are already revoked, so those keep their original
        // revoked_at.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_sessions SET revoked_at=@Now WHERE patron_user_id=@Id AND tenant_id=@TenantId AND revoked_at IS NULL",
            new { Id = patronUserId, TenantId = tenantId, Now = now }, cancellationToken: ct));

        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE patron_refresh_tokens SET revoked_at=@Now WHERE patron_user_id=@Id AND tenant_id=@TenantId AND revoked_at IS NULL",
            new { Id = patronUserId, TenantId = tenantId, Now = now }, cancellationToken: ct));
    }

    public async Task<IReadOnlyList<PatronDeviceInfo>> ListDevicesAsync(string tenantId, string patronUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Devices come back with the most recently seen first.
        var rows = await conn.QueryAsync<DeviceRow>(new CommandDefinition(
            $"""
            SELECT device_id AS DeviceId, device_label AS DeviceLabel,
                   {_dialect.TimestampAsText("first_seen_at")} AS FirstSeenAt,
                   {_dialect.TimestampAsText("last_seen_at")} AS LastSeenAt, is_trusted AS IsTrusted
              FROM patron_devices WHERE tenant_id=@TenantId AND patron_user_id=@PatronUserId
             ORDER BY last_seen_at DESC
            """, new { TenantId = tenantId, PatronUserId = patronUserId }, cancellationToken: ct));

        // DateTimeOffset.Parse throws FormatException if a stored timestamp text cannot be parsed.
        return rows.Select(r => new PatronDeviceInfo(r.DeviceId, r.DeviceLabel, DateTimeOffset.Parse(r.FirstSeenAt), DateTimeOffset.Parse(r.LastSeenAt), r.IsTrusted)).ToList();
    }

    /// <summary>
    /// The upsert selects first and then inserts, keyed by tenant, user and device id. An existing
    /// device only gets last_seen_at and user_agent refreshed, so its label, first_seen_at and
    /// trust flag are kept. A new device starts untrusted.
    /// </summary>
    private static async Task UpsertDeviceAsync(System.Data.IDbConnection conn, string tenantId, string patronUserId, string deviceId, string? deviceLabel, string? userAgent, DateTimeOffset now, CancellationToken ct)
    {
        var existingId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM patron_devices WHERE tenant_id=@TenantId AND patron_user_id=@PatronUserId AND device_id=@DeviceId",
            new { TenantId = tenantId, PatronUserId = patronUserId, DeviceId = deviceId }, cancellationToken: ct));

        if (existingId is not null)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE patron_devices SET last_seen_at=@Now, user_agent=@UserAgent WHERE id=@Id",
                new { Id = existingId, Now = now, UserAgent = userAgent }, cancellationToken: ct));
            return;
        }

        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO patron_devices (id, tenant_id, patron_user_id, device_id, device_label, user_agent, first_seen_at, last_seen_at, is_trusted)
            VALUES (@Id, @TenantId, @PatronUserId, @DeviceId, @DeviceLabel, @UserAgent, @Now, @Now, FALSE)
            """, new { Id = Ulid.NewUlid(now), TenantId = tenantId, PatronUserId = patronUserId, DeviceId = deviceId, DeviceLabel = deviceLabel, UserAgent = userAgent, Now = now }, cancellationToken: ct));
    }

    /// <summary>
    /// 48 random bytes encode to exactly 64 Base64 characters with no padding.
    /// </summary>
    private static string IssueRefreshToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));

    /// <summary>
    /// The result is the uppercase hex of SHA-256 over the UTF-8 bytes, 64 characters long. Lookups
    /// compare it as an exact string, so it must match the format that was stored.
    /// </summary>
    private static string Hash(string raw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));

    /// <summary>
    /// Dapper fills these properties by the column aliases in the query.
    /// </summary>
    private sealed class SessionRow
    {
        public string PatronUserId { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
        public string? RevokedAt { get; set; }
        public string? DisplayName { get; set; }
        public string Email { get; set; } = "";
        public bool IsActive { get; set; }
    }

    private sealed class RefreshRow
    {
        /// <summary>
        /// The lowercase name matches the unaliased id column in the rotation query.
        /// </summary>
        public string id { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string PatronUserId { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
        public string? RevokedAt { get; set; }
    }

    private sealed class DeviceRow
    {
        public string DeviceId { get; set; } = "";
        public string? DeviceLabel { get; set; }
        public string FirstSeenAt { get; set; } = "";
        public string LastSeenAt { get; set; } = "";
        public bool IsTrusted { get; set; }
    }
}
