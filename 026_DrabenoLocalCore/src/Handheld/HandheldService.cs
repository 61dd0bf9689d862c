/*
 * Backs the handheld-terminal flow against the database. An operator creates a short-lived
 * eight-digit code, the handheld redeems it in PairAsync for a device id and secret, and later
 * requests prove identity through ValidateDeviceAsync. HeartbeatAsync keeps presence data and the
 * linked fiscal profile's host current. Pairing creates a dedicated HANDHELD terminal row, so
 * revoking a device also deactivates that terminal. Codes and secrets are stored only as SHA-256
 * hex, and the plain values are handed back once to the caller.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using Dapper;
using Drabeno.LocalCore.ClientMode;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Handheld;

/// <summary>
/// El terminali sorguları: eşleştirme kodu, eşleştirme (her el terminaline kendi kasası açılır),
/// cihaz doğrulama, giriş kullanıcıları ve heartbeat. Kod ve secret yalnız SHA-256 hash'iyle saklanır.
/// </summary>
public sealed class HandheldService
{
    /// <summary>Eşleştirme kodunun ömrü — 10 dk.</summary>
    public static readonly TimeSpan PairingCodeLifetime = TimeSpan.FromMinutes(10);

    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Every timestamp written and every expiry check here uses this clock rather than the system
    /// time.
    /// </summary>
    private readonly TimeProvider _clock;

    public HandheldService(IDbConnectionFactory factory, TimeProvider clock)
    {
        _factory = factory;
        _clock = clock;
    }

    public async Task<(string Code, DateTimeOffset ExpiresAt)> CreatePairingCodeAsync(
        string tenantId, string branchId, string userId, string? name, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // The value is uniform over 0–99,999,999 and zero-padded, so 4217 becomes 00004217;
        // PairAsync accordingly demands exactly eight digits.
        var code = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8", CultureInfo.InvariantCulture);
        var expires = now.Add(PairingCodeLifetime);
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO handheld_pairing_codes (id, tenant_id, branch_id, code_hash, name, created_by_user_id, expires_at, created_at)\n" +
            "VALUES (@Id, @TenantId, @BranchId, @CodeHash, @Name, @UserId, @Expires, @Now)",
            new
            {
                Id = Ulid.NewUlid(), TenantId = tenantId, BranchId = branchId,
                CodeHash = ClientDeviceService.Sha256Hex(code), Name = Clip(name, 60), UserId = userId,
                Expires = expires, Now = now,
            }, cancellationToken: ct));
        // The plain code leaves only through this return value; the stored row keeps its hash.
        return (code, expires);
    }

    public async Task<IReadOnlyList<HandheldDeviceView>> ListAsync(string tenantId, string branchId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The LEFT JOIN keeps devices without an enabled fiscal profile, with null profile
        // columns. Ordering by status text lists ACTIVE before REVOKED.
        var rows = await conn.QueryListSafeAsync<HandheldDeviceView>(new CommandDefinition(
            "SELECT d.id AS Id, d.name AS Name, d.terminal_id AS TerminalId, t.name AS TerminalName, d.last_ip AS LastIp,\n" +
            "       CAST(d.last_seen_at AS TEXT) AS LastSeenAtUtc, d.app_version AS AppVersion, d.pavo_serial AS PavoSerial,\n" +
            "       d.status AS Status, f.id AS FiscalProfileId, f.host AS FiscalProfileHost\n" +
            "  FROM handheld_devices d\n" +
            "  JOIN terminals t ON t.id=d.terminal_id\n" +
            "  LEFT JOIN fiscal_device_profiles f ON f.terminal_id=d.terminal_id AND f.enabled=1 AND f.deleted_at IS NULL\n" +
            " WHERE d.tenant_id=@TenantId AND d.branch_id=@BranchId\n" +
            " ORDER BY d.status, d.created_at",
            new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<bool> RevokeAsync(string tenantId, string branchId, string id, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // Only ACTIVE devices match, so a second revoke returns false and skips the terminal
        // update.
        var revoked = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE handheld_devices SET status='REVOKED', revoked_at=@Now, updated_at=@Now\n" +
            " WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND status='ACTIVE'",
            new { Id = id, TenantId = tenantId, BranchId = branchId, Now = now }, cancellationToken: ct)) > 0;
        // Oturum denetimi (AuthService) eşleştirmenin açtığı kasanın terminals.is_active'ini okur: kasa kapanınca oturumları da biter.
        if (revoked)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE terminals SET is_active=0, updated_at=@Now WHERE id=(SELECT terminal_id FROM handheld_devices WHERE id=@Id)",
                new { Id = id, Now = now }, cancellationToken: ct));
        return revoked;
    }

    /// <summary>
    /// Kullanılmamış ve süresi geçmemiş kodla eşleştirir: el terminaline HANDHELD türünde yeni bir kasa açılır,
    /// cihaz kaydedilir, kod kullanıldı işaretlenir. Geçersiz/kullanılmış/süresi geçmiş kod null döner.
    /// </summary>
    public async Task<HandheldPairResult?> PairAsync(HandheldPairRequest request, CancellationToken ct)
    {
        var code = request.Code?.Trim() ?? string.Empty;
        // After trimming, anything but exactly eight ASCII digits, such as a seven-digit code or
        // 1234 5678, is rejected before the database is touched.
        if (code.Length != 8 || !code.All(char.IsAsciiDigit)) return null;

        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // Serializable isolation covers the code lookup, the EL number choice and all the writes
        // as one unit.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        var pairing = await conn.QuerySingleOrDefaultAsync<(string Id, string TenantId, string BranchId, string? Name, string CreatedBy)>(
            new CommandDefinition(
                "SELECT id, tenant_id, branch_id, name, created_by_user_id FROM handheld_pairing_codes\n" +
                " WHERE code_hash=@CodeHash AND used_at IS NULL AND expires_at>@Now ORDER BY created_at DESC LIMIT 1",
                new { CodeHash = ClientDeviceService.Sha256Hex(code), Now = now }, tx, cancellationToken: ct));
        // A missing row comes back as a default tuple with a null Id, which is how no match is
        // detected.
        if (pairing.Id is null)
        {
            tx.Rollback();
            return null;
        }

        var taken = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT code FROM terminals WHERE branch_id=@BranchId", new { pairing.BranchId }, tx, cancellationToken: ct)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The lowest free EL number is chosen, matched case-insensitively: with EL1, EL2 and el4
        // taken, the new terminal is EL3.
        var number = 1;
        while (taken.Contains($"EL{number}")) number++;
        var terminalId = Ulid.NewUlid();
        // The name given when the code was created wins, then the device's own name, then El
        // Terminali plus the number. Each is trimmed and cut to 60 characters.
        var deviceName = Clip(pairing.Name, 60) ?? Clip(request.DeviceName, 60) ?? $"El Terminali {number}";
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO terminals (id, tenant_id, branch_id, code, name, terminal_kind, activated_at, is_active, created_at, updated_at)\n" +
            "VALUES (@Id, @TenantId, @BranchId, @Code, @Name, 'HANDHELD', @Now, 1, @Now, @Now)",
            new { Id = terminalId, pairing.TenantId, pairing.BranchId, Code = $"EL{number}", Name = deviceName, Now = now },
            tx, cancellationToken: ct));

        // 32 random bytes give 44 base64 characters with one padding sign. Trimming that sign and
        // swapping + and / yields a 43-character URL-safe token, within the 128-character limit in
        // ValidateDeviceAsync.
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var deviceId = Ulid.NewUlid();
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO handheld_devices (id, tenant_id, branch_id, terminal_id, name, secret_hash, status, app_version, last_ip,\n" +
            "                              pavo_serial, last_seen_at, paired_by_user_id, created_at, updated_at)\n" +
            "VALUES (@Id, @TenantId, @BranchId, @TerminalId, @Name, @SecretHash, 'ACTIVE', @AppVersion, @Ip, @Pavo, @Now, @PairedBy, @Now, @Now)",
            new
            {
                Id = deviceId, pairing.TenantId, pairing.BranchId, TerminalId = terminalId, Name = deviceName,
                SecretHash = ClientDeviceService.Sha256Hex(secret), AppVersion = Clip(request.AppVersion, 32),
                Ip = Clip(request.Ip, 64), Pavo = Clip(request.PavoSerial, 64), PairedBy = pairing.CreatedBy, Now = now,
            }, tx, cancellationToken: ct));
        // The code is marked used inside the same transaction, so a second redemption finds
        // used_at set and gets null.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE handheld_pairing_codes SET used_at=@Now, device_id=@DeviceId WHERE id=@Id",
            new { pairing.Id, DeviceId = deviceId, Now = now }, tx, cancellationToken: ct));
        // QuerySingleAsync throws if the branch or tenant is missing; the uncommitted transaction
        // is then rolled back on disposal.
        var (branchName, tenantName) = await conn.QuerySingleAsync<(string, string)>(new CommandDefinition(
            "SELECT b.name, te.name FROM branches b JOIN tenants te ON te.id=b.tenant_id WHERE b.id=@BranchId AND b.tenant_id=@TenantId",
            new { pairing.BranchId, pairing.TenantId }, tx, cancellationToken: ct));
        tx.Commit();
        return new HandheldPairResult(deviceId, secret, terminalId, deviceName, branchName, tenantName);
    }

    /// <summary>Cihaz id + secret → eşleşmiş kimlik. Bilinmeyen, iptal edilmiş ya da secret'ı tutmayan cihaz null döner.</summary>
    public async Task<HandheldIdentity?> ValidateDeviceAsync(string? deviceId, string? secret, CancellationToken ct)
    {
        // Oversized or blank input is rejected before any query.
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(secret) || deviceId.Length > 64 || secret.Length > 128)
            return null;
        using var conn = _factory.Create();
        conn.Open();
        // The join requires the terminal to be active and not deleted, so a device whose terminal
        // was deactivated by RevokeAsync yields no row.
        var row = await conn.QuerySingleOrDefaultAsync<(string Id, string TenantId, string BranchId, string TerminalId, string SecretHash)>(
            new CommandDefinition(
                "SELECT d.id, d.tenant_id, d.branch_id, d.terminal_id, d.secret_hash FROM handheld_devices d\n" +
                "  JOIN terminals t ON t.id=d.terminal_id AND t.is_active=1 AND t.deleted_at IS NULL\n" +
                " WHERE d.id=@Id AND d.status='ACTIVE'",
                new { Id = deviceId.Trim() }, cancellationToken: ct));
        // The stored hash and the hash of the trimmed secret are hex strings of equal length.
        // FixedTimeEquals compares them without stopping at the first differing byte.
        if (row.Id is null || !CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(row.SecretHash),
                System.Text.Encoding.ASCII.GetBytes(ClientDeviceService.Sha256Hex(secret.Trim()))))
            return null;
        return new HandheldIdentity(row.Id, row.TenantId, row.BranchId, row.TerminalId);
    }

    /// <summary>El terminalinin kullanıcı seçicisi: şubede rolü olan etkin kullanıcılar.</summary>
    public async Task<IReadOnlyList<HandheldLoginUser>> ListLoginUsersAsync(string tenantId, string branchId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // A role whose branch is null counts for every branch.
        var rows = await conn.QueryAsync<HandheldLoginUser>(new CommandDefinition(
            "SELECT u.id AS Id, u.username AS Username, u.full_name AS FullName FROM users u\n" +
            " WHERE u.tenant_id=@TenantId AND u.is_active=1 AND u.deleted_at IS NULL\n" +
            "   AND EXISTS (SELECT 1 FROM user_roles ur WHERE ur.user_id=u.id AND (ur.branch_id IS NULL OR ur.branch_id=@BranchId))\n" +
            " ORDER BY u.full_name",
            new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Son görülme, IP ve sürümü yazar. Terminalin etkin mali cihaz profili varsa ve el terminalinin IP'si
    /// profildeki host'tan farklıysa host güncellenir (HostUpdated).
    /// </summary>
    public async Task<HandheldHeartbeatResult> HeartbeatAsync(string deviceId, string terminalId, string? ip, string? appVersion, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var cleanIp = Clip(ip, 64);
        using var conn = _factory.Create();
        conn.Open();
        // A null IP or version keeps the stored value through COALESCE; a blank value has already
        // been clipped to null.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE handheld_devices SET last_seen_at=@Now, updated_at=@Now, last_ip=COALESCE(@Ip, last_ip),\n" +
            "       app_version=COALESCE(@AppVersion, app_version) WHERE id=@Id",
            new { Id = deviceId, Now = now, Ip = cleanIp, AppVersion = Clip(appVersion, 32) }, cancellationToken: ct));
        // If the terminal has several enabled profiles, the first row returned is used.
        var profile = await conn.QueryFirstOrDefaultAsync<(string Id, string Provider, string? Host)>(new CommandDefinition(
            "SELECT id, provider, host FROM fiscal_device_profiles WHERE terminal_id=@TerminalId AND enabled=1 AND deleted_at IS NULL",
            new { TerminalId = terminalId }, cancellationToken: ct));
        if (profile.Id is null) return new HandheldHeartbeatResult(new HandheldFiscalInfo(false, null, null, false));
        // The host is rewritten only when a non-empty IP arrives and differs under exact ordinal
        // comparison, so a heartbeat with a blank IP never changes it.
        var updated = cleanIp is not null && !string.Equals(cleanIp, profile.Host, StringComparison.Ordinal);
        if (updated)
        {
            // This also advances row_version by one.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE fiscal_device_profiles SET host=@Host, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
                new { Host = cleanIp, Now = now, profile.Id }, cancellationToken: ct));
        }
        return new HandheldHeartbeatResult(new HandheldFiscalInfo(true, profile.Provider, updated ? cleanIp : profile.Host, updated));
    }

    /// <summary>
    /// Trims the value, turns empty or whitespace into null and cuts it to max characters; for
    /// example, "  abcdef " with max 3 gives "abc".
    /// </summary>
    private static string? Clip(string? value, int max) =>
        value?.Trim() is { Length: > 0 } t ? (t.Length <= max ? t : t[..max]) : null;

    /// <summary>El terminalinin bağlı olduğu terminalde etkin bir mali cihaz profili var mı?</summary>
    public static async Task<bool> HasOwnFiscalDeviceAsync(IDbConnection conn, IDbTransaction? tx, string tenantId,
        string terminalId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM fiscal_device_profiles WHERE tenant_id=@TenantId AND terminal_id=@TerminalId " +
            "AND enabled=1 AND deleted_at IS NULL",
            new { TenantId = tenantId, TerminalId = terminalId }, tx, cancellationToken: ct)) > 0;
}
