/*
 * Runs a terminal's admin mode. An unlock attempt first checks that terminal's lockout, then
 * verifies the PIN against the Argon2 hash in its config row. A wrong PIN adds to a failure count,
 * while a right one issues a random hex ticket that is kept in memory. Later requests present that
 * ticket to IsTicketValid, which accepts it until it expires or until Lock or
 * RecordShellActionAsync removes it. Throttles and tickets are kept per terminal id in concurrent
 * dictionaries. Wrong PINs, successful unlocks and shell actions each write an audit_logs row.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Isopoh.Cryptography.Argon2;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// Menü ekranı terminalinin yönetici modunun sunucu tarafı: PIN denetimi, hatalı denemelerde
/// artan kilit süresi, süreli yönetici çipi ve denetim kaydı.
/// </summary>
public sealed class MenuScreenAdminService
{
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(10);
    public const string TicketHeader = "X-Menu-Screen-Admin-Ticket";

    /// <summary>Yönetici modunun kabuk eylemleri.</summary>
    public const string ShellRestart = "restart";
    public const string ShellExit = "exit";
    public const string ShellReturnToPos = "return_to_pos";

    /// <summary>5 hatada kilit; kilitler üst üste 60→120→240→480→900 sn (üst sınır 15 dk).</summary>
    private const int MaxFailures = 5;
    private static readonly TimeSpan BaseLock = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaxLock = TimeSpan.FromMinutes(15);

    private readonly MenuScreenConfigRepository _configs;
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly ILogger<MenuScreenAdminService> _log;

    /// <summary>
    /// Keyed by terminal id alone, so every unlock call for one terminal shares the same Throttle
    /// object and its Gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, Throttle> _throttles = [];
    /// <summary>
    /// Holds at most one ticket per terminal, and a later unlock overwrites the previous ticket.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Ticket, DateTimeOffset ExpiresAt)> _tickets = [];

    public MenuScreenAdminService(MenuScreenConfigRepository configs, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, ILogger<MenuScreenAdminService> log)
    {
        _configs = configs; _factory = factory; _dialect = dialect; _clock = clock; _log = log;
    }

    /// <summary>PIN ile açılış: başarıda süreli yönetici çipi verilir.</summary>
    public async Task<UnlockResult> UnlockAsync(AuthenticatedScope scope, string pin, CancellationToken ct)
    {
        // The lock check and the failure count are separate critical sections, with the PIN verify
        // running between them outside any lock; Gate lets only one attempt per terminal run at a time.
        var throttle = _throttles.GetOrAdd(scope.TerminalId, _ => new Throttle());
        await throttle.Gate.WaitAsync(ct);
        try
        {
            // A single timestamp serves the lock check, the new LockedUntil and the ticket expiry,
            // so all three agree within one attempt.
            var now = _clock.GetUtcNow();
            lock (throttle)
            {
                // Rounds the remaining time up, so 12.3 s left is reported as 13 and the client
                // cannot retry too early.
                if (throttle.LockedUntil > now)
                    return UnlockResult.Locked((int)Math.Ceiling((throttle.LockedUntil - now).TotalSeconds));
            }

            // A missing row or an empty hash returns PIN_NOT_SET without counting a failure and
            // without writing an audit row.
            var row = await _configs.GetAsync(scope.TenantId, scope.TerminalId, ct);
            var hash = row?.AdminPinHash;
            if (string.IsNullOrEmpty(hash))
                return UnlockResult.Fail("MENU_SCREEN_ADMIN_PIN_NOT_SET",
                    "Bu menü ekranı için yönetici PIN'i tanımlı değil.");

            // Kısa/geçersiz PIN doğrulanmaz bile; hatalı deneme sayılır.
            var ok = pin is { Length: >= 4 and <= 8 } && pin.All(char.IsAsciiDigit) && Verify(hash, pin);

            if (!ok)
            {
                int retryAfter = 0;
                lock (throttle)
                {
                    // The first four failures return PIN_WRONG with retryAfter 0. The fifth starts
                    // a lock and resets Failures, so five more misses after the lock ends start
                    // the next, longer lock. LockCount is reset only by a successful unlock.
                    throttle.Failures++;
                    if (throttle.Failures >= MaxFailures)
                    {
                        throttle.LockCount++;
                        // The shift exponent is capped at 4, so LockCount 5 gives 60×16 = 960 s,
                        // which MaxLock cuts to 900. Every later lock stays at 900.
                        var dur = TimeSpan.FromTicks(Math.Min(MaxLock.Ticks,
                            BaseLock.Ticks * (1L << Math.Min(throttle.LockCount - 1, 4))));
                        throttle.LockedUntil = now + dur;
                        throttle.Failures = 0;
                        retryAfter = (int)dur.TotalSeconds;
                    }
                }
                _log.LogWarning("menu_screen_admin_unlock_failed terminal_id={TerminalId} locked_for_s={RetryAfter}",
                    scope.TerminalId, retryAfter);
                // AuditAsync catches and logs its own errors, so a failed audit write does not
                // change the result returned to the caller.
                await AuditAsync(scope, "MENU_SCREEN_ADMIN_UNLOCK_FAILED", new { retryAfter }, ct);
                return retryAfter > 0
                    ? UnlockResult.Locked(retryAfter)
                    : UnlockResult.Fail("MENU_SCREEN_ADMIN_PIN_WRONG", "PIN hatalı.");
            }

            lock (throttle) { throttle.Failures = 0; throttle.LockCount = 0; }
            // 24 random bytes become 48 uppercase hex characters.
            var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            var expires = now + TicketLifetime;
            _tickets[scope.TerminalId] = (ticket, expires);
            await AuditAsync(scope, "MENU_SCREEN_ADMIN_UNLOCK", null, ct);
            return UnlockResult.Success(ticket, expires);
        }
        finally
        {
            throttle.Gate.Release();
        }
    }

    /// <summary>Yönetici modundan çıkış: terminalin yönetici çipi silinir.</summary>
    public void Lock(string terminalId) => _tickets.TryRemove(terminalId, out _);

    /// <summary>Terminalin süresi dolmamış yönetici çipini sunup sunmadığını sabit zamanlı
    /// karşılaştırmayla denetler; süresi dolan çip silinir.</summary>
    public bool IsTicketValid(string terminalId, string? presented)
    {
        if (string.IsNullOrEmpty(presented) || !_tickets.TryGetValue(terminalId, out var t)) return false;
        // An expired ticket is removed only here, when it is presented, or by Lock.
        if (t.ExpiresAt <= _clock.GetUtcNow()) { _tickets.TryRemove(terminalId, out _); return false; }
        // Both sides are compared as ASCII bytes in constant time. Any length difference rejects
        // the ticket.
        var a = Encoding.ASCII.GetBytes(t.Ticket);
        var b = Encoding.ASCII.GetBytes(presented);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    public async Task RecordShellActionAsync(AuthenticatedScope scope, string action, CancellationToken ct)
    {
        // The action is upper-cased into the audit name, so "return_to_pos" becomes
        // MENU_SCREEN_SHELL_RETURN_TO_POS.
        await AuditAsync(scope, "MENU_SCREEN_SHELL_" + action.ToUpperInvariant(), null, ct);
        // Kabuk eyleminden sonra yönetici çipi her zaman düşürülür.
        Lock(scope.TerminalId);
    }

    private static bool Verify(string hash, string pin)
    {
        // A malformed stored hash that makes the verifier throw is treated as a wrong PIN and
        // therefore counts as a failure.
        try { return Argon2Verifier.Verify(hash, pin); }
        catch { return false; }
    }

    /// <summary>
    /// Writes one audit_logs row on its own connection, using the terminal id as entity_id. On
    /// Postgres the serialized JSON detail is cast to jsonb; other dialects bind it as text. A null
    /// detail leaves new_value NULL. Any exception, including cancellation, is logged and
    /// swallowed.
    /// </summary>
    private async Task AuditAsync(AuthenticatedScope scope, string action, object? detail, CancellationToken ct)
    {
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            var now = _clock.GetUtcNow();
            var payload = _dialect == SqlDialect.Postgres ? "CAST(@New AS jsonb)" : "@New";
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO audit_logs (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)\r\n" +
                $"VALUES (@Id, @T, @B, @Term, @User, @Action, 'menu_screen_terminal', @Term, NULL, {payload}, @Now)",
                new
                {
                    Id = Ulid.NewUlid(now), T = scope.TenantId, B = scope.BranchId,
                    Term = scope.TerminalId, User = scope.UserId, Action = action,
                    New = detail is null ? null : System.Text.Json.JsonSerializer.Serialize(detail), Now = now,
                }, cancellationToken: ct));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "menu_screen_admin_audit_failed action={Action} terminal_id={TerminalId}",
                action, scope.TerminalId);
        }
    }

    /// <summary>
    /// Fields other than Gate are read and written only while holding a lock on the instance.
    /// </summary>
    private sealed class Throttle { public int Failures; public DateTimeOffset LockedUntil; public int LockCount; public readonly SemaphoreSlim Gate = new(1, 1); }

    /// <summary>
    /// Ok is true only through Success. RetryAfterSeconds is nonzero only through Locked, and Fail
    /// and Locked carry a code for the client.
    /// </summary>
    public sealed record UnlockResult(bool Ok, string? Ticket, DateTimeOffset? ExpiresAt,
        string? Code, string? Message, int RetryAfterSeconds)
    {
        public static UnlockResult Success(string ticket, DateTimeOffset expires)
            => new(true, ticket, expires, null, null, 0);
        public static UnlockResult Fail(string code, string message) => new(false, null, null, code, message, 0);
        public static UnlockResult Locked(int retryAfter) => new(false, null, null, "MENU_SCREEN_ADMIN_LOCKED",
            $"Çok fazla yanlış deneme; {retryAfter} sn bekleyin.", retryAfter);
    }
}
