/*
 * Turns a terminal into a menu screen and gives it a machine secret. Only the secret's hash is
 * kept in menu_screen_configs, while the plain secret is kept in a local credential store. Each
 * terminal is bound to an inactive service user that is created once per tenant. ProvisionAsync
 * switches the terminal kind, makes sure the service user and config row exist, and then either
 * reuses the secret already on this machine or issues a new one. AuthenticateAsync checks the
 * secret and builds a session for the service user, tagged with the credential version.
 * ValidateSessionAsync later requires that version to still match, so revoking or reissuing the
 * secret ends older sessions.
 */
using System.Data;
using System.Security.Cryptography;
using System.Security.Claims;
using Dapper;
using Isopoh.Cryptography.Argon2;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Kiosk;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// Menü ekranı makine kimliği:
/// - Rol: terminal_kind = 'MENU_SCREEN' (kullanıcı rol matrisi kullanılmaz; `MenuScreenSurface`)
/// - Servis kullanıcısı: tenant başına "__menu_screen_system__" (pasif, rastgele parolalı)
/// - Kimlik: makineye özel sır; oturum sürümü menu_screen_configs.credential_version (amr=menu_screen)
/// </summary>
public sealed class MenuScreenIdentityService(
    IDbConnectionFactory factory,
    KioskIdentityService kioskIdentity,
    TimeProvider clock,
    MenuScreenConfigRepository configs,
    IMenuScreenCredentialStore credentials,
    ILogger<MenuScreenIdentityService> log)
{
    public const string SystemUsername = "__menu_screen_system__";
    /// <summary>
    /// IsMenuScreenPrincipal recognizes a menu screen session by its amr claim having exactly this
    /// value.
    /// </summary>
    public const string AuthenticationMethod = "menu_screen";
    public const string RoleName = "MENU_SCREEN";
    public static readonly IReadOnlyList<string> Permissions = ["menu_screen.catalog.read"];

    /// <summary>
    /// Looks up the tenant's service user and creates it only if it is missing. The insert uses ON
    /// CONFLICT DO NOTHING, so a concurrent caller creating the same user causes no error, and the
    /// re-read afterwards returns whichever row won.
    /// </summary>
    public async Task<string> GetOrCreateSystemUserIdAsync(IDbConnection conn, string tenantId, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        var existing = await FindSystemUserAsync(conn, tenantId, now, ct);
        if (existing is not null) return existing;

        // 24 random bytes become a 32-character Base64 password that is only hashed and then
        // dropped, so no one can sign in as this user with a password.
        var seed = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var hash = Argon2.Hash(seed);
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO users (id, tenant_id, username, full_name, password_hash, is_active, created_at, updated_at)
VALUES (@Id, @TenantId, @Username, 'Menü Ekranı (Sistem)', @Hash, FALSE, @Now, @Now)
ON CONFLICT (tenant_id, username) DO NOTHING",
            new
            {
                Id = Ulid.NewUlid(now),
                TenantId = tenantId,
                Username = SystemUsername,
                Hash = hash,
                Now = now
            }, cancellationToken: ct));

        // If the row still cannot be found after the insert attempt, the call throws rather than
        // returning null.
        return await FindSystemUserAsync(conn, tenantId, now, ct)
            ?? throw new InvalidOperationException("__menu_screen_system__ kullanıcısı oluşturulamadı.");
    }

    /// <summary>
    /// Any lookup, including one made during a login, also restores a soft-deleted service user, so
    /// its id stays stable across deletions.
    /// </summary>
    private static async Task<string?> FindSystemUserAsync(IDbConnection conn, string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        var id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM users WHERE tenant_id=@TenantId AND username=@Username",
            new { TenantId = tenantId, Username = SystemUsername }, cancellationToken: ct));
        if (id is null) return null;
        // Soft-delete ile silinmişse geri al (kimlik id olarak korunur)
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE users SET deleted_at=NULL, updated_at=@Now WHERE id=@Id AND deleted_at IS NOT NULL",
            new { Id = id, Now = now }, cancellationToken: ct));
        return id;
    }

    /// <summary>
    /// Works on the caller's own terminal, not a chosen one. A missing terminal and another
    /// tenant's terminal give the same 404, so the two cases look alike to the caller.
    /// </summary>
    public async Task<MenuScreenProvisionResponse> ProvisionAsync(AuthenticatedScope actor, bool rotateSecret, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var terminal = await kioskIdentity.LoadTerminalScopeAsync(conn, actor.TerminalId, ct)
            ?? throw new MenuScreenValidationException("MENU_SCREEN_TERMINAL_NOT_FOUND", "Terminal bulunamadı.", 404);
        if (terminal.TenantId != actor.TenantId) throw new MenuScreenValidationException("MENU_SCREEN_TERMINAL_NOT_FOUND", "Terminal bulunamadı.", 404);
        if (terminal.IsActive == 0) throw new MenuScreenValidationException("MENU_SCREEN_TERMINAL_INACTIVE", "Terminal pasif; önce aktifleştirin.", 409);
        if (terminal.TerminalKind == "KIOSK")
            throw new MenuScreenValidationException("MENU_SCREEN_TERMINAL_IS_KIOSK", "Bu terminal kiosk olarak tanımlı; önce Kiosk Ayarları'ndan kiosk tanımını kaldırın.", 409);

        var now = clock.GetUtcNow();
        // The kind is written only when it differs, and row_version is bumped with it. Calling
        // this again on a terminal that is already a menu screen leaves the terminals row
        // untouched.
        if (terminal.TerminalKind != RoleName)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE terminals SET terminal_kind=@Kind, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
                new { Kind = RoleName, Now = now, Id = actor.TerminalId }, cancellationToken: ct));
        }

        var serviceUserId = await GetOrCreateSystemUserIdAsync(conn, actor.TenantId, ct);
        // EnsureRowAsync yields the current config, whose hash and version decide below whether
        // the existing secret can be reused.
        var existing = await configs.EnsureRowAsync(conn, actor.TenantId, terminal.BranchId, actor.TerminalId, actor.UserId, ct);

        if (existing.CredentialHash is not null && !rotateSecret)
        {
            // Bu makinedeki sır DB ile eşleşiyorsa aynısını döndür (yeni sır DB'ye yazılmaz)
            var current = await credentials.LoadAsync(ct);
            if (current is not null && current.TerminalId == actor.TerminalId &&
                MenuScreenCredentialStore.Hash(current.Secret) == existing.CredentialHash)
            {
                // On reuse the credential version is unchanged, so sessions already issued stay
                // valid.
                return new MenuScreenProvisionResponse(actor.TerminalId, RoleName, serviceUserId, current.Secret,
                    existing.CredentialVersion, credentials.FilePath);
            }
            // Dosya yok ya da DB ile eşleşmiyor — yeni sır üretilir (rotateSecret bayrağı gerekmez)
            log.LogWarning("Menü ekranı sırrı DB'de var ama dosya eşleşmiyor; sır döndürülüyor. terminal={TerminalId}", actor.TerminalId);
        }

        // The hash is written to the database first, and the version it returns is saved with the
        // plain secret. If the local save fails, the database hash no longer matches, and the next
        // provision issues another secret.
        var secret = MenuScreenCredentialStore.NewSecret();
        var version = await configs.SetCredentialAsync(conn, actor.TenantId, terminal.BranchId, actor.TerminalId,
            MenuScreenCredentialStore.Hash(secret), actor.UserId, ct);
        await credentials.SaveAsync(new MenuScreenCredential(actor.TenantId, actor.TerminalId, secret, version, now), ct);

        log.LogInformation("Menü ekranı tanımlandı: terminal={TerminalId} serviceUser={UserId} credentialVersion={Version} by={Actor}",
            actor.TerminalId, serviceUserId, version, actor.UserId);
        return new MenuScreenProvisionResponse(actor.TerminalId, RoleName, serviceUserId, secret,
            version, credentials.FilePath);
    }

    /// <summary>
    /// Takes the terminal id as a parameter but only within the actor's tenant, and deleted
    /// terminals give 404. Only MENU_SCREEN terminals are returned to POS. The credential is
    /// revoked for any kind.
    /// </summary>
    public async Task DeprovisionAsync(AuthenticatedScope actor, string terminalId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var kind = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT terminal_kind FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = terminalId, TenantId = actor.TenantId }, cancellationToken: ct))
            ?? throw new MenuScreenValidationException("MENU_SCREEN_TERMINAL_NOT_FOUND", "Terminal bulunamadı.", 404);

        if (kind == RoleName)
        {
            // POS'a iade et: yeniden POS terminali olarak kullanılabilmesi için
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE terminals SET terminal_kind=@Kind, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
                new { Kind = "POS", Now = clock.GetUtcNow(), Id = terminalId }, cancellationToken: ct));
        }
        await configs.RevokeCredentialAsync(conn, actor.TenantId, terminalId, actor.UserId, ct);

        // The local file is cleared only when it belongs to the deprovisioned terminal, so
        // removing another machine leaves this machine's credential in place.
        var current = await credentials.LoadAsync(ct);
        if (current?.TerminalId == terminalId) await credentials.ClearAsync(ct);
    }

    /// <summary>
    /// Makine sırrını doğrular; geçerliyse servis kullanıcısı (__menu_screen_system__) adına
    /// sanal oturum üretir. Geçersiz sır null döndürür.
    /// </summary>
    public async Task<AuthenticatedUser?> AuthenticateAsync(MenuScreenTokenRequest request, CancellationToken ct)
    {
        // Blank input returns null before any database access.
        if (string.IsNullOrWhiteSpace(request.TerminalId) || string.IsNullOrWhiteSpace(request.Secret)) return null;
        using var conn = factory.Create();
        conn.Open();
        var scope = await kioskIdentity.LoadTerminalScopeAsync(conn, request.TerminalId, ct);
        // Each rejection path runs the stale-file cleanup before returning null, so a machine
        // whose definition was removed drops its own copy of the secret.
        if (scope is null || scope.TerminalKind != RoleName || scope.IsActive == 0)
        {
            await ClearStaleCredentialAsync(request, ct);
            return null;
        }

        var config = await configs.GetAsync(conn, scope.TenantId, scope.TerminalId, ct);
        if (config?.CredentialHash is null)
        {
            await ClearStaleCredentialAsync(request, ct);
            return null;
        }
        var incoming = MenuScreenCredentialStore.Hash(request.Secret);
        // The stored and incoming hashes are compared as UTF-8 bytes with FixedTimeEquals, so for
        // equal lengths the running time does not depend on where they differ.
        if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(config.CredentialHash),
                System.Text.Encoding.UTF8.GetBytes(incoming)))
        {
            await ClearStaleCredentialAsync(request, ct);
            return null;
        }

        var serviceUserId = await GetOrCreateSystemUserIdAsync(conn, scope.TenantId, ct);
        // config.CredentialVersion becomes the session's version, which ValidateSessionAsync must
        // later find unchanged in the database.
        return new AuthenticatedUser(
            serviceUserId, SystemUsername, "Menü Ekranı",
            scope.TenantId, scope.TenantName,
            scope.BranchId, scope.BranchName,
            scope.TerminalId, scope.TerminalName,
            scope.WarehouseId, config.CredentialVersion,
            AuthenticationMethod, [RoleName], Permissions);
    }

    /// <summary>
    /// Deletes the local file only if it holds exactly the rejected terminal id and secret. A bad
    /// request carrying some other secret cannot erase this machine's valid credential.
    /// </summary>
    private async Task ClearStaleCredentialAsync(MenuScreenTokenRequest request, CancellationToken ct)
    {
        var current = await credentials.LoadAsync(ct);
        if (current is not null && current.TerminalId == request.TerminalId && current.Secret == request.Secret)
        {
            log.LogInformation("Menü ekranı tanımı kaldırılmış; bu makinedeki kimlik dosyası siliniyor. terminal={TerminalId}", request.TerminalId);
            await credentials.ClearAsync(ct);
        }
    }

    /// <summary>
    /// Access token doğrulamasında token'daki auth_version'u terminalin güncel
    /// menü credential sürümü ile karşılaştırır. Terminal tanımı kaldırılınca ya da sır döndürülünce
    /// mevcut tokenlar tek DB sorgusunda geçersiz olur.
    /// </summary>
    public async Task<bool> ValidateSessionAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        var terminalId = principal.FindFirstValue("terminal_id");
        var tenantId = principal.FindFirstValue("tenant_id");
        var branchId = principal.FindFirstValue("branch_id");
        var versionText = principal.FindFirstValue("auth_version");
        // A missing claim, or a version that is not plain digits, is rejected without a query.
        // Under NumberStyles.None, "-1", "+2" and " 3" all fail.
        if (string.IsNullOrWhiteSpace(terminalId) || string.IsNullOrWhiteSpace(tenantId) ||
            string.IsNullOrWhiteSpace(branchId) ||
            !long.TryParse(versionText, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var version)) return false;

        using var conn = factory.Create();
        conn.Open();
        // The count is 1 only if the terminal is still an active, undeleted menu screen in the
        // claimed branch and its config still has a hash at the same version. For example, a token
        // with version 3 fails once the row holds another version or the hash is cleared.
        var valid = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*)
  FROM terminals t
  JOIN menu_screen_configs m ON m.tenant_id=t.tenant_id AND m.terminal_id=t.id
 WHERE t.id=@TerminalId AND t.tenant_id=@TenantId AND t.branch_id=@BranchId
   AND t.terminal_kind=@Kind AND t.is_active AND t.deleted_at IS NULL
   AND m.credential_hash IS NOT NULL AND m.credential_version=@Version",
            new { TerminalId = terminalId, TenantId = tenantId, BranchId = branchId, Kind = RoleName, Version = version },
            cancellationToken: ct));
        return valid == 1;
    }

    public static bool IsMenuScreenPrincipal(ClaimsPrincipal user) =>
        user.FindFirstValue("amr") == AuthenticationMethod;
}
