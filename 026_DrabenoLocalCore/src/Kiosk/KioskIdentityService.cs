/*
 * Manages the kiosk identity of a tenant's terminals in a SQL database through Dapper.
 * Provisioning switches a terminal to KIOSK kind and makes sure the inactive system user exists.
 * It then returns the locally saved secret if its hash still matches the kiosk_configs row, or
 * otherwise issues, hashes and saves a new one. Authentication hashes a presented secret, compares
 * it with kiosk_configs and builds a user whose AuthVersion is the credential version. Session
 * validation later requires that version to be unchanged, so deprovisioning, which increments
 * credential_version, ends sessions already issued.
 */
using System.Data;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Isopoh.Cryptography.Argon2;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Kiosk kimliğinin işletmesi:
/// <list type="bullet">
///   <item>"<c>__kiosk_system__</c>" sistem kullanıcısı — kiosk satışlarını üreten gerçek kullanıcı kimliği.
///         Pasif oluşturulur; login edemez (parola hash'i rastgele bir değerin Argon2 hash'i).</item>
///   <item>Provision: terminali KIOSK tipine çekip kimlik sırrı üretir/döndürür.</item>
///   <item>Token: terminal id + sır eşleşirse kiosk oturumu için kullanıcı kimliği üretir.</item>
/// </list>
/// </summary>
public sealed class KioskIdentityService
{
    /// <summary>Sistem kullanıcısının kullanıcı adı (kiosk kolon yazımları için).</summary>
    public const string SystemUsername = "__kiosk_system__";
    /// <summary>JWT <c>amr</c> claim değeri — bu özel değerin varlığı kiosk oturumudur.</summary>
    public const string AuthenticationMethod = "kiosk";
    /// <summary>Kiosk kullanıcı rolü ve kiosk terminal tipi.</summary>
    public const string RoleName = "KIOSK";

    /// <summary>
    /// Dependencies are injected once and never reassigned. _dialect is used only to render the
    /// boolean column in the terminal scope query, and _clock supplies the timestamps this class
    /// writes.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly KioskConfigRepository _configs;
    private readonly IKioskCredentialStore _credentials;
    private readonly ILogger<KioskIdentityService> _log;

    public KioskIdentityService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        KioskConfigRepository configs, IKioskCredentialStore credentials, ILogger<KioskIdentityService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _configs = configs;
        _credentials = credentials;
        _log = log;
    }

    /// <summary>Kiosk sistem kullanıcısının id'sini döndürür; yoksa oluşturur.</summary>
    public async Task<string> GetOrCreateSystemUserIdAsync(IDbConnection conn, string tenantId, CancellationToken ct)
    {
        // One instant is taken so that created_at, updated_at, any undelete and the ULID seed of
        // the new row all agree.
        var now = _clock.GetUtcNow();

        // The lookup runs first, so an existing user is reused without hashing. A soft-deleted
        // user is also reused and restored by the lookup.
        var existing = await FindSystemUserAsync(conn, tenantId, now, ct);
        if (existing is not null) return existing;

        // Login edilemesin diye rastgele bir değerin Argon2 hash'i atanır.
        var scrambledSeed = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        // The random seed is hashed and then discarded, so no password for this user is known
        // anywhere; the row is also inserted with is_active FALSE.
        var hash = Argon2.Hash(scrambledSeed);

        // If another caller inserts the same tenant and username between the lookup and this
        // insert, ON CONFLICT turns the insert into a no-op instead of a unique-key error, and the
        // re-query below returns the other caller's id.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO users (id, tenant_id, username, full_name, password_hash, is_active, created_at, updated_at)
            VALUES (@Id, @TenantId, @Username, 'Self-Servis Kiosk (Sistem)', @Hash, FALSE, @Now, @Now)
            ON CONFLICT (tenant_id, username) DO NOTHING
            """,
            new { Id = Ulid.NewUlid(now), TenantId = tenantId, Username = SystemUsername, Hash = hash, Now = now },
            cancellationToken: ct));

        // Eşzamanlı provision olsa bile (UNIQUE tenant_id+username) satırını yeniden sorgala.
        return await FindSystemUserAsync(conn, tenantId, now, ct)
            ?? throw new InvalidOperationException("__kiosk_system__ kullanıcısı oluşturulamadı.");
    }

    /// <summary>
    /// Matches on tenant and username regardless of deleted_at. A found row has its deleted_at
    /// cleared as a side effect, so every caller that needs the system user also restores it.
    /// </summary>
    private static async Task<string?> FindSystemUserAsync(IDbConnection conn, string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        var id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM users WHERE tenant_id=@TenantId AND username=@Username",
            new { TenantId = tenantId, Username = SystemUsername }, cancellationToken: ct));
        // When no row exists there is nothing to restore, and the caller decides whether to
        // insert.
        if (id is null) return null;

        // Olası kalıntı "silinmiş" durumunu temizle.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE users SET deleted_at=NULL, updated_at=@Now WHERE id=@Id AND deleted_at IS NOT NULL",
            new { Id = id, Now = now }, cancellationToken: ct));
        return id;
    }

    /// <summary>
    /// Terminali kiosk'a çekip kimlik sırrını üretir/döndürür.
    /// Terminal tipi değişirse <c>row_version</c> yükselir. <paramref name="rotateSecret"/> verilmezse
    /// ve dosyadaki sır veritabanındaki hash ile eşleşiyorsa mevcut sır geri döner.
    /// </summary>
    public async Task<KioskProvisionResponse> ProvisionAsync(AuthenticatedScope actor, string terminalId,
        bool rotateSecret, CancellationToken ct)
    {
        using var conn = _factory.Create();
        // The connection is opened synchronously and disposed when the method returns; the user
        // lookup and the config read below run on it too.
        conn.Open();

        // Filtering by the actor's tenant means a terminal of another tenant, or a soft-deleted
        // one, is reported as not found with status 404.
        var terminal = await conn.QuerySingleOrDefaultAsync<TerminalRow>(new CommandDefinition(
            """
            SELECT id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", terminal_kind AS "TerminalKind",
                   is_active AS "IsActive"
              FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL
            """, new { Id = terminalId, TenantId = actor.TenantId }, cancellationToken: ct))
            ?? throw new KioskValidationException("KIOSK_TERMINAL_NOT_FOUND", "Terminal bulunamadı.", 404);

        // The inactive check runs before the menu-screen check, so an inactive menu screen reports
        // KIOSK_TERMINAL_INACTIVE.
        if (terminal.IsActive == 0)
            throw new KioskValidationException("KIOSK_TERMINAL_INACTIVE", "Terminal pasif; önce aktifleştirin.", 409);
        // MENU_SCREEN terminaller menü ekranı modundadır; kiosk'a çekilmez.
        if (terminal.TerminalKind == "MENU_SCREEN")
            throw new KioskValidationException("KIOSK_TERMINAL_IS_MENU_SCREEN",
                "Bu terminal menü ekranı olarak kurulu; önce Menü Ekranı ayarlarından normal kasaya döndürün.", 409);

        var now = _clock.GetUtcNow();
        // The update runs only when the kind differs. A POS terminal becomes KIOSK with
        // row_version raised by one, while provisioning an already-KIOSK terminal again leaves
        // row_version unchanged.
        if (terminal.TerminalKind != RoleName)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE terminals SET terminal_kind=@Kind, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
                new { Kind = RoleName, Now = now, Id = terminalId }, cancellationToken: ct));
        }

        // The system user must exist before the response is built, because its id is returned to
        // the caller.
        var serviceUserId = await GetOrCreateSystemUserIdAsync(conn, actor.TenantId, ct);
        var existing = await _configs.GetTerminalRowAsync(conn, actor.TenantId, terminal.BranchId, terminalId, ct);

        // The secret is reused only when a hash is already stored and rotation was not requested;
        // every other case falls through to issuing a new secret.
        if (existing?.CredentialHash is not null && !rotateSecret)
        {
            // Dosyadaki sır bu terminale ait ve veritabanı hash'i ile eşleşiyorsa aynı sır geri gönderilir;
            // eşleşmezse yeni sır üretilir.
            var saved = await _credentials.LoadAsync(ct);
            // The saved file must exist, belong to this terminal and hash to the stored value. For
            // example, a file written for terminal A fails the check while terminal B is
            // provisioned, so B receives a new secret.
            if (saved is not null && saved.TerminalId == terminalId && KioskCredentialStore.Hash(saved.Secret) == existing.CredentialHash)
                return new(terminalId, RoleName, serviceUserId, saved.Secret, existing.CredentialVersion, _credentials.FilePath);
            _log.LogWarning("Kiosk sırrı DB'de var ama dosya eşleşmiyor; sır döndürülüyor. terminal={TerminalId}", terminalId);
        }

        // The hash is stored first because SetCredentialAsync returns the credential version, and
        // the saved credential and the response both carry that version.
        var secret = KioskCredentialStore.NewSecret();
        var version = await _configs.SetCredentialAsync(actor.TenantId, terminal.BranchId, terminalId,
            KioskCredentialStore.Hash(secret), actor.UserId, ct);
        await _credentials.SaveAsync(new KioskCredential(actor.TenantId, terminalId, secret, version, now), ct);

        _log.LogInformation("Kiosk provision: terminal={TerminalId} kind=KIOSK serviceUser={UserId} credentialVersion={Version} by={Actor}",
            terminalId, serviceUserId, version, actor.UserId);
        // The response carries the plaintext secret, which in this method is returned only here
        // and in the reuse branch above.
        return new(terminalId, RoleName, serviceUserId, secret, version, _credentials.FilePath);
    }

    /// <summary>
    /// Kiosk rolünü sökme + sırrı düşürme. Terminal POS tipine döner, kimlik sürümü artar
    /// ve yerel kimlik dosyası temizlenir.
    /// </summary>
    public async Task DeprovisionAsync(AuthenticatedScope actor, string terminalId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        var now = _clock.GetUtcNow();
        // The branch id is read because kiosk_configs rows are keyed by tenant, branch and
        // terminal; an unknown or deleted terminal stops here with 404 before anything is changed.
        var branchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT branch_id FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = terminalId, TenantId = actor.TenantId }, cancellationToken: ct))
            ?? throw new KioskValidationException("KIOSK_TERMINAL_NOT_FOUND", "Terminal bulunamadı.", 404);

        // Yalnız KIOSK tipindeki terminal POS'a döner.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE terminals SET terminal_kind=@Kind, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND terminal_kind=@Current",
            new { Kind = "POS", Now = now, Id = terminalId, Current = RoleName }, cancellationToken: ct));

        // Eski sırlı tokenlerin kalan ömründe de geçmemesi için sürüm artar.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE kiosk_configs SET credential_version=credential_version+1, updated_by_user_id=@Actor,
                   updated_at=@Now, row_version=row_version+1
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
            """, new { Actor = actor.UserId, Now = now, TenantId = actor.TenantId, BranchId = branchId, TerminalId = terminalId },
            cancellationToken: ct));

        // The local file is cleared after both updates even when they changed no rows, for example
        // when the terminal was not KIOSK or had no kiosk_configs row.
        await _credentials.ClearAsync(ct);
    }

    /// <summary>
    /// Kiosk token isteğine yanıt: terminal id + kimlik sırrı eşleşirse kiosk oturumu açar.
    /// Hatalı/boş sır için null döner; sır karşılaştırması <see cref="CryptographicOperations.FixedTimeEquals"/> ile
    /// digest üzerinden yapılır. Terminal pasifse veya kiosk kimliği yoksa null.
    /// </summary>
    public async Task<AuthenticatedUser?> AuthenticateAsync(KioskTokenRequest request, CancellationToken ct)
    {
        // A blank terminal id or secret is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(request.TerminalId) || string.IsNullOrWhiteSpace(request.Secret)) return null;

        using var conn = _factory.Create();
        conn.Open();

        // The scope is looked up by terminal id alone. Tenant and branch come from the terminal
        // row, and a non-KIOSK or inactive terminal yields null just like an unknown one.
        var scope = await LoadTerminalScopeAsync(conn, request.TerminalId, ct);
        if (scope is null || scope.TerminalKind != RoleName || scope.IsActive == 0) return null;

        // The config row is addressed with the tenant and branch from the terminal row, not with
        // values from the request.
        var config = await _configs.GetTerminalRowAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, ct);
        if (config?.CredentialHash is null) return null;
        // Hash'lerin UTF-8 byte'ları sabit sürede karşılaştırılır.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(config.CredentialHash),
                Encoding.UTF8.GetBytes(KioskCredentialStore.Hash(request.Secret)))) return null;
        // Each successful authentication maps to the tenant's single system user, creating it or
        // undoing its soft delete when needed.
        var serviceUserId = await GetOrCreateSystemUserIdAsync(conn, scope.TenantId, ct);

        // AuthVersion is set to the current credential version, which ValidateSessionAsync later
        // compares with kiosk_configs.
        return new AuthenticatedUser(
            UserId: serviceUserId,
            Username: SystemUsername,
            FullName: "Self-Servis Kiosk",
            TenantId: scope.TenantId,
            TenantName: scope.TenantName,
            BranchId: scope.BranchId,
            BranchName: scope.BranchName,
            TerminalId: scope.TerminalId,
            TerminalName: scope.TerminalName,
            WarehouseId: scope.WarehouseId,
            AuthVersion: config.CredentialVersion,
            AuthenticationMethod: AuthenticationMethod,
            Roles: new[] { RoleName },
            Permissions: Permissions);
    }

    /// <summary>Token <c>auth_version</c> kontrolü: terminal hâlâ aktif kiosk ise ve kimlik sürümü
    /// token'daki ile aynıysa geçerlidir; sürüm artmışsa oturum geçersiz olur.</summary>
    public async Task<bool> ValidateSessionAsync(System.Security.Claims.ClaimsPrincipal principal, CancellationToken ct)
    {
        // The terminal, tenant, branch and version are all read from the token's claims; a missing
        // claim returns null and fails the blank check below.
        var terminalId = principal.FindFirstValue("terminal_id");
        var tenantId = principal.FindFirstValue("tenant_id");
        var branchId = principal.FindFirstValue("branch_id");
        var authVersionValue = principal.FindFirstValue("auth_version");
        // NumberStyles.None accepts digits only. For example, "3" parses, while "-1", "+3" or " 3"
        // fail, and the session is rejected.
        if (string.IsNullOrWhiteSpace(terminalId) || string.IsNullOrWhiteSpace(tenantId)
            || string.IsNullOrWhiteSpace(branchId) || !long.TryParse(authVersionValue,
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var authVersion))
            return false;

        using var conn = _factory.Create();
        conn.Open();
        // The join requires a matching kiosk_configs row with a hash and the same version. For
        // example, a token issued at version 4 checks zero rows after deprovisioning raises the
        // version to 5.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*)
              FROM terminals t
              JOIN kiosk_configs k ON k.tenant_id=t.tenant_id AND k.branch_id=t.branch_id AND k.terminal_id=t.id
             WHERE t.id=@TerminalId AND t.tenant_id=@TenantId AND t.branch_id=@BranchId
               AND t.terminal_kind=@Kind AND t.is_active AND t.deleted_at IS NULL
               AND k.credential_hash IS NOT NULL AND k.credential_version=@Version
            """, new { TerminalId = terminalId, TenantId = tenantId, BranchId = branchId, Kind = RoleName,
                Version = authVersion }, cancellationToken: ct));
        // Only a single matching row counts as valid; zero rows means the terminal was changed,
        // deactivated, deleted or re-versioned.
        return count == 1;
    }

    /// <summary>Oturumun kiosk oturumu olup olmadığını <c>amr</c> claim'inden belirler.</summary>
    public static bool IsKioskPrincipal(ClaimsPrincipal user)
    {
        // A principal without an amr claim returns null here and is therefore not a kiosk session.
        return user.FindFirstValue("amr") == AuthenticationMethod;
    }

    /// <summary>
    /// Inner joins to tenants and branches mean a terminal whose tenant or branch row is absent
    /// returns null. WarehouseId prefers the terminal's own warehouse when it belongs to the same
    /// tenant and branch and is not deleted, then falls back to the branch's default warehouse, and
    /// is NULL if neither exists.
    /// </summary>
    public async Task<TerminalScopeRow?> LoadTerminalScopeAsync(IDbConnection conn, string terminalId, CancellationToken ct)
    {
        return await conn.QuerySingleOrDefaultAsync<TerminalScopeRow>(new CommandDefinition(
            $"""
            SELECT t.id AS "TerminalId", t.name AS "TerminalName", t.terminal_kind AS "TerminalKind",
                   {_dialect.BoolAsInt("t.is_active")} AS "IsActive",
                   t.tenant_id AS "TenantId", tn.name AS "TenantName",
                   t.branch_id AS "BranchId", b.name AS "BranchName",
                   COALESCE(
                       (SELECT w.id FROM warehouses w
                         WHERE w.id=t.warehouse_id AND w.tenant_id=t.tenant_id AND w.branch_id=t.branch_id AND w.deleted_at IS NULL),
                       (SELECT w.id FROM warehouses w
                         WHERE w.tenant_id=t.tenant_id AND w.branch_id=t.branch_id AND w.is_default AND w.deleted_at IS NULL
                         LIMIT 1)) AS "WarehouseId"
              FROM terminals t
              JOIN tenants tn ON tn.id=t.tenant_id
              JOIN branches b ON b.id=t.branch_id
             WHERE t.id=@TerminalId AND t.deleted_at IS NULL
            """, new { TerminalId = terminalId }, cancellationToken: ct));
    }

    /// <summary>Kiosk izin seti — POS izinlerinden ayrı, dar küme.</summary>
    public static readonly IReadOnlyList<string> Permissions =
    [
        "kiosk.catalog.read",
        "kiosk.session.manage",
        "kiosk.checkout",
        "kiosk.payment",
    ];

    /// <summary>
    /// Dapper maps the provisioning query into this class through the quoted column aliases;
    /// IsActive is compared with zero.
    /// </summary>
    private sealed class TerminalRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string TerminalKind { get; set; } = "";
        public long IsActive { get; set; }
    }

    /// <summary>
    /// Dapper maps the scope query into this class through the quoted aliases. IsActive receives
    /// the dialect's integer form of t.is_active, so callers compare it with zero.
    /// </summary>
    public sealed class TerminalScopeRow
    {
        public string TerminalId { get; set; } = "";
        public string TerminalName { get; set; } = "";
        public string TerminalKind { get; set; } = "";
        public long IsActive { get; set; }
        public string TenantId { get; set; } = "";
        public string TenantName { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string BranchName { get; set; } = "";
        public string WarehouseId { get; set; } = "";
    }
}
