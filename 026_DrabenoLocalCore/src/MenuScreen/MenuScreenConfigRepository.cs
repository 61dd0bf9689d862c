/*
 * Stores one menu_screen_configs row per tenant and terminal, holding the settings JSON, the admin
 * PIN hash and the credential hash. EnsureRowAsync inserts a default row, ignores a conflict on
 * (tenant_id, terminal_id), and then re-reads the row. The credential, settings and PIN writes all
 * call it first, so each of their UPDATEs finds a row. Every update bumps row_version, and
 * SaveSettingsAsync uses that column for optimistic concurrency. Methods that take an
 * IDbConnection work on the caller's connection, while the others open and close their own.
 */
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using Isopoh.Cryptography.Argon2;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.MenuScreen;

/// <summary>Terminal başına tek satırlık menü ekranı yapılandırmasının kalıcılığı.</summary>
public sealed class MenuScreenConfigRepository
{
    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;

    public MenuScreenConfigRepository(IDbConnectionFactory factory, TimeProvider clock)
    {
        _factory = factory; _clock = clock;
    }

    /// <summary>
    /// Dapper fills these properties through the quoted column aliases in SelectColumns.
    /// </summary>
    public sealed class Row
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string TerminalId { get; set; } = "";
        public string? SettingsJson { get; set; }
        public string? AdminPinHash { get; set; }
        public string? CredentialHash { get; set; }
        public long CredentialVersion { get; set; }
        public long RowVersion { get; set; }

        /// <summary>
        /// The settings JSON is parsed again on every access to Settings.
        /// </summary>
        public MenuScreenSettings Settings => MenuScreenSettings.Parse(SettingsJson);

        /// <summary>
        /// The view reports only whether a credential and a PIN exist and never carries either
        /// hash.
        /// </summary>
        public MenuScreenConfigView ToView()
            => new(TerminalId, Settings, CredentialHash is not null, !string.IsNullOrEmpty(AdminPinHash), RowVersion);
    }

    /// <summary>
    /// The aliases are quoted so that Postgres keeps their case instead of folding it to lowercase,
    /// which lets Dapper match the property names.
    /// </summary>
    private const string SelectColumns =
        "SELECT id AS \"Id\", tenant_id AS \"TenantId\", branch_id AS \"BranchId\", terminal_id AS \"TerminalId\",\r\n" +
        "       settings_json AS \"SettingsJson\", admin_pin_hash AS \"AdminPinHash\", credential_hash AS \"CredentialHash\",\r\n" +
        "       credential_version AS \"CredentialVersion\", row_version AS \"RowVersion\"\r\n" +
        "  FROM menu_screen_configs";

    /// <summary>
    /// Returns null when no row matches. The conflict target used by EnsureRowAsync implies at most
    /// one row per tenant and terminal.
    /// </summary>
    public Task<Row?> GetAsync(IDbConnection conn, string tenantId, string terminalId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            SelectColumns + " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId", new { TenantId = tenantId, TerminalId = terminalId }, cancellationToken: ct));

    public async Task<Row?> GetAsync(string tenantId, string terminalId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await GetAsync(conn, tenantId, terminalId, ct);
    }

    /// <summary>Satır yoksa oluşturur (upsert). Dönen satırda <c>CredentialHash</c> ve
    /// <c>AdminPinHash</c> <c>null</c> gelebilir — çağıranın bunları "vardır" sanmaması gerekir.</summary>
    public async Task<Row> EnsureRowAsync(IDbConnection conn, string tenantId, string branchId,
        string terminalId, string? updatedByUserId, CancellationToken ct)
    {
        // A new row starts with default settings, credential_version 0, row_version 1 and no PIN
        // or credential hash.
        var now = _clock.GetUtcNow();
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO menu_screen_configs (id, tenant_id, branch_id, terminal_id, settings_json, credential_version,\r\n" +
            "                                 updated_by_user_id, created_at, updated_at, row_version)\r\n" +
            "VALUES (@Id, @TenantId, @BranchId, @TerminalId, @Settings, 0, @UpdatedBy, @Now, @Now, 1)\r\n" +
            "ON CONFLICT (tenant_id, terminal_id) DO NOTHING",
            new { Id = Ulid.NewUlid(now), TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, Settings = MenuScreenSettings.Default.ToJson(), UpdatedBy = updatedByUserId, Now = now },
            cancellationToken: ct));
        // The row is non-null here because it was either just inserted or already existed. On a
        // conflict the existing row is returned as it is.
        return (await GetAsync(conn, tenantId, terminalId, ct))!;
    }

    /// <summary>Kimlik özetini değiştirir ya da (<paramref name="credentialHash"/> = null ile) çeker.
    /// <c>credential_version</c> her durumda artar; yeni değer döner.</summary>
    public async Task<long> SetCredentialAsync(IDbConnection conn, string tenantId, string branchId,
        string terminalId, string? credentialHash, string? updatedByUserId, CancellationToken ct)
    {
        // Ensuring the row first means the UPDATE always hits a row. RETURNING then yields the
        // bumped version, for example 0 becomes 1 on a fresh row.
        await EnsureRowAsync(conn, tenantId, branchId, terminalId, updatedByUserId, ct);
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "UPDATE menu_screen_configs\r\n" +
            "   SET credential_hash=@Hash, credential_version=credential_version+1,\r\n" +
            "       updated_by_user_id=@UpdatedBy, updated_at=@Now, row_version=row_version+1\r\n" +
            " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId\r\nRETURNING credential_version",
            new { Hash = credentialHash, UpdatedBy = updatedByUserId, Now = _clock.GetUtcNow(), TenantId = tenantId, TerminalId = terminalId },
            cancellationToken: ct));
    }

    /// <summary>Var olan satırda kimliği çeker (<c>credential_hash</c> = NULL) ve
    /// <c>credential_version</c>'ı artırır; satır yoksa bir şey yapmaz.</summary>
    public Task RevokeCredentialAsync(IDbConnection conn, string tenantId, string terminalId,
        string? updatedByUserId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE menu_screen_configs\r\n" +
            "   SET credential_hash=NULL, credential_version=credential_version+1,\r\n" +
            "       updated_by_user_id=@UpdatedBy, updated_at=@Now, row_version=row_version+1\r\n" +
            " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId",
            new { UpdatedBy = updatedByUserId, Now = _clock.GetUtcNow(), TenantId = tenantId, TerminalId = terminalId },
            cancellationToken: ct));

    /// <summary>
    /// With expectedRowVersion null the version check is skipped and the save always overwrites.
    /// For example, a client that read version 3 saves after another writer has moved the row to 4:
    /// Expected=3 matches no row and the call throws a 409 conflict.
    /// </summary>
    public async Task<Row> SaveSettingsAsync(string tenantId, string branchId, string terminalId,
        MenuScreenSettings settings, long? expectedRowVersion, string? updatedByUserId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        _ = await EnsureRowAsync(conn, tenantId, branchId, terminalId, updatedByUserId, ct);
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE menu_screen_configs\r\n" +
            "   SET settings_json=@Settings, updated_by_user_id=@UpdatedBy, updated_at=@Now, row_version=row_version+1\r\n" +
            " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId\r\n" +
            "   AND (@Expected IS NULL OR row_version=@Expected)",
            new { Settings = settings.ToJson(), UpdatedBy = updatedByUserId, Now = _clock.GetUtcNow(), TenantId = tenantId, TerminalId = terminalId, Expected = expectedRowVersion },
            cancellationToken: ct));
        // Because the row was ensured just before, zero affected rows here can only come from a
        // row_version mismatch.
        if (affected == 0)
            throw new MenuScreenValidationException("MENU_SCREEN_CONFIG_CONFLICT",
                "Ayarlar bu arada başka bir yerden değişti; sayfayı yenileyip tekrar deneyin.", 409);
        return (await GetAsync(conn, tenantId, terminalId, ct))!;
    }

    public async Task SetAdminPinAsync(string tenantId, string branchId, string terminalId,
        string? pin, string? updatedByUserId, CancellationToken ct)
    {
        // A null PIN clears the stored hash. Otherwise the PIN must be 4–8 ASCII digits, the same
        // rule UnlockAsync applies before it verifies.
        if (pin is not null && !Regex.IsMatch(pin, "^[0-9]{4,8}$"))
            throw new MenuScreenValidationException("MENU_SCREEN_ADMIN_PIN_INVALID",
                "Yönetici PIN'i 4–8 rakam olmalı.", 400);
        using var conn = _factory.Create();
        conn.Open();
        _ = await EnsureRowAsync(conn, tenantId, branchId, terminalId, updatedByUserId, ct);
        // The Argon2 hash string is what MenuScreenAdminService later checks. This write changes
        // only admin_pin_hash and leaves the in-memory tickets and throttles as they are.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE menu_screen_configs\r\n" +
            "   SET admin_pin_hash=@Hash, updated_by_user_id=@UpdatedBy, updated_at=@Now, row_version=row_version+1\r\n" +
            " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId",
            new
            {
                Hash = pin is null ? null : Argon2.Hash(pin),
                UpdatedBy = updatedByUserId, Now = _clock.GetUtcNow(),
                TenantId = tenantId, TerminalId = terminalId,
            }, cancellationToken: ct));
    }
}
