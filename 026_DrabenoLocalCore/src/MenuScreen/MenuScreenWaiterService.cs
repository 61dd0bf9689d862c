/*
 * Handles waiter mode on a menu screen terminal. A four-digit PIN is trimmed and checked, turned
 * into a tenant-scoped SHA-256 lookup key, and matched against users; a match yields a session cut
 * down to the check permission. UnlockAsync keeps per-terminal failure counters in an in-memory
 * dictionary, runs one attempt per terminal at a time through a semaphore, and locks the terminal
 * for growing periods after repeated misses. SetPinAsync writes the same key inside a transaction
 * once the caller may manage the target's roles and no active account holds it, while
 * ListPinsAsync reports only whether a key exists. Unlock outcomes and PIN changes go to
 * audit_logs, and an audit failure is only logged.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// Garson modu (menü ekranı v2). Garson, ekranda PIN'ini doğrular ve adisyon yetkisiyle
/// sınırlı bir oturum açılır. Yanlış PIN denemeleri cihaz (terminal) başına sayılır; art arda
/// hatalarda cihaz giderek uzayan sürelerle kilitlenir. <br/>
/// Güvenlik sınırı {@link MenuScreenWaiterSurface}: garson oturumu YALNIZ adisyon endpoint'lerini
/// kullanır; ödeme/ayar/rapor/personel/stok yüzeyi hiçbir koşulda erişilemez.
/// </summary>
public sealed class MenuScreenWaiterService
{
    public readonly static System.TimeSpan SessionLifetime = System.TimeSpan.FromMinutes(10);

    public const int PinLength = 4;
    /// <summary>
    /// Misses counted since the last lock or success; the fifth miss triggers a lock and resets the
    /// count to zero.
    /// </summary>
    private const int MaxFailures = 5;
    /// <summary>
    /// Length of the first lock; each later consecutive lock doubles it until MaxLock caps it.
    /// </summary>
    private readonly static System.TimeSpan BaseLock = System.TimeSpan.FromSeconds(60);
    private readonly static System.TimeSpan MaxLock = System.TimeSpan.FromMinutes(15);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly System.TimeProvider _clock;
    private readonly AuthService _auth;
    private readonly MenuScreenConfigRepository _configs;
    private readonly ILogger<MenuScreenWaiterService> _log;
    /// <summary>
    /// Keyed by terminal id; an entry is created on the first unlock attempt and stays until
    /// ClearThrottle removes it or the process ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, Throttle> _throttles = new();

    public MenuScreenWaiterService(IDbConnectionFactory factory, SqlDialect dialect,
        System.TimeProvider clock, AuthService auth, MenuScreenConfigRepository configs, ILogger<MenuScreenWaiterService> log)
    { _factory = factory; _dialect = dialect; _clock = clock; _auth = auth; _configs = configs; _log = log; }

    /// <summary>"Kullanıcının bu şubede (ya da şubesiz bir rolle) adisyon yetkisi var mı" — CASE WHEN.</summary>
    private const string CanWaiterSql =
        "CASE WHEN EXISTS (\r\n    SELECT 1 FROM user_roles ur\r\n      JOIN roles r ON r.id=ur.role_id AND r.tenant_id=u.tenant_id AND r.deleted_at IS NULL\r\n      JOIN role_permissions rp ON rp.role_id=r.id\r\n     WHERE ur.user_id=u.id AND (ur.branch_id IS NULL OR ur.branch_id=@BranchId)\r\n       AND rp.permission IN ('restaurant.check.manage', '*')) THEN 1 ELSE 0 END";

    /// <summary>Kırpılmış PIN tam 4 rakamsa onu, değilse null döner.</summary>
    public static string? NormalizePin(string? pin)
    {
        var digits = pin?.Trim();
        // Surrounding whitespace is dropped, but inner spaces, letters and non-ASCII digits make
        // the result null. For example, " 0427 " gives "0427", while "04 27" and "12345" give
        // null.
        return digits is { Length: PinLength } && digits.All(char.IsAsciiDigit) ? digits : null;
    }

    /// <summary>PIN'in arama anahtarı — tenant kimliği ve PIN'den SHA-256 ile türetilir.</summary>
    public static string ComputeLookup(string tenantId, string pin)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "drabeno.menu-screen.waiter-pin.v1|" + tenantId + "|" + pin)));

    /// <summary>
    /// PIN ile oturum aç. Önce cihaz kilitliyse reddedilir; sonra cihazda garson modu kapalıysa
    /// reddedilir. PIN'in anahtarı etkin bir kullanıcıya eşleşmiyorsa cihazın başarısız sayacı
    /// artar (sınırda cihaz kilitlenir); eşleştiyse sayaç sıfırlanır ve kullanıcı bu terminalde
    /// adisyon yetkisine sahipse yalnız adisyon izniyle bir oturum açılır.
    /// </summary>
    public async Task<UnlockResult> UnlockAsync(
        Auth.AuthenticatedScope screen, string pin, CancellationToken ct)
    {
        // Counters are kept in memory per terminal id, not per user, so they reset when the
        // process restarts. The lock is checked before the PIN, so even a correct PIN is refused
        // while the device is locked. Attempts on one terminal run one at a time, so each sees the
        // failures recorded before it.
        var throttle = _throttles.GetOrAdd(screen.TerminalId, _ => new Throttle());
        // The wait sits before the try block, so a cancellation while waiting throws without
        // releasing a gate this call never acquired.
        await throttle.Gate.WaitAsync(ct);
        try
        {
            // A single timestamp per attempt serves both the lock check and the start of any new
            // lock.
            var now = _clock.GetUtcNow();
            // The remaining wait is rounded up, so 59.2 seconds left is reported as 60.
            lock (throttle)
                if (throttle.LockedUntil > now)
                    return Locked((int)Math.Ceiling((throttle.LockedUntil - now).TotalSeconds));

            // A terminal with no stored config falls back to MenuScreenSettings.Default.
            var config = await _configs.GetAsync(screen.TenantId, screen.TerminalId, ct);
            var settings = config?.Settings ?? MenuScreenSettings.Default;
            // This refusal leaves the failure counter untouched, so attempts on a disabled screen
            // neither count toward nor trigger a lock.
            if (!settings.WaiterModeEnabled)
                return UnlockResult.Fail("MENU_SCREEN_WAITER_MODE_DISABLED", "Bu ekranda garson modu kapalı (Arka Ofis › Menü Ekranı).", 409);

            // A malformed PIN skips the query and leaves userId null, so it counts as a miss just
            // like a wrong four-digit PIN.
            var normalized = NormalizePin(pin);
            string? userId = null;
            if (normalized is not null)
            {
                using var conn = _factory.Create();
                conn.Open();
                // Only active, non-deleted users of the screen's tenant can match. The key
                // includes the tenant id, so the same PIN gives different keys in different
                // tenants.
                userId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT id FROM users\r\n WHERE tenant_id=@TenantId AND waiter_pin_lookup=@Lookup AND deleted_at IS NULL AND "
                    + _dialect.BoolAsInt("is_active") + "=1", new { screen.TenantId, Lookup = ComputeLookup(screen.TenantId, normalized) }, cancellationToken: ct));
            }

            if (userId is null)
            {
                var retryAfter = 0;
                lock (throttle)
                {
                    // Trace: the fifth miss sets LockCount to 1 and locks for 60 s. The next
                    // rounds of five misses give 120, 240 and 480 s. From the fifth lock on, 60 ×
                    // 16 = 960 s is capped to 900 s. Capping the shift at 4 keeps the multiplier
                    // from overflowing however large LockCount grows.
                    throttle.Failures++;
                    if (throttle.Failures >= MaxFailures)
                    {
                        throttle.LockCount++;
                        var wait = TimeSpan.FromTicks(Math.Min(MaxLock.Ticks, BaseLock.Ticks * (1L << Math.Min(throttle.LockCount - 1, 4))));
                        throttle.LockedUntil = now + wait;
                        // Clearing the misses gives a fresh budget of five once the lock expires,
                        // while LockCount keeps the next lock longer.
                        throttle.Failures = 0;
                        // Lock lengths are whole multiples of 60 seconds, so the int conversion
                        // loses nothing.
                        retryAfter = (int)wait.TotalSeconds;
                    }
                }
                _log.LogWarning("menu_screen_waiter_unlock_failed terminal_id={TerminalId} locked_for_s={RetryAfter}", screen.TerminalId, retryAfter);
                await AuditAsync(screen, null, "MENU_SCREEN_WAITER_UNLOCK_FAILED", new { retryAfter }, ct);
                // The miss that triggers a lock already answers with the 429 lock result; earlier
                // misses answer 401.
                var wrong = retryAfter > 0 ? Locked(retryAfter) : UnlockResult.Fail("MENU_SCREEN_WAITER_PIN_WRONG", "PIN hatalı.", 401);
                return wrong;
            }

            // A matching PIN clears both counters even if the user is rejected just below. After
            // that, the next lock starts again at 60 seconds.
            lock (throttle) { throttle.Failures = 0; throttle.LockCount = 0; }

            // The method passed is the value IsWaiterPrincipal compares against the amr claim.
            var user = await _auth.CreateForVerifiedUserAsync(userId, MenuScreenWaiterSurface.AuthenticationMethod, ct);
            // Oluşan oturum bu ekranın terminaline bağlı değilse garson oturumu açılmaz.
            if (user is null || user.TerminalId != screen.TerminalId)
                return UnlockResult.Fail("MENU_SCREEN_WAITER_NOT_ALLOWED", "Bu kullanıcı bu şubede garson olarak çalışamaz.", 403);
            // Garson oturumu: başka izinleri olsa bile oturuma yalnız adisyon izni atanır.
            if (!user.Permissions.Contains("restaurant.check.manage") && !user.Permissions.Contains("*"))
                return UnlockResult.Fail("MENU_SCREEN_WAITER_NOT_ALLOWED", "Bu kullanıcının adisyon yetkisi yok.", 403);
            // Only a fully successful unlock is audited; the 403 rejections above return without
            // an audit row.
            await AuditAsync(screen, userId, "MENU_SCREEN_WAITER_UNLOCK", null, ct);
            // The permission list is replaced rather than filtered, so a user holding '*' ends up
            // with only the check permission.
            return UnlockResult.Success(user with { Permissions = new[] { "restaurant.check.manage" } });
        }
        finally
        {
            // Runs on every exit, including exceptions from the database or AuthService, so the
            // next attempt on this terminal is not blocked.
            throttle.Gate.Release();
        }
    }

    /// <summary>
    /// Dropping the entry discards both the misses and any active lock; the next attempt creates a
    /// fresh Throttle.
    /// </summary>
    public void ClearThrottle(string terminalId) => _throttles.TryRemove(terminalId, out _);

    private static UnlockResult Locked(int retryAfter) =>
        UnlockResult.Fail("MENU_SCREEN_WAITER_LOCKED", $"Çok fazla yanlış deneme; {retryAfter} sn bekleyin.", 429, retryAfter);

    /// <summary>Bu oturum hâlâ garson modunda geçerli mi: oturumun terminali hâlâ bir MENU_SCREEN
    /// cihazı, cihazın kimlik bilgisi kayıtlı VE garson modu şimdi de AÇIK mı. Yönetici modu
    /// kapatınca eski oturum da geçersiz sayılır.</summary>
    public async Task<bool> IsWaiterModeActiveAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        var tenantId = principal.FindFirstValue("tenant_id");
        var terminalId = principal.FindFirstValue("terminal_id");
        // A principal without tenant or terminal claims is never treated as being in active waiter
        // mode.
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(terminalId)) return false;
        using var conn = _factory.Create();
        conn.Open();
        var terminalKind = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT terminal_kind FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = terminalId, TenantId = tenantId }, cancellationToken: ct));
        // An unknown or deleted terminal yields null and fails this comparison too.
        if (terminalKind != "MENU_SCREEN") return false;
        var config = await _configs.GetAsync(conn, tenantId, terminalId, ct);
        // A stored credential hash and the current setting are both required. Unlike UnlockAsync,
        // a missing config gives false here rather than falling back to default settings.
        return config?.CredentialHash is not null && config.Settings.WaiterModeEnabled;
    }

    /// <summary>Personel garson-PIN özet listesi — YALNIZ PIN VAR/YOK (anahtar dışarı çıkmaz).
    /// Adı "__" ile başlayan sistem kullanıcıları hariç, tenant'ın etkin kullanıcıları.
    /// Her satır, kullanıcının bu şubede adisyon yetkisi olup olmadığını ve çağıranın onun
    /// rollerini yönetip yönetemeyeceğini taşır.</summary>
    public async Task<IReadOnlyList<MenuScreenWaiterPinRow>> ListPinsAsync(
        ClaimsPrincipal actor, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The flag comes from CanWaiterSql against the scope's branch, where roles with no branch
        // count for every branch. The LIKE pattern escapes underscores because _ is a
        // single-character wildcard.
        var rows = await conn.QueryAsync<(string Id, string Username, string FullName, string? Lookup, string? SetAt, long Can)>(new CommandDefinition(
            $"SELECT u.id, u.username, u.full_name, u.waiter_pin_lookup, {_dialect.TimestampAsText("u.waiter_pin_set_at")}, {CanWaiterSql}\r\n  FROM users u\r\n WHERE u.tenant_id=@TenantId AND u.deleted_at IS NULL AND {_dialect.BoolAsInt("u.is_active")}=1\r\n   AND u.username NOT LIKE '\\_\\_%' ESCAPE '\\'\r\n ORDER BY u.full_name, u.username",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // Roles for every user of the tenant are loaded in one query and grouped by user id. The
        // LEFT JOIN keeps roles without permissions as rows with a null Permission, and a user
        // with no roles gets an empty group.
        var roleRows = (await conn.QueryAsync<WaiterPinUserRoleRow>(new CommandDefinition(
            "SELECT ur.user_id AS \"UserId\", r.id AS \"RoleId\", r.code AS \"Code\", rp.permission AS \"Permission\"\r\n  FROM user_roles ur\r\n  JOIN roles r ON r.id=ur.role_id AND r.tenant_id=@TenantId AND r.deleted_at IS NULL\r\n  LEFT JOIN role_permissions rp ON rp.role_id=r.id",
            new { scope.TenantId }, cancellationToken: ct))).ToLookup(row => row.UserId);
        // The timestamp comes back as text and is parsed with the invariant culture, treated as
        // UTC when it has no offset. A null or unparseable value gives a null PinSetAt.
        return rows.Select(r => new MenuScreenWaiterPinRow(
            UserId: r.Id,
            Username: r.Username,
            FullName: r.FullName,
            HasPin: r.Lookup is not null,
            PinSetAt: DateTimeOffset.TryParse(r.SetAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                ? at : (DateTimeOffset?)null,
            CanUseWaiterMode: r.Can != 0,
            // Kullanıcı yönetimiyle aynı kapı: rolü atayamayan biri PIN'i de değiştiremez; bkz. SetPinAsync.
            CanManage: actor.CanManageRoles(roleRows[r.Id].Select(row => (row.RoleId, row.Code, row.Permission)))
        )).ToList();
    }

    public async Task SetPinAsync(
        ClaimsPrincipal actor,
        AuthenticatedScope scope,
        string userId,
        string? pin,
        CancellationToken ct)
    {
        // A null pin means clearing the PIN. A non-null pin must normalize to four digits or the
        // call fails with 400 before any database work.
        string? lookup = null; if (pin is not null) { var n = NormalizePin(pin) ?? throw new MenuScreenValidationException("MENU_SCREEN_WAITER_PIN_INVALID", "Garson PIN'i tam 4 rakam olmalı.", 400); lookup = ComputeLookup(scope.TenantId, n); }
        using var conn = _factory.Create();
        conn.Open();
        // The existence check, permission check, key release, conflict check and write run in one
        // transaction. Throwing before Commit disposes it uncommitted, which rolls the earlier
        // updates back.
        using var tx = conn.BeginTransaction();
        var targetExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM users WHERE id=@UserId AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { UserId = userId, scope.TenantId }, tx, cancellationToken: ct));
        // Inactive users still count as existing here; only deleted ones are rejected.
        if (targetExists == 0) throw new MenuScreenValidationException("MENU_SCREEN_WAITER_USER_NOT_FOUND", "Kullanıcı bulunamadı.", 404);
        if (!await conn.CanManageUserRolesAsync(tx, actor, scope, userId, ct))
            throw new MenuScreenValidationException("MENU_SCREEN_WAITER_PIN_FORBIDDEN", "Bu kullanıcının rolünde sizde olmayan yetkiler var; garson PIN'ini yalnız o rolü atayabilen biri değiştirebilir.", 403);
        var now = _clock.GetUtcNow();
        if (lookup is not null)
        {
            // Releases the key from deleted or inactive accounts, so a PIN left on a former
            // account does not block its reuse.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE users SET waiter_pin_lookup=NULL, waiter_pin_set_at=NULL\r\n WHERE tenant_id=@TenantId AND waiter_pin_lookup=@Lookup AND id<>@UserId\r\n   AND (deleted_at IS NOT NULL OR " + _dialect.BoolAsInt("is_active") + "=0)",
                new { scope.TenantId, Lookup = lookup, UserId = userId }, tx, cancellationToken: ct));
            // Any holder still found after the release is active, so the PIN is refused as taken.
            var conflict = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM users WHERE tenant_id=@TenantId AND waiter_pin_lookup=@Lookup AND id<>@UserId", new { scope.TenantId, Lookup = lookup, UserId = userId }, tx, cancellationToken: ct));
            if (conflict > 0) throw new MenuScreenValidationException("MENU_SCREEN_WAITER_PIN_TAKEN", "Bu PIN başka bir personelde kayıtlı; farklı bir PIN seçin.", 409);
        }
        // When clearing, both the key and its timestamp become null.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE users SET waiter_pin_lookup=@Lookup, waiter_pin_set_at=@SetAt WHERE id=@UserId AND tenant_id=@TenantId",
            new { Lookup = lookup, SetAt = lookup is null ? (DateTimeOffset?)null : now, UserId = userId, scope.TenantId }, tx, cancellationToken: ct));
        tx.Commit();
        // Audited only after the commit, on a separate connection.
        await AuditAsync(scope, userId, lookup is null ? "MENU_SCREEN_WAITER_PIN_CLEARED" : "MENU_SCREEN_WAITER_PIN_SET", null, ct);
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so a failed audit write never undoes a completed unlock
    /// or PIN change. The entity id is the subject user or, when there is none, the terminal id.
    /// Detail is stored as serialized JSON, cast to jsonb on Postgres.
    /// </summary>
    private async Task AuditAsync(AuthenticatedScope scope, string? subjectUserId, string action, object? detail, CancellationToken ct)
    {
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            var now = _clock.GetUtcNow();
            var detailExpression = _dialect == SqlDialect.Postgres ? "CAST(@New AS jsonb)" : "@New";
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO audit_logs (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)\r\nVALUES (@Id, @T, @B, @Term, @User, @Action, 'menu_screen_waiter', @Entity, NULL, " + detailExpression + ", @Now)",
                new { Id = Ulid.NewUlid(now), T = scope.TenantId, B = scope.BranchId, Term = scope.TerminalId, User = scope.UserId, Action = action, Entity = subjectUserId ?? scope.TerminalId, New = detail is null ? null : JsonSerializer.Serialize(detail), Now = now }, cancellationToken: ct));
        }
        catch (Exception ex) { _log.LogError(ex, "menu_screen_waiter_audit_failed action={Action}", action); }
    }

    /// <summary>
    /// Per-terminal attempt state. Gate runs attempts one at a time, and the counters and
    /// LockedUntil are read and written under lock(throttle).
    /// </summary>
    private sealed class Throttle { public readonly SemaphoreSlim Gate = new(1, 1); public int Failures; public DateTimeOffset LockedUntil; public int LockCount; }

    /// <summary>
    /// Dapper fills these properties from the quoted column aliases in the role query of
    /// ListPinsAsync.
    /// </summary>
    private sealed class WaiterPinUserRoleRow
    {
        public string UserId { get; set; } = string.Empty;
        public string RoleId { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string? Permission { get; set; }
    }

    /// <summary>
    /// On failure User is null and Code, Message and StatusCode describe the refusal.
    /// RetryAfterSeconds is non-zero only for the lock result.
    /// </summary>
    public sealed record UnlockResult(Auth.AuthenticatedUser ?User, string ?Code, string ?Message,
        int StatusCode, int RetryAfterSeconds)
    {
        public static UnlockResult Success(Auth.AuthenticatedUser user)
            => new(user, Code: null, Message: null, StatusCode: 200, RetryAfterSeconds: 0);

        public static UnlockResult Fail(string code, string message, int status, int retryAfter = 0)
            => new(null, code, message, status, retryAfter);
    }
}
