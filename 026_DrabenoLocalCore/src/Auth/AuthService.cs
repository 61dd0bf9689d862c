/*
 * Handles sign-in, session checks and password re-checks for a point-of-sale terminal against the
 * local database through Dapper. Both AuthenticateAsync overloads load the terminal from
 * configuration or a paired handheld. They then check the password (an Argon2 hash or the daily
 * SUPER_ADMIN password), update the lockout counters and build an AuthenticatedUser from the
 * user's branch-scoped roles and permissions, opening a shift for plain terminal password logins.
 * ValidateSessionAsync re-checks a signed-in principal's claims against the database and caches
 * the verdict in SessionValidationCache. A separate 60-second cache remembers whether the local
 * terminal was converted to a client device. Every sign-in outcome that reaches the user lookup
 * writes an audit_logs row.
 */
using Dapper;
using System.Data;
using System.Data.Common;
using Argon2 = Isopoh.Cryptography.Argon2.Argon2;
using Isopoh.Cryptography.SecureArray;
using Isopoh.Cryptography.Argon2;
using Drabeno.LocalCore.ClientMode;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing.Modules;
using System.Linq;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// Terminal / tenant / şube kimliği sunucu konfigürasyonundan çözülür — istemciden asla alınmaz.
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// A converted-terminal result stays in use while it is younger than this. For example, a check
    /// stored at t=0 is reused at t=59s and queried again at t=60s, because the comparison is
    /// strictly less-than.
    /// </summary>
    internal static readonly TimeSpan ConvertedCheckTtl = TimeSpan.FromSeconds(60);
    // Beşinci hatalı şifre hesabı LockoutDuration kadar kilitler.
    private const int MaxFailedLogins = 5;
    /// <summary>
    /// Worked example: with 4 earlier failures, RecordFailureAsync writes a count of 5, and since 5
    /// &gt;= MaxFailedLogins it sets locked_until to now plus 15 minutes.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Every public method opens its own connection from this factory and disposes it before
    /// returning.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Read for Terminal:TenantId, the terminal id fallback and the daily admin password settings.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly TerminalIdentity _terminalIdentity;
    /// <summary>
    /// Every timestamp comes from here: lock comparisons, audit times, shift opening and cache
    /// ages.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Chooses the Postgres inet cast in the audit insert and is passed through to ShiftService.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Holds ValidateSessionAsync verdicts, both true and false, keyed by the session's claims and
    /// auth version.
    /// </summary>
    private readonly SessionValidationCache _sessionCache;
    /// <summary>
    /// Resolved once at construction; DailyAdminPassword.Matches receives it to interpret the
    /// current instant.
    /// </summary>
    private readonly TimeZoneInfo _dailySuperAdminTimeZone;
    // Kullanıcı yok/pasif dalında da gerçek Argon2 verify çalıştır (username enumeration:
    // HashedPassword nullable olduğundan Verify atlanınca yanıt süresi sızıyordu).
    private readonly string _dummyHash;
    // Null ise premium depo bağlama yok sayılır ve terminal varsayılan depoya bağlanır.
    private readonly IModuleEntitlementService? _modules;
    // Yerel terminalin istemci cihaza dönüştürülüp dönüştürülmediğinin kısa süreli önbelleği
    // (en fazla ConvertedCheckTtl kadar bayat kalır).
    private volatile ConvertedCheck? _convertedCache;

    public AuthService(
        IDbConnectionFactory factory,
        IConfiguration configuration,
        TimeProvider clock,
        SqlDialect dialect,
        SessionValidationCache sessionCache,
        IModuleEntitlementService? modules = null,
        TerminalIdentity? terminalIdentity = null)
    {
        // terminalIdentity verilmezse configuration'dan oluşturulur.
        _terminalIdentity = terminalIdentity ?? new TerminalIdentity(configuration, null);
        _factory = factory;
        _configuration = configuration;
        _clock = clock;
        _dialect = dialect;
        _sessionCache = sessionCache;
        _modules = modules;
        // The time zone is fixed for the lifetime of this instance, so a configuration change
        // takes effect only when a new AuthService is built.
        _dailySuperAdminTimeZone = DailyAdminPassword.ResolveTimeZone(configuration);
        // The hashed input contains a fresh random GUID, so no supplied password is expected to
        // match. The Argon2id parameters (time cost 3, memory 65536, parallelism 1) make each
        // failing verification still run a full hash computation.
        _dummyHash = Argon2.Hash(
            $"drabeno-dummy-{Guid.NewGuid():N}", 3, 65536, 1, Argon2Type.HybridAddressing);
    }

    /// <summary>
    /// Kullanıcı adı/şifre ile kimlik doğrular.
    /// </summary>
    public async Task<AuthenticatedUser?> AuthenticateAsync(
        LoginRequest request,
        LoginAuditContext auditContext,
        CancellationToken ct)
        => await AuthenticateAsync(request, auditContext, handheld: null, ct);

    /// <summary>
    /// Handheld + cashier ayrı credential endpoint'inden çağrılan genişletilmiş imza.
    /// <paramref name="handheld"/> doluysa terminal kimliği handheld'in eşleşmiş kaydından alınır
    /// (istemci claim'ine asla güvenilmez). Handheld olmadan yalnız terminal-auth (<c>am="pwd"</c>)
    /// akışında vardiya başlatılır.
    /// </summary>
    public async Task<AuthenticatedUser?> AuthenticateAsync(
        LoginRequest request,
        LoginAuditContext auditContext,
        HandheldLoginTarget? handheld,
        CancellationToken ct)
    {
        // A null username becomes empty and a whitespace-only one trims to empty, and both are
        // routed to the daily SUPER_ADMIN path below.
        var username = request.Username?.Trim() ?? string.Empty;
        var password = request.Password;
        // These requests are rejected before any connection is opened. No audit row is written and
        // no failure counter changes, so over-long or PIN-carrying input never touches lockout
        // state.
        if (request.ContainsPin
            || username.Length > 128
            || string.IsNullOrEmpty(password)
            || password.Length > 256)
        {
            return null;
        }

        // One connection serves the terminal lookup, the user query, the counter updates and the
        // audit insert of this attempt.
        using var conn = _factory.Create();
        conn.Open();
        // A handheld's paired terminal id overrides the configured one. LoadTerminalAsync throws
        // if the terminal or any branch warehouse is missing.
        var terminal = await LoadTerminalAsync(conn, handheld?.TerminalId, ct);
        // The single "now" taken here is used for the lock comparison, the failure record and the
        // audit timestamp, so they agree.
        var now = _clock.GetUtcNow();

        // Handheld ve istemci modu dışında, terminal istemci cihaza dönüştürülmüşse oturum açılmaz.
        if (handheld is null && _terminalIdentity.Client is null &&
            await ClientDeviceService.HasActiveDeviceAsync(conn, terminal.TerminalId, ct))
        {
            // The attempt ends with an exception rather than null, and no audit row is written for
            // it.
            throw new TerminalConvertedToClientException(terminal.TerminalId);
        }

        // Kullanıcı adı boşsa günlük SUPER_ADMIN şifresi denenir.
        if (username.Length == 0)
        {
            // Example: a username of "   " trims to empty, so the password is compared only with
            // the daily SUPER_ADMIN password and never with any user's hash.
            return await AuthenticateDailySuperAdminAsync(
                conn, terminal, password, now, auditContext, handheld, ct);
        }

        // The match is case-insensitive within the configured tenant and excludes soft-deleted
        // users. Dapper's QuerySingleOrDefault throws if more than one row matches. The CASTs fit
        // the columns to UserRow's long and string fields, and a NULL locked_until becomes '',
        // which fails TryParse and so counts as unlocked.
        var user = await conn.QuerySingleOrDefaultAsync<UserRow>(new CommandDefinition(
            """
            SELECT id, username, full_name, password_hash, row_version,
                   CAST(CASE WHEN is_active THEN 1 ELSE 0 END AS BIGINT) AS is_active,
                   CAST(failed_login_count AS BIGINT) AS failed_login_count,
                   COALESCE(CAST(locked_until AS TEXT), '') AS locked_until
            FROM users
            WHERE tenant_id=@TenantId AND LOWER(username)=LOWER(@Username) AND deleted_at IS NULL
            """,
            new { terminal.TenantId, Username = username }, cancellationToken: ct));

        // When user is null, user?.is_active != 0 evaluates to true, so isActive alone does not
        // imply the user exists; the branches below also test user is not null.
        var hash = user?.password_hash;
        var hasStoredHash = IsArgon2Hash(hash);
        var isActive = user?.is_active != 0;
        // Missing users, inactive users and users without an Argon2 hash are all verified against
        // the dummy hash, so each outcome runs one Argon2 verification.
        var verified = VerifyHash(hasStoredHash && isActive ? hash! : _dummyHash, password);
        // Kilitli hesapta doğru şifre de reddedilir ve yeni hata sayılmaz.
        var locked = DateTimeOffset.TryParse(user?.locked_until, out var lockedUntil) && lockedUntil > now;

        // All five conditions must hold. An expired lock (locked_until in the past) no longer
        // blocks a correct password.
        if (user is not null && isActive && hasStoredHash && verified && !locked)
        {
            // The reset is skipped when the counter is already zero, which avoids a write on every
            // successful login. It also clears any expired locked_until left behind.
            if (user.failed_login_count > 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE users SET failed_login_count=0, locked_until=NULL, updated_at=@Now WHERE id=@Id",
                    new { Id = user.id, Now = now }, cancellationToken: ct));
            }

            // The result is null when the user holds no live role in this tenant and branch.
            var authenticated = await CreateAuthenticatedUserAsync(conn, terminal, user, "pwd", handheld, ct);
            if (authenticated is null)
            {
                // This outcome runs one more Argon2 verification against the dummy hash. The
                // result is ignored.
                VerifyHash(_dummyHash, password);
            }

            // A role-less user is audited as a failed login with no user id, and its failure
            // counter is not incremented.
            await RecordLoginAuditAsync(conn, terminal, authenticated is null ? null : user.id,
                authenticated is null ? "auth.login.failed" : "auth.login.success", now, auditContext, ct);
            return authenticated;
        }

        // Only existing, active, unlocked users gain a failure. An active user with no usable
        // stored hash also lands here, because the dummy verification cannot succeed for them.
        if (user is not null && isActive && !locked)
        {
            await RecordFailureAsync(conn, user, now, ct);
        }

        // Every non-success outcome is audited. For an unknown username the user id is null, and
        // RecordLoginAuditAsync falls back to the supplied username as the entity id.
        await RecordLoginAuditAsync(conn, terminal, user?.id, "auth.login.failed",
            now, auditContext, ct);
        return null;
    }

    /// <summary>
    /// Daily SUPER_ADMIN sign-in: if the configured daily password matches, it picks the first
    /// eligible SUPER_ADMIN user of the tenant and branch, then audits the result as failed or
    /// "auth.login.daily_admin".
    /// </summary>
    private async Task<AuthenticatedUser?> AuthenticateDailySuperAdminAsync(
        IDbConnection conn,
        TerminalRow terminal,
        string password,
        DateTimeOffset now,
        LoginAuditContext auditContext,
        HandheldLoginTarget? handheld,
        CancellationToken ct)
    {
        // When the feature is disabled, any empty-username attempt is audited as a failed login
        // with no user.
        if (!DailyAdminPassword.IsEnabled(_configuration))
        {
            await RecordLoginAuditAsync(conn, terminal, null, "auth.login.failed", now, auditContext, ct);
            return null;
        }

        // The comparison uses the current instant and the configured time zone; the password is
        // not checked against any user's hash on this path.
        if (!DailyAdminPassword.Matches(password, now, _dailySuperAdminTimeZone))
        {
            await RecordLoginAuditAsync(conn, terminal, null, "auth.login.failed", now, auditContext, ct);
            return null;
        }

        // The role may be tenant-wide (branch_id NULL) or granted for this branch. When several
        // users qualify, ORDER BY u.id LIMIT 1 selects the smallest id. locked_until is selected
        // but not consulted on this path.
        var user = await conn.QuerySingleOrDefaultAsync<UserRow>(new CommandDefinition(
            """
            SELECT DISTINCT u.id, u.username, u.full_name, u.password_hash, u.row_version,
                   CAST(CASE WHEN u.is_active THEN 1 ELSE 0 END AS BIGINT) AS is_active,
                   CAST(u.failed_login_count AS BIGINT) AS failed_login_count,
                   COALESCE(CAST(u.locked_until AS TEXT), '') AS locked_until
            FROM users u
            JOIN user_roles ur ON ur.user_id=u.id
            JOIN roles r ON r.id=ur.role_id
                        AND r.tenant_id=@TenantId
                        AND r.code='SUPER_ADMIN'
                        AND r.deleted_at IS NULL
            WHERE u.tenant_id=@TenantId
              AND (ur.branch_id IS NULL OR ur.branch_id=@BranchId)
              AND u.is_active
              AND u.deleted_at IS NULL
            ORDER BY u.id
            LIMIT 1
            """,
            new { terminal.TenantId, terminal.BranchId }, cancellationToken: ct));

        if (user is null || user.is_active == 0)
        {
            await RecordLoginAuditAsync(conn, terminal, user?.id, "auth.login.failed", now, auditContext, ct);
            return null;
        }

        // This update runs unconditionally, so a successful daily login clears the chosen user's
        // failure count and any lock on it.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE users SET failed_login_count=0, locked_until=NULL, updated_at=@Now WHERE id=@Id",
            new { Id = user.id, Now = now }, cancellationToken: ct));

        // The "daily_admin" method never opens a shift, because CreateAuthenticatedUserAsync opens
        // shifts only for "pwd".
        var authenticated = await CreateAuthenticatedUserAsync(
            conn, terminal, user, "daily_admin", handheld, ct);

        // The role list is rebuilt by CreateAuthenticatedUserAsync, and SUPER_ADMIN must appear in
        // it with an exact, case-sensitive match before the login is accepted.
        if (authenticated is null ||
            !authenticated.Roles.Contains("SUPER_ADMIN", StringComparer.Ordinal))
        {
            await RecordLoginAuditAsync(conn, terminal, user.id, "auth.login.failed", now, auditContext, ct);
            return null;
        }

        await RecordLoginAuditAsync(
            conn, terminal, user.id, "auth.login.daily_admin", now, auditContext, ct);
        return authenticated;
    }

    /// <summary>
    /// Kimliği başka bir yolla doğrulanmış kullanıcı için, rolleri ve izinleriyle oturum kimliği oluşturur.
    /// </summary>
    public async Task<AuthenticatedUser?> CreateForVerifiedUserAsync(
        string userId,
        string authenticationMethod,
        CancellationToken ct)
    {
        // This path always uses the configured terminal, and performs no password check, lockout
        // check or audit insert.
        using var conn = _factory.Create();
        conn.Open();
        var terminal = await LoadTerminalAsync(conn, null, ct);
        var user = await conn.QuerySingleOrDefaultAsync<UserRow>(new CommandDefinition(
            """
            SELECT id, username, full_name, password_hash, row_version,
                   CAST(CASE WHEN is_active THEN 1 ELSE 0 END AS BIGINT) AS is_active,
                   CAST(failed_login_count AS BIGINT) AS failed_login_count,
                   COALESCE(CAST(locked_until AS TEXT), '') AS locked_until
            FROM users
            WHERE id=@UserId AND tenant_id=@TenantId AND deleted_at IS NULL
            """,
            new { UserId = userId, terminal.TenantId }, cancellationToken: ct));
        // Unknown, deleted or inactive users yield null; a lock on the account is not checked
        // here.
        if (user is null || user.is_active == 0)
        {
            return null;
        }

        // Passing "pwd" as the method would open a shift here, since no handheld is supplied.
        return await CreateAuthenticatedUserAsync(conn, terminal, user, authenticationMethod, null, ct);
    }

    /// <summary>
    /// Builds the session identity: roles and permissions come from the user's tenant-wide or
    /// current-branch role grants. It may open a shift, and it returns null when the user has no
    /// roles there.
    /// </summary>
    private async Task<AuthenticatedUser?> CreateAuthenticatedUserAsync(
        IDbConnection conn,
        TerminalRow terminal,
        UserRow user,
        string authenticationMethod,
        HandheldLoginTarget? handheld,
        CancellationToken ct)
    {
        // Only roles of this tenant that are not soft-deleted count, and grants must be
        // tenant-wide or for this branch.
        var roles = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT DISTINCT r.code
            FROM user_roles ur
            JOIN roles r ON r.id=ur.role_id AND r.tenant_id=@TenantId AND r.deleted_at IS NULL
            WHERE ur.user_id=@UserId AND (ur.branch_id IS NULL OR ur.branch_id=@BranchId)
            ORDER BY r.code
            """,
            new { terminal.TenantId, UserId = user.id, terminal.BranchId },
            cancellationToken: ct))).ToArray();

        // Permissions are scoped by the same role and branch rules as the role query above.
        var permissions = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT DISTINCT rp.permission
            FROM user_roles ur
            JOIN roles r ON r.id=ur.role_id AND r.tenant_id=@TenantId AND r.deleted_at IS NULL
            JOIN role_permissions rp ON rp.role_id=r.id
            WHERE ur.user_id=@UserId AND (ur.branch_id IS NULL OR ur.branch_id=@BranchId)
            ORDER BY rp.permission
            """,
            new { terminal.TenantId, UserId = user.id, terminal.BranchId },
            cancellationToken: ct))).ToArray();

        // Personel rollerinden düşürülen izinler oturumda da elenir; <see cref="Permissions.Implicit"/> izinleri eklenir.
        permissions = permissions
            .Where(permission => !Permissions.IsDroppedFromStaffRoles(permission))
            .Union(Permissions.Implicit, StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();

        // A role-less user gets null even though the implicit permissions were just added, so
        // implicit permissions alone never grant a session.
        if (roles.Length == 0)
        {
            return null;
        }

        string? shiftId = null;
        // Shifts open only for terminal password logins; handheld, daily admin and other methods
        // leave shiftId null.
        if (authenticationMethod == "pwd" && handheld is null)
        {
            // Terminal ayarı shift_enabled kapalıysa vardiya açılmaz; ayar yoksa vardiya açılır.
            var shiftEnabled = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(
                """
                SELECT shift_enabled FROM pos_terminal_settings
                 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
                """, new
                {
                    terminal.TenantId,
                    terminal.BranchId,
                    terminal.TerminalId
                }, cancellationToken: ct)) ?? true;

            // The query yields null when no settings row exists, and the ?? true above turns that
            // into an open shift.
            if (shiftEnabled)
            {
                // The clock is read again here instead of reusing the caller's "now", so the shift
                // time can differ slightly from the audit time.
                shiftId = await ShiftService.GetOrOpenShiftAsync(
                    conn, null, _dialect, terminal.TenantId, terminal.BranchId,
                    terminal.TerminalId, user.id, _clock.GetUtcNow(), ct);
            }
        }

        // user.row_version becomes the session's auth version, which ValidateSessionAsync later
        // requires to equal the user's current row_version.
        return new(user.id, user.username, user.full_name, terminal.TenantId, terminal.TenantName,
            terminal.BranchId, terminal.BranchName, terminal.TerminalId, terminal.TerminalName,
            terminal.WarehouseId, user.row_version, authenticationMethod, roles, permissions,
            shiftId,
            // Handheld oturumunda cihaz kimliği handheld'den, aksi halde terminalin istemci kimliğinden gelir.
            handheld?.DeviceId,
            handheld is null ? _terminalIdentity.Client?.DeviceId : null);
    }

    /// <summary>
    /// Reports whether the local terminal now has an active client device, answering from
    /// _convertedCache for up to ConvertedCheckTtl.
    /// </summary>
    private async Task<bool> IsLocalTerminalConvertedAsync(CancellationToken ct)
    {
        var localTerminalId = _terminalIdentity.LocalTerminalId;
        // Without a configured local terminal id, nothing can be converted, and no cache entry is
        // written.
        if (string.IsNullOrEmpty(localTerminalId))
        {
            return false;
        }

        var now = _clock.GetUtcNow();
        // The volatile field is read once into a local, so the age check and the returned value
        // come from the same entry.
        var cached = _convertedCache;
        if (cached is not null && now - cached.At < ConvertedCheckTtl)
        {
            return cached.Converted;
        }

        bool converted;
        try
        {
            // A separate connection is used because ValidateSessionAsync calls this before it
            // opens its own.
            using var conn = _factory.Create();
            conn.Open();
            converted = await ClientDeviceService.HasActiveDeviceAsync(conn, localTerminalId, ct);
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            // Geçici DB hatasında fail-open.
            return false;
        }

        // Concurrent callers may each query and store a result; the last assignment stays in the
        // cache.
        _convertedCache = new ConvertedCheck(converted, now);
        return converted;
    }

    /// <summary>
    /// Oturumun hâlâ geçerli olup olmadığını doğrular: istemci kimliği eşleşiyor mu, yerel terminal
    /// istemci cihaza dönüştürülmüş mü, kullanıcı aktif ve yetki sürümü aynı mı, rolü var mı,
    /// terminal ve depo hâlâ geçerli mi. Sonuç kısa süre önbelleğe alınır.
    /// </summary>
    public async Task<bool> ValidateSessionAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        // Empty device ids on both sides are normalised to null before comparing. A local-terminal
        // session without the claim matches a terminal with no client identity, while any
        // mismatch, including a claim present on only one side, rejects the session.
        var sessionClientDeviceId = principal.FindFirstValue("client_device_id");
        if (!string.Equals(
            string.IsNullOrEmpty(sessionClientDeviceId) ? null : sessionClientDeviceId,
                _terminalIdentity.Client?.DeviceId is { Length: > 0 } expectedClient
                    ? expectedClient
                    : null,
            StringComparison.Ordinal))
        {
            return false;
        }

        // Yerel terminal oturumunda terminal istemci cihaza dönüştürüldüyse oturum geçersizdir.
        var terminalSession = string.IsNullOrEmpty(_terminalIdentity.Client?.DeviceId)
            && string.Equals(
                principal.FindFirstValue("terminal_id"), _terminalIdentity.LocalTerminalId, StringComparison.Ordinal);
        // This check runs before the session cache lookup, so a conversion invalidates sessions
        // within ConvertedCheckTtl no matter what the session cache holds.
        if (terminalSession && await IsLocalTerminalConvertedAsync(ct))
        {
            return false;
        }

        var userId = principal.FindFirstValue(ClaimTypes.NameIdentifier);
        var tenantId = principal.FindFirstValue("tenant_id");
        var branchId = principal.FindFirstValue("branch_id");
        var terminalId = principal.FindFirstValue("terminal_id");
        var warehouseId = principal.FindFirstValue("warehouse_id");
        var authVersionRaw = principal.FindFirstValue("auth_version");
        // NumberStyles.None accepts digits only, so "42" parses while "-1", "+42" or " 42" reject
        // the session.
        if (string.IsNullOrWhiteSpace(userId) ||
            string.IsNullOrWhiteSpace(tenantId) ||
            string.IsNullOrWhiteSpace(branchId) ||
            string.IsNullOrWhiteSpace(terminalId) ||
            string.IsNullOrWhiteSpace(warehouseId) ||
            !long.TryParse(authVersionRaw, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var authVersion))
        {
            return false;
        }

        // The key includes the auth version, so a session issued with an older row_version never
        // shares an entry with one issued with the current row_version.
        var cacheKey = SessionValidationCache.BuildKey(
            userId, tenantId, branchId, terminalId, warehouseId, authVersion);
        // Cached denials are returned as well, so a rejected session stays rejected while its
        // entry remains in the cache.
        if (_sessionCache.TryGet(cacheKey, out var cachedAllowed))
        {
            return cachedAllowed;
        }

        using var conn = _factory.Create();
        conn.Open();
        // The count is 1 only when the user row matches and the user still holds a live role in
        // this branch. The terminal must be active in that tenant and branch, and the warehouse
        // must be undeleted there; a failing condition gives 0.
        const string validateSql = """
            SELECT COUNT(*)
              FROM users u
             WHERE u.id=@UserId
               AND u.tenant_id=@TenantId
               AND u.is_active
               AND u.deleted_at IS NULL
               AND u.row_version=@AuthVersion
               AND EXISTS (
                    SELECT 1
                      FROM user_roles ur
                      JOIN roles r ON r.id=ur.role_id
                                  AND r.tenant_id=u.tenant_id
                                  AND r.deleted_at IS NULL
                     WHERE ur.user_id=u.id
                       AND (ur.branch_id IS NULL OR ur.branch_id=@BranchId))
               AND EXISTS (
                    SELECT 1 FROM terminals t
                     WHERE t.id=@TerminalId AND t.tenant_id=@TenantId
                       AND t.branch_id=@BranchId AND t.is_active AND t.deleted_at IS NULL)
               AND EXISTS (
                    SELECT 1 FROM warehouses w
                     WHERE w.id=@WarehouseId AND w.tenant_id=@TenantId
                       AND w.branch_id=@BranchId AND w.deleted_at IS NULL)
            """;
        var current = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            validateSql,
            new { UserId = userId, TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, WarehouseId = warehouseId, AuthVersion = authVersion },
            cancellationToken: ct));
        // Any count other than exactly 1 is treated as invalid.
        var allowed = current == 1;
        _sessionCache.Set(userId, cacheKey, allowed);
        return allowed;
    }

    /// <summary>
    /// Resolves the terminal's tenant, branch, names and effective warehouse, and throws
    /// InvalidOperationException when configuration or data is missing.
    /// </summary>
    private async Task<TerminalRow> LoadTerminalAsync(IDbConnection conn, string? terminalIdOverride, CancellationToken ct)
    {
        // Precedence: the handheld's terminal id, then the configured terminal identity, otherwise
        // an exception.
        var terminalId = terminalIdOverride
            ?? _terminalIdentity.TerminalId
            ?? throw new InvalidOperationException("Terminal:Id yapılandırılmamış.");
        // The tenant always comes from configuration, so even a handheld's terminal must belong to
        // the configured tenant to be found.
        var tenantId = _configuration["Terminal:TenantId"]
            ?? throw new InvalidOperationException("Terminal:TenantId yapılandırılmamış.");
        // Varsayılan depo şubenin is_default deposudur; terminale bağlı depo yalnız hâlâ aktifse okunur.
        const string sql = """
            SELECT t.id AS TerminalId, t.tenant_id AS TenantId, te.name AS TenantName,
                   t.branch_id AS BranchId, b.name AS BranchName, t.name AS TerminalName,
                   (SELECT w.id FROM warehouses w
                    WHERE w.tenant_id=t.tenant_id AND w.branch_id=t.branch_id AND w.deleted_at IS NULL
                    ORDER BY w.is_default DESC, w.id LIMIT 1) AS WarehouseId,
                   (SELECT w.id FROM warehouses w
                     WHERE w.id=t.warehouse_id AND w.tenant_id=t.tenant_id AND w.branch_id=t.branch_id
                       AND w.is_active=1 AND w.deleted_at IS NULL) AS BoundWarehouseId
            FROM terminals t
            JOIN tenants te ON te.id=t.tenant_id AND te.deleted_at IS NULL
            JOIN branches b ON b.id=t.branch_id AND b.tenant_id=t.tenant_id AND b.deleted_at IS NULL
            WHERE t.id=@TerminalId AND t.tenant_id=@TenantId AND t.is_active AND t.deleted_at IS NULL
            """;
        // The default warehouse prefers is_default, then the lowest id. BoundWarehouseId is
        // non-null only when the terminal's own warehouse is active, undeleted and in the same
        // tenant and branch.
        var terminal = await conn.QuerySingleOrDefaultAsync<TerminalRow>(new CommandDefinition(
            sql, new { TerminalId = terminalId, TenantId = tenantId }, cancellationToken: ct));
        // This covers both a missing or inactive terminal and a branch with no undeleted
        // warehouse.
        if (terminal?.WarehouseId is null)
        {
            throw new InvalidOperationException("Yapılandırılmış terminal veya varsayılan depo bulunamadı.");
        }
        // DepoPremium modülü açıksa terminale bağlı aktif depo varsayılan deponun yerine geçer;
        // aksi halde bağlı depo yok sayılır.
        var boundOk = terminal.BoundWarehouseId is { Length: > 0 } bound
            && !string.Equals(bound, terminal.WarehouseId, StringComparison.Ordinal)
            && _modules is not null;
        if (boundOk
            && await _modules!.IsEnabledAsync("depo_premium", ct))
        {
            // The with-expression returns a copy whose WarehouseId is the bound warehouse;
            // BoundWarehouseId is kept as it was.
            return terminal with { WarehouseId = terminal.BoundWarehouseId };
        }
        return terminal;
    }

    // Verilen kullanıcının şifresini doğrular; başarısız denemeyi sayar.
    public async Task<bool> VerifyPasswordForUserAsync(
        string tenantId, string userId, string password, CancellationToken ct)
    {
        // The tenant comes from the caller rather than configuration, and the checks mirror
        // AuthenticateAsync without writing any audit row.
        if (string.IsNullOrEmpty(password) || password.Length > 256) return false;
        using var conn = _factory.Create();
        conn.Open();
        var user = await conn.QuerySingleOrDefaultAsync<UserRow>(new CommandDefinition(
            """
            SELECT id, username, full_name, password_hash, row_version,
                   CAST(CASE WHEN is_active THEN 1 ELSE 0 END AS BIGINT) AS is_active,
                   CAST(failed_login_count AS BIGINT) AS failed_login_count,
                   COALESCE(CAST(locked_until AS TEXT), '') AS locked_until
            FROM users
            WHERE id=@UserId AND tenant_id=@TenantId AND deleted_at IS NULL
            """,
            new { UserId = userId, TenantId = tenantId }, cancellationToken: ct));
        // The same dummy-hash rule as in AuthenticateAsync applies to missing, inactive and
        // hashless users.
        var hash = user?.password_hash;
        var hasStoredHash = IsArgon2Hash(hash);
        var isActive = user?.is_active != 0;
        var verified = VerifyHash(hasStoredHash && isActive ? hash! : _dummyHash, password);
        var locked = DateTimeOffset.TryParse(user?.locked_until, out var lockedUntil) && lockedUntil > _clock.GetUtcNow();
        if (user is not null && isActive && hasStoredHash && verified && !locked)
        {
            if (user.failed_login_count > 0)
            {
                // Unlike the login path, this reset leaves locked_until as it is; an expired lock
                // value therefore remains stored.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE users SET failed_login_count=0, updated_at=@Now WHERE id=@Id",
                    new { Id = user.id, Now = _clock.GetUtcNow() }, cancellationToken: ct));
            }
            return true;
        }
        // Wrong passwords here raise the same counter as sign-in failures, so re-checks can lock
        // the account too.
        if (user is not null && isActive && !locked) await RecordFailureAsync(conn, user, _clock.GetUtcNow(), ct);
        return false;
    }

    /// <summary>
    /// A value must be longer than 20 characters and start with "$argon2" to count as a hash;
    /// anything else falls back to the dummy hash.
    /// </summary>
    private static bool IsArgon2Hash(string? value)
        => value is { Length: > 20 } && value.StartsWith("$argon2", StringComparison.Ordinal);

    private static bool VerifyHash(string encoded, string credential)
    {
        // Any exception from parsing or verification becomes false, so a malformed stored hash
        // behaves like a wrong password.
        try { return Argon2Verifier.Verify(encoded, credential); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Writes the next failure count from the value read before verification and sets or clears
    /// locked_until. The counter is not reset when a lock expires, so after a 15-minute lock at
    /// count 5 the next failure writes 6, which is still &gt;= 5 and locks the account again.
    /// </summary>
    private async Task RecordFailureAsync(IDbConnection conn, UserRow user, DateTimeOffset now, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE users SET failed_login_count=@Failures, locked_until=@LockedUntil, " +
            "updated_at=@Now WHERE id=@Id",
            new
            {
                Id = user.id,
                Failures = user.failed_login_count + 1,
                LockedUntil = user.failed_login_count + 1 >= MaxFailedLogins ? now.Add(LockoutDuration) : (DateTimeOffset?)null,
                Now = now
            },
            cancellationToken: ct));
    }

    private async Task RecordLoginAuditAsync(
        IDbConnection conn, TerminalRow terminal, string? userId, string action,
        DateTimeOffset now, LoginAuditContext context, CancellationToken ct)
    {
        // Only one of two fixed fragments is interpolated into the SQL. Postgres needs the
        // parameter cast to inet, while other dialects bind the address as given.
        var ipAddressExpression = _dialect == SqlDialect.Postgres ? "CAST(@IpAddress AS inet)" : "@IpAddress";
        // The row id is a ULID generated from the attempt's timestamp.
        await conn.ExecuteAsync(new CommandDefinition(
            $"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              correlation_id, ip_address, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId,
              @Action, 'User', @EntityId, @CorrelationId, {ipAddressExpression}, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(now),
                terminal.TenantId,
                terminal.BranchId,
                terminal.TerminalId,
                UserId = userId,
                Action = action,
                EntityId = userId ?? context.Username ?? "unknown",
                context.CorrelationId,
                context.IpAddress,
                Now = now
            },
            cancellationToken: ct));
    }

    /// <summary>
    /// The stored converted-terminal verdict, with the instant it was read, used for the TTL
    /// comparison.
    /// </summary>
    private sealed record ConvertedCheck(bool Converted, DateTimeOffset At);
    /// <summary>
    /// Property names match the selected column names, so Dapper maps them directly; is_active and
    /// the counter are long because the queries CAST them to BIGINT.
    /// </summary>
    private sealed record UserRow(string id, string username, string full_name,
        string? password_hash, long row_version, long is_active, long failed_login_count,
        string locked_until);
    /// <summary>
    /// Positional names match the SQL aliases in LoadTerminalAsync; WarehouseId holds the effective
    /// warehouse once a bound warehouse has been applied.
    /// </summary>
    private sealed record TerminalRow(string TerminalId, string TenantId, string TenantName, string BranchId,
        string BranchName, string TerminalName, string WarehouseId,
        // terminals.warehouse_id üzerinden bağlı aktif depo (DepoPremium için).
        string? BoundWarehouseId = null);
}
