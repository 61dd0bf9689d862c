/*
 * Guards a kiosk terminal's admin mode behind a PIN and serves admin status and actions.
 * UnlockAsync checks the PIN against the hash from the config repository and throttles failures
 * per terminal with growing lockouts. On success it issues a random ticket, which IsTicketValid
 * later compares and Lock revokes. Throttles and tickets live only in in-memory dictionaries keyed
 * by terminal id. StatusAsync gathers database, sales, session and product figures into one view.
 * UnlockAsync and the three action methods record audit rows through AuditAsync, whose failures
 * are only logged.
 */
using System.Collections.Concurrent;
using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Kiosk;

public sealed class KioskAdminService
{
    public const string TicketHeader = "X-Kiosk-Admin-Ticket";
    /// <summary>
    /// Tickets expire this long after issue, and IsTicketValid drops them once that time is
    /// reached.
    /// </summary>
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Five consecutive failures start a lockout of BaseLock, doubled for each earlier lockout and
    /// capped by MaxLock.
    /// </summary>
    private const int MaxFailures = 5;
    private static readonly TimeSpan BaseLock = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaxLock = TimeSpan.FromMinutes(15);
    private readonly KioskConfigRepository _configs;
    private readonly KioskShellSignals _signals;
    private readonly KioskReadinessTracker _tracker;
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly ILogger<KioskAdminService> _log;
    /// <summary>
    /// One Throttle per terminal id, created on the first unlock attempt and kept for the service's
    /// lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, Throttle> _throttles = new();
    /// <summary>
    /// Holds at most one live ticket per terminal, so a new unlock replaces the previous ticket.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> _tickets = new();

    public KioskAdminService(KioskConfigRepository configs, KioskShellSignals signals, KioskReadinessTracker tracker,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, ILogger<KioskAdminService> log)
    {
        _configs = configs;
        _signals = signals;
        _tracker = tracker;
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _log = log;
    }

    public async Task<KioskAdminUnlockResult> UnlockAsync(AuthenticatedScope scope, string pin, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var throttle = _throttles.GetOrAdd(scope.TerminalId, _ => new Throttle());
        // Attempts on one terminal run one at a time, so each sees the failures recorded before it.
        await throttle.Gate.WaitAsync(ct);
        try
        {
            // The clock is read again after the wait, which may have been long, so the lock check
            // uses the current time.
            now = _clock.GetUtcNow();
            // While still locked, the remaining seconds are reported rounded up without touching
            // the counters or calling the verifier; for example, 12.3 s left gives 13.
            lock (throttle)
                if (throttle.LockedUntil > now)
                    return KioskAdminUnlockResult.Locked((int)Math.Ceiling((throttle.LockedUntil - now).TotalSeconds));

            var hash = await _configs.ResolveAdminPinHashAsync(scope.TenantId, scope.BranchId, scope.TerminalId, ct);
            // A terminal without a PIN hash cannot be unlocked, and this does not count as a
            // failure.
            if (hash is null)
                return KioskAdminUnlockResult.Fail("KIOSK_ADMIN_PIN_NOT_SET", "Bu kiosk için yönetici PIN'i tanımlı değil.");

            // A null PIN, one outside 4–8 characters or one with non-digits fails without hashing
            // and counts toward the throttle like a wrong PIN.
            var ok = pin is not null && pin.Length is >= 4 and <= 8 && pin.All(char.IsAsciiDigit) && Verify(hash, pin);
            if (!ok)
            {
                var retryAfter = 0;
                lock (throttle)
                {
                    throttle.Failures++;
                    if (throttle.Failures >= MaxFailures)
                    {
                        throttle.LockCount++;
                        // The shift is capped at 4, so lockouts last 60, 120, 240 and 480 s, then
                        // 960 s, which is clipped to 900 s for the fifth and later lockouts.
                        var span = TimeSpan.FromTicks(Math.Min(MaxLock.Ticks, BaseLock.Ticks * (1L << Math.Min(throttle.LockCount - 1, 4))));
                        throttle.LockedUntil = now + span;
                        // Failures restart at zero so the next lockout needs five more misses,
                        // while LockCount keeps growing until a success.
                        throttle.Failures = 0;
                        retryAfter = (int)span.TotalSeconds;
                    }
                }
                _log.LogWarning("{Event} terminal_id={TerminalId} locked_for_s={RetryAfter}",
                    "kiosk_admin_unlock_failed", scope.TerminalId, retryAfter);
                await AuditAsync(scope, "KIOSK_ADMIN_UNLOCK_FAILED", new { retryAfter }, ct);
                // retryAfter is non-zero only when this failure started a lockout.
                return retryAfter > 0
                    ? KioskAdminUnlockResult.Locked(retryAfter)
                    : KioskAdminUnlockResult.Fail("KIOSK_ADMIN_PIN_WRONG", "PIN hatalı.");
            }

            // Success clears both counters, so the next lockout starts again at 60 s.
            lock (throttle) { throttle.Failures = 0; throttle.LockCount = 0; }
            // 24 random bytes give a 48-character uppercase hex ticket.
            var ticket = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
            var expires = now + TicketLifetime;
            _tickets[scope.TerminalId] = (ticket, expires);
            _log.LogInformation("{Event} terminal_id={TerminalId}", "kiosk_admin_unlocked", scope.TerminalId);
            await AuditAsync(scope, "KIOSK_ADMIN_UNLOCK", null, ct);
            return KioskAdminUnlockResult.Success(ticket, expires);
        }
        finally
        {
            throttle.Gate.Release();
        }
    }

    /// <summary>
    /// Revokes the terminal's ticket at once, and does nothing if none exists.
    /// </summary>
    public void Lock(string terminalId) => _tickets.TryRemove(terminalId, out _);

    public bool IsTicketValid(string terminalId, string presented)
    {
        // Empty tokens and terminals without a ticket fail.
        if (string.IsNullOrEmpty(presented) || !_tickets.TryGetValue(terminalId, out var entry))
            return false;
        // Expiry is inclusive: a ticket at exactly its Expires instant is rejected and removed.
        if (entry.Expires <= _clock.GetUtcNow())
        {
            _tickets.TryRemove(terminalId, out _);
            return false;
        }
        var a = System.Text.Encoding.ASCII.GetBytes(entry.Token);
        var b = System.Text.Encoding.ASCII.GetBytes(presented);
        // FixedTimeEquals keeps the comparison time from depending on how many leading characters
        // match.
        return a.Length == b.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Any exception from the verifier, such as for an unreadable hash, is treated as a mismatch.
    /// </summary>
    private static bool Verify(string hash, string pin)
    {
        try { return Argon2Verifier.Verify(hash, pin); }
        catch { return false; }
    }

    public async Task<KioskAdminStatusView> StatusAsync(AuthenticatedScope scope, KioskConfig config,
        KioskReadinessVerdict verdict, CancellationToken ct)
    {
        // One connection serves all the queries below.
        using var conn = _factory.Create();
        conn.Open();
        var dbReachable = true;
        try
        {
            // This is a probe query, and its failure only marks the database as unreachable in the
            // view.
            await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT 1", cancellationToken: ct));
        }
        catch { dbReachable = false; }

        const string LastSaleSql = "SELECT {0} FROM sales\r\n WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND sale_channel=@Channel AND status='Completed'";
        // Gets the latest completed kiosk sale time as text rendered by the dialect, or null when
        // there is none.
        var lastSale = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(string.Format(LastSaleSql, _dialect.TimestampAsText("MAX(completed_at)")),
            new { scope.TenantId, scope.TerminalId, Channel = "kiosk" }, cancellationToken: ct));

        var now = _clock.GetUtcNow();
        // The business day is the calendar day at UTC+3, and since is its start in UTC; at 22:30
        // UTC the +3 clock reads 01:30, so since becomes 21:00 UTC.
        var businessDate = now.ToOffset(TimeSpan.FromHours(3)).Date;
        var business = new DateTimeOffset(businessDate, TimeSpan.FromHours(3));
        var since = business.ToUniversalTime();
        const string SaleTotalsSql = "SELECT COUNT(*) AS Count, {0} AS Total FROM sales\r\n WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND sale_channel=@Channel AND status='Completed'\r\n   AND completed_at >= {1}";
        var saleTotals = await conn.QuerySingleAsync<(long Count, long Total)>(new CommandDefinition(string.Format(SaleTotalsSql, _dialect.AsLong("COALESCE(SUM(grand_total),0)"), _dialect.TimestampFromText("@Since")),
            new { scope.TenantId, scope.TerminalId, Channel = "kiosk", Since = since }, cancellationToken: ct));

        const string SessionTotalsSql = """
            SELECT COALESCE(SUM(CASE WHEN state IN ('BROWSING','CART','CHECKOUT','PAYMENT_PENDING','PAYMENT_IN_PROGRESS','PAYMENT_SUCCESS','RESULT_UNKNOWN','PAYMENT_DECLINED') THEN 1 ELSE 0 END),0) AS Active,
                   COALESCE(SUM(CASE WHEN state='EXPIRED' AND started_at >= @Since THEN 1 ELSE 0 END),0) AS Expired
              FROM kiosk_sessions WHERE terminal_id=@TerminalId
            """;
        // Active counts sessions in any listed in-progress state regardless of age, while Expired
        // counts only those started since the business day began.
        var sessions = await conn.QuerySingleAsync<(long Active, long Expired)>(
            new CommandDefinition(SessionTotalsSql, new { scope.TerminalId, Since = since }, cancellationToken: ct));

        // Counts the tenant's products that are active and not soft-deleted.
        var liveProducts = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM products WHERE tenant_id=@TenantId AND is_active AND deleted_at IS NULL",
            new { scope.TenantId }, cancellationToken: ct));
        // The PIN hash is resolved again only to report whether one is set.
        var pinSet = await _configs.ResolveAdminPinHashAsync(scope.TenantId, scope.BranchId, scope.TerminalId, ct) is not null;
        var consumerErr = _tracker.Last(scope.TerminalId);

        // State is READY when the verdict is ready, DISABLED when the reason is kiosk_disabled,
        // and OUT_OF_SERVICE otherwise; the pending shell signal is peeked, not consumed.
        return new KioskAdminStatusView(
            true,
            true,
            dbReachable,
            verdict.Ready ? "READY" : verdict.Reason == "kiosk_disabled" ? "DISABLED" : "OUT_OF_SERVICE",
            verdict.Reason,
            verdict.TechnicalReason,
            null,
            false,
            "unknown",
            null,
            config.ForcedOutOfService,
            config.Enabled,
            config.Source,
            pinSet,
            lastSale,
            saleTotals.Count,
            saleTotals.Total,
            sessions.Active,
            sessions.Expired,
            liveProducts,
            consumerErr?.Item4,
            typeof(KioskAdminService).Assembly.GetName().Version?.ToString(3) ?? "?",
            _signals.Peek(scope.TerminalId),
            _clock.GetUtcNow());
    }

    public async Task SetOutOfServiceAsync(AuthenticatedScope scope, bool forced, string actorKind, CancellationToken ct)
    {
        // Upserts only the forced out-of-service flag for this terminal, recorded against the
        // scope's user.
        await _configs.UpsertAsync(scope.TenantId, scope.BranchId, new KioskConfigUpsertRequest(TerminalId: scope.TerminalId, ForcedOutOfService: forced), scope.UserId, ct);
        _log.LogInformation("{Event} terminal_id={TerminalId} action=out_of_service forced={Forced} actor={Actor}",
            "kiosk_admin_action", scope.TerminalId, forced, actorKind);
        await AuditAsync(scope, forced ? "KIOSK_OUT_OF_SERVICE_ON" : "KIOSK_OUT_OF_SERVICE_OFF", new { actorKind }, ct);
    }

    /// <summary>
    /// Only logs and audits an action the shell reports; unlike RequestShellActionAsync, it queues
    /// no signal.
    /// </summary>
    public async Task RecordShellActionAsync(AuthenticatedScope scope, string action, string actorKind, CancellationToken ct)
    {
        _log.LogInformation("{Event} terminal_id={TerminalId} action={Action} actor={Actor}",
            "kiosk_admin_action", scope.TerminalId, action, actorKind);
        // The audit action is KIOSK_SHELL_ plus the upper-cased action, so restart gives
        // KIOSK_SHELL_RESTART.
        await AuditAsync(scope, "KIOSK_SHELL_" + action.ToUpperInvariant(), new { actorKind }, ct);
    }

    public async Task RequestShellActionAsync(AuthenticatedScope scope, string action, string actorKind, CancellationToken ct)
    {
        // Replaces any signal still pending for this terminal.
        _signals.Request(scope.TerminalId, action);
        _log.LogInformation("{Event} terminal_id={TerminalId} action={Action} actor={Actor}",
            "kiosk_shell_signal", scope.TerminalId, action, actorKind);
        await AuditAsync(scope, "KIOSK_SHELL_" + action.ToUpperInvariant() + "_REQUESTED", new { actorKind }, ct);
    }

    /// <summary>
    /// Writes one audit_logs row with the terminal as entity, and logs and swallows errors so the
    /// calling action still completes.
    /// </summary>
    private async Task AuditAsync(AuthenticatedScope scope, string action, object? detail, CancellationToken ct)
    {
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            var now = _clock.GetUtcNow();
            // Postgres needs the JSON text cast to jsonb, while other dialects take the text as
            // is.
            var valueExpr = ReferenceEquals(_dialect, SqlDialect.Postgres) ? "CAST(@New AS jsonb)" : "@New";
            // Detail is serialized to JSON, or stored as NULL when absent, and the id is a ULID
            // built from the same timestamp as created_at.
            await conn.ExecuteAsync(new CommandDefinition($"INSERT INTO audit_logs (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)\r\n" +
                "VALUES (" +
                "@Id, @T, @B, @Term, @User, @Action, 'kiosk_terminal', @Term, NULL, " + valueExpr + ", @Now)",
                new { Id = Ulid.NewUlid(now), T = scope.TenantId, B = scope.BranchId, Term = scope.TerminalId,
                      User = scope.UserId, Action = action, New = detail is null ? null : System.Text.Json.JsonSerializer.Serialize(detail), Now = now }, cancellationToken: ct));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "kiosk_admin_audit_failed action={Action} terminal_id={TerminalId}", action, scope.TerminalId);
        }
    }

    /// <summary>
    /// Holds per-terminal state: Gate serializes whole attempts, and the other fields are changed
    /// only inside a lock on the instance.
    /// </summary>
    private sealed class Throttle
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        public int Failures;
        public DateTimeOffset LockedUntil;
        public int LockCount;
    }
}
