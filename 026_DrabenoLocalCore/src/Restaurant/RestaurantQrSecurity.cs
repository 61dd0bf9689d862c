/*
 * Gates public QR ordering for a restaurant branch and keeps QR sessions server-side in
 * restaurant_qr_sessions. LoadSettingsAsync reads and clamps the branch settings. IsTableOpenAsync
 * and IsServiceUserActiveAsync supply booleans that Evaluate checks in a fixed order to produce an
 * OrderingState. IssueOrRefreshAsync hands out or extends a 32-character lowercase hex session id;
 * ReadSessionId extracts that id from a request, and ValidateAsync checks it against the QR
 * config, revocation, expiry and, for writes, whether the bound check is still open. The bind and
 * release methods move a session's table and check links, and ResolveRateLimitPartition keys rate
 * limiting by client address.
 */
namespace Drabeno.LocalCore.Restaurant;

using System.Data;
using System.Net;
using Dapper;
using Microsoft.AspNetCore.Http;

/// <summary>
/// QR self-service policy engine. Loads QR config settings per branch,
/// enforces the gates a shared QR needs:
///   - self-service master switch,
///   - ordering window (branch local time) so public sales hours can't be abused at night,
///   - open-table requirement for table QRs,
///   - service-user validity (deactivated staff invalidates their QRs),
/// and issues/validates a per-QR-code session (stored server-side, never trust client clock).
/// </summary>
internal static class RestaurantQrSecurity
{
    /// <summary>
    /// ReadSessionId reads this header first and falls back to the "session" query parameter only
    /// when the header is blank.
    /// </summary>
    public const string SessionHeader = "X-Qr-Session";
    /// <summary>
    /// ResolveRateLimitPartition honours this header only when the direct peer is a loopback
    /// address.
    /// </summary>
    public const string ClientIpHeader = "X-Drabeno-Client-Ip";
    public const string ReadRateLimitPolicy = "qr-public-read";
    public const string WriteRateLimitPolicy = "qr-public-write";
    public const string VersionRateLimitPolicy = "qr-version";
    /// <summary>
    /// Used by Settings.Default and by ClampHours, which substitutes it for zero or negative stored
    /// hours.
    /// </summary>
    public const int DefaultSessionHours = 3;

    /// <summary>
    /// LoadSettingsAsync keeps values in range: SessionHours 1–24, PendingSlaMinutes 1–120,
    /// PendingTimeoutMinutes 0–240, and AutoAcceptMode one of AutoAcceptModes. The window strings
    /// pass unchanged to QrMenuResolver.IsWithinWindow.
    /// </summary>
    public sealed record Settings(
        bool RequireOpenTable,
        int SessionHours,
        string? OrderWindowFrom,
        string? OrderWindowUntil,
        string AutoAcceptMode = "per_qr",
        int PendingSlaMinutes = 5,
        int PendingTimeoutMinutes = 0)
    {
        /// <summary>
        /// Returned when a branch has no settings row: no open-table requirement, a 3-hour session,
        /// no window strings and "per_qr" auto-accept.
        /// </summary>
        public static readonly Settings Default = new(false, DefaultSessionHours, null, null);
    }

    /// <summary>
    /// Pure auto-accept resolution shared by menu/plugin/kiosk handoff paths.
    /// Venue handoffs always request another kitchen round, so they never auto-accept.
    /// </summary>
    public static bool EffectiveAutoAccept(Settings s, bool configAutoAccept, bool isTableQr, bool isVenue = false)
        => isVenue ? false : s.AutoAcceptMode switch
        {
            "none" => false,
            "all" => true,
            "takeaway" => !isTableQr,
            _ => configAutoAccept,
        };

    /// <summary>
    /// The comparison is ordinal, so a stored "All" is not a member and LoadSettingsAsync turns it
    /// into "per_qr".
    /// </summary>
    public static readonly HashSet<string> AutoAcceptModes = new(new[] { "per_qr", "none", "takeaway", "all" }, StringComparer.Ordinal);

    public static async Task<Settings> LoadSettingsAsync(IDbConnection conn, IDbTransaction? tx, string branchId, CancellationToken ct)
    {
        // Dapper maps the columns to SettingsRow by name, with the integer columns read as long.
        var row = await conn.QuerySingleOrDefaultAsync<SettingsRow>(new CommandDefinition(
            """
            SELECT require_open_table, session_hours, order_window_from, order_window_until, auto_accept_mode, pending_sla_minutes, pending_timeout_minutes
              FROM restaurant_qr_settings WHERE branch_id=@BranchId
            """, new { BranchId = branchId }, transaction: tx, cancellationToken: ct));
        // A branch without a row gets the defaults instead of an error.
        if (row is null) return Settings.Default;
        // A nonzero require_open_table means true, and a null or unknown mode becomes "per_qr".
        // For example, pending_sla_minutes 0 becomes 1 and pending_timeout_minutes 300 becomes
        // 240.
        return new Settings(row.require_open_table != 0, ClampHours((int)row.session_hours), row.order_window_from, row.order_window_until,
            AutoAcceptModes.Contains(row.auto_accept_mode ?? "") ? row.auto_accept_mode! : "per_qr",
            Math.Clamp((int)row.pending_sla_minutes, 1, 120), Math.Clamp((int)row.pending_timeout_minutes, 0, 240));
    }

    /// <summary>
    /// Examples: 0 or -5 become 3 (the default), 48 becomes 24, and 6 stays 6.
    /// </summary>
    public static int ClampHours(int hours) => Math.Clamp(hours <= 0 ? DefaultSessionHours : hours, 1, 24);

    /// <summary>True when "now" (branch local clock) is inside the configured ordering window. No window = always open.</summary>
    public static bool IsWithinOrderWindow(Settings s, DateTimeOffset now)
        => QrMenuResolver.IsWithinWindow(s.OrderWindowFrom, s.OrderWindowUntil, TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).TimeOfDay);

    /// <summary>
    /// A table counts as open when the caller already knows its open check or when any row in
    /// restaurant_table_sessions for it has status 'Open'.
    /// </summary>
    public static async Task<bool> IsTableOpenAsync(IDbConnection conn, IDbTransaction? tx, string tableId, string? openCheckId, CancellationToken ct)
    {
        // A known open check is enough, so no query is made.
        if (openCheckId is not null) return true;
        var openCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_table_sessions WHERE table_id=@TableId AND status='Open'", new { TableId = tableId }, transaction: tx, cancellationToken: ct));
        return openCount > 0;
    }

    /// <summary>
    /// The user must exist, belong to the same tenant and have is_active = 1; a user id from
    /// another tenant counts as inactive.
    /// </summary>
    public static async Task<bool> IsServiceUserActiveAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string? userId, CancellationToken ct)
    {
        if (userId is null) return true; // shared counter/kiosk QR has no attribution user — valid by design
        var activeCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM users WHERE id=@Id AND tenant_id=@TenantId AND is_active = 1", new { Id = userId, TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        return activeCount > 0;
    }

    /// <summary>
    /// Pure gate evaluation (injectable clock) — overall ordering availability for an already-resolved QR context.
    /// Evaluation order matters: the switch comes first — an ordering-disabled QR stays disabled regardless of the
    /// time window, the service-user check, or table state.
    /// </summary>
    public static OrderingState Evaluate(bool configOrderingEnabled, Settings s, DateTimeOffset now, bool isTableQr, bool tableOpen, bool serviceUserActive)
    {
        if (!configOrderingEnabled)
            return new OrderingState(false, "ORDERING_DISABLED", "Bu menüden sipariş alınmıyor; lütfen personele söyleyin.");
        // The message shows the raw window strings from Settings.
        if (!IsWithinOrderWindow(s, now))
            return new OrderingState(false, "OUTSIDE_HOURS", $"Sipariş saatleri {s.OrderWindowFrom}–{s.OrderWindowUntil}; şu anda sipariş alınmıyor.");
        // This runs before the table check, so an inactive service user reports
        // SERVICE_USER_INACTIVE even at a closed table.
        if (!serviceUserActive)
            return new OrderingState(false, "SERVICE_USER_INACTIVE", "Bu QR'ın servis personeli tanımı pasif; lütfen personele söyleyin.");
        // Only table QRs with RequireOpenTable set need an open table; non-table QRs skip this
        // gate.
        if (isTableQr && s.RequireOpenTable && !tableOpen)
            return new OrderingState(false, "TABLE_NOT_OPEN", "Masa henüz açılmadı. Garsonu çağırın; masa açılınca sipariş verebilirsiniz.");
        return OrderingState.Open;
    }

    /// <summary>
    /// A disabled state carries a reason code for clients and a message for the guest; Open has
    /// both null.
    /// </summary>
    public sealed record OrderingState(bool Enabled, string? Reason, string? Message)
    {
        public static readonly OrderingState Open = new(true, null, null);
    }

    public static string? ReadSessionId(HttpContext http)
    {
        var raw = http.Request.Headers[SessionHeader].ToString();
        if (string.IsNullOrWhiteSpace(raw)) raw = http.Request.Query["session"].ToString();
        raw = raw.Trim();
        // The id must be exactly 32 lowercase hex characters, the format NewSessionId produces.
        // Uppercase or padded-length ids yield null, which ValidateAsync answers with
        // SESSION_REQUIRED.
        return raw.Length == 32 && raw.All(char.IsAsciiHexDigitLower) ? raw : null;
    }

    /// <summary>
    /// 16 random bytes give 32 hex characters, lowercased so that ReadSessionId accepts them.
    /// </summary>
    private static string NewSessionId() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Returns the presented session id when it's still valid for this QR; otherwise issues a new one.
    /// <c>check_id</c> is filled with the current open check when unset and never reset to NULL here,
    /// so order-to-table carries over without a new session id (no QR reprint needed).
    /// </summary>
    public static async Task<(string Id, DateTimeOffset Expires)> IssueOrRefreshAsync(
        IDbConnection conn, IDbTransaction tx, string? presentedId, string tenantId, string branchId, string configId,
        string? openCheckId, Settings s, DateTimeOffset now, CancellationToken ct)
    {
        // The expiry slides on each refresh; at 20:00 with SessionHours 3 it becomes 23:00.
        var expires = now.AddHours(s.SessionHours);
        // Timestamps are stored as round-trip text, which IsAlive parses back with RoundtripKind.
        var nowText = now.ToString("O");

        if (presentedId is not null)
        {
            var row = await LoadAsync(conn, tx, presentedId, ct);
            // A session is reused only for the same QR config, when not revoked and not expired,
            // and when it is either unbound or bound to the current open check. A session bound to
            // any other check falls through and gets a new id.
            if (row is not null && row.qr_config_id == configId && row.revoked_at is null && IsAlive(row, now) && (row.check_id is null || row.check_id == openCheckId))
            {
                // COALESCE fills check_id only while it is NULL, so an existing binding is kept.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_qr_sessions SET last_seen_at=@Now, expires_at=@Exp, check_id=COALESCE(check_id, @CheckId) WHERE id=@Id",
                    new { Now = nowText, Exp = expires.ToString("O"), CheckId = openCheckId, Id = presentedId },
                    transaction: tx, cancellationToken: ct));
                return (presentedId, expires);
            }
        }

        // Before inserting, sessions of this QR config whose expiry is more than a day old are
        // deleted. At noon the cutoff is noon of the previous day.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM restaurant_qr_sessions WHERE qr_config_id=@ConfigId AND expires_at < @Cutoff",
            new { ConfigId = configId, Cutoff = now.AddDays(-1).ToString("O") }, transaction: tx, cancellationToken: ct));

        // A new session starts bound to openCheckId, which may be null, and with no table_id.
        var id = NewSessionId();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO restaurant_qr_sessions (id, tenant_id, branch_id, qr_config_id, check_id, created_at, last_seen_at, expires_at)
            VALUES (@Id, @TenantId, @BranchId, @ConfigId, @CheckId, @Now, @Now, @Exp)
            """, new { Id = id, TenantId = tenantId, BranchId = branchId, ConfigId = configId, CheckId = openCheckId, Now = nowText, Exp = expires.ToString("O") },
            transaction: tx, cancellationToken: ct));
        return (id, expires);
    }

    /// <summary>
    /// Columns map by name; timestamps stay as text and are parsed by IsAlive.
    /// </summary>
    public sealed record SessionRow(string id, string qr_config_id, string? check_id, string expires_at, string? revoked_at, string? table_id);

    /// <summary>
    /// Looks a session up by id only; callers compare qr_config_id themselves.
    /// </summary>
    public static Task<SessionRow?> LoadAsync(IDbConnection conn, IDbTransaction? tx, string id, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<SessionRow>(new CommandDefinition(
            "SELECT id, qr_config_id, check_id, expires_at, revoked_at, table_id FROM restaurant_qr_sessions WHERE id=@Id", new { Id = id }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// An unparsable expires_at counts as expired, and so does an expiry equal to now.
    /// </summary>
    private static bool IsAlive(SessionRow s, DateTimeOffset now)
        => DateTimeOffset.TryParse(s.expires_at, null, System.Globalization.DateTimeStyles.RoundtripKind, out var exp) && exp > now;

    /// <summary>
    /// Returns either the session row or a 401 result, never both.
    /// </summary>
    public static async Task<(SessionRow? Row, IResult? Problem)> ValidateAsync(IDbConnection conn, IDbTransaction? tx, string? presentedId, string configId, DateTimeOffset now, bool forWrite, CancellationToken ct)
    {
        // A missing or malformed id gets SESSION_REQUIRED, which is distinct from SESSION_EXPIRED.
        if (presentedId is null)
            return (null, Results.Json(new { message = "Oturum gerekli; menüyü yeniden okutun.", reason = "SESSION_REQUIRED" }, statusCode: StatusCodes.Status401Unauthorized));

        var row = await LoadAsync(conn, tx, presentedId, ct);
        // An unknown id, a session of another QR, a revoked session and an expired session all get
        // the same SESSION_EXPIRED response.
        if (row is null || row.qr_config_id != configId || row.revoked_at is not null || !IsAlive(row, now))
            return (null, SessionExpiredResult());

        // Only writes require the bound check to still be Open; reads are allowed while it is
        // closed.
        if (forWrite && row.check_id is not null)
        {
            var openCheck = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_checks WHERE id=@Id AND lifecycle_status='Open'", new { Id = row.check_id }, transaction: tx, cancellationToken: ct));
            if (openCheck == 0) return (null, SessionExpiredResult());
        }

        // Unlike IssueOrRefreshAsync, this only touches last_seen_at and does not extend
        // expires_at.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_qr_sessions SET last_seen_at=@Now WHERE id=@Id", new { Now = now.ToString("O"), Id = presentedId }, transaction: tx, cancellationToken: ct));
        return (row, null);
    }

    /// <summary>
    /// On the first binding (table_id NULL), check_id is kept. A move to a different table clears
    /// check_id. The WHERE clause skips the update when the session is already on this table.
    /// </summary>
    public static Task BindTableAsync(IDbConnection conn, IDbTransaction? tx, string sessionId, string tableId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE restaurant_qr_sessions
               SET check_id = CASE WHEN table_id IS NULL OR table_id = @TableId THEN check_id ELSE NULL END,
                   table_id = @TableId
             WHERE id=@Id AND (table_id IS NULL OR table_id <> @TableId)
            """, new { TableId = tableId, Id = sessionId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Returns check_id only when the session belongs to configId and the check is Open; otherwise
    /// it returns null.
    /// </summary>
    public static async Task<string?> OpenBoundCheckAsync(IDbConnection conn, IDbTransaction? tx, string sessionId, string configId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT s.check_id FROM restaurant_qr_sessions s
              JOIN restaurant_checks c ON c.id = s.check_id AND c.lifecycle_status = 'Open'
             WHERE s.id=@Id AND s.qr_config_id=@ConfigId
            """, new { Id = sessionId, ConfigId = configId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Counts the check's non-voided lines that are tagged with this session reference.
    /// </summary>
    public static async Task<bool> HasOwnActiveLinesAsync(IDbConnection conn, IDbTransaction? tx, string lineSessionRef, string checkId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@CheckId AND qr_session_id=@Ref AND NOT is_voided",
            new { CheckId = checkId, Ref = lineSessionRef }, transaction: tx, cancellationToken: ct)) > 0;

    /// <summary>
    /// Clears the link only if the session is still bound to that check, so a session rebound in
    /// between keeps its new check.
    /// </summary>
    public static Task ReleaseCheckAsync(IDbConnection conn, IDbTransaction? tx, string sessionId, string checkId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_qr_sessions SET check_id=NULL WHERE id=@Id AND check_id=@CheckId",
            new { Id = sessionId, CheckId = checkId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Binds only an unbound session; an existing check binding is left unchanged.
    /// </summary>
    public static Task BindCheckAsync(IDbConnection conn, IDbTransaction? tx, string sessionId, string checkId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_qr_sessions SET check_id=@CheckId WHERE id=@Id AND check_id IS NULL", new { CheckId = checkId, Id = sessionId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Shared 401 body for every expired or invalid session case in ValidateAsync.
    /// </summary>
    private static IResult SessionExpiredResult()
        => Results.Json(new { message = "Oturumunuz sona erdi; menüyü yeniden okutun.", reason = "SESSION_EXPIRED" }, statusCode: StatusCodes.Status401Unauthorized);

    public static string ResolveRateLimitPartition(HttpContext http)
    {
        var remote = http.Connection.RemoteIpAddress;
        if (remote is not null && IPAddress.IsLoopback(remote))
        {
            var forwarded = http.Request.Headers[ClientIpHeader].ToString().Trim();
            if (IPAddress.TryParse(forwarded, out var clientIp)) return "remote:" + clientIp;
        }
        return remote?.ToString() ?? "local";
    }

    /// <summary>
    /// Property names match the selected column names so that Dapper can map them; integers arrive
    /// as long and are narrowed in LoadSettingsAsync.
    /// </summary>
    private sealed record SettingsRow(long require_open_table, long session_hours, string? order_window_from, string? order_window_until, string? auto_accept_mode, long pending_sla_minutes, long pending_timeout_minutes);
}
