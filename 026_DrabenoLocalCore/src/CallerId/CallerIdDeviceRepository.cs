/*
 * Stores and checks caller-ID devices for each tenant in two device tables and two settings
 * tables, using Dapper over connections from the factory. An Android device joins through a
 * two-step flow. CreatePairingAsync stores only a hash of a one-time code, and ConsumePairingAsync
 * exchanges that code for a new device row and a plaintext token. Landline devices are created or
 * re-keyed per installation by EnsureLandlineDeviceAsync. AuthenticateAsync later matches a device
 * id plus token hash, and TouchSeenAsync and RecordCallAsync update activity columns. Plaintext
 * codes and tokens are returned to the caller once and are never stored. Backend-specific SQL
 * fragments for timestamps and booleans come from the SqlDialect.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using static Drabeno.LocalCore.CallerId.CallerIdCrypto;

namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// Each method opens its own connection from the factory and disposes it before returning, so
/// instances hold no connection state between calls.
/// </summary>
public sealed class CallerIdDeviceRepository(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
{
    private readonly IDbConnectionFactory _factory = factory;
    private readonly SqlDialect _dialect = dialect;
    /// <summary>
    /// Every "now" value written by this class comes from this clock rather than the system time,
    /// so swapping the TimeProvider controls all created, expiry, seen and revoked timestamps.
    /// </summary>
    private readonly TimeProvider _clock = clock;

    // ---------------- pairing code ----------------

    public async Task<PairingCreated> CreatePairingAsync(
        string tenantId, string createdByUserId, TimeSpan ttl, CancellationToken ct)
    {
        // A single instant feeds both the expiry and the ULID, so the id's time part and
        // created_at agree, e.g. now 12:00 with a 15-minute ttl gives expires_at 12:15.
        var now = _clock.GetUtcNow();
        var expiresAt = now.Add(ttl);
        var code = GeneratePairingCode(10);
        var id = Domain.Ulid.NewUlid(now);

        using var conn = _factory.Create();
        conn.Open();
        // Only the hash of the code is persisted; ConsumePairingAsync finds the row again by
        // hashing the submitted code the same way.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO caller_id_pairings (id, tenant_id, code_hash, expires_at, created_by_user_id, created_at)
            VALUES (@Id, @TenantId, @CodeHash, @ExpiresAt, @CreatedBy, @Now)
            """,
            new { Id = id, TenantId = tenantId, CodeHash = Sha256Hex(code),
                  ExpiresAt = expiresAt, CreatedBy = createdByUserId, Now = now },
            cancellationToken: ct));
        // This return is the only place the plaintext code leaves the repository, so it must be
        // shown to the user here.
        return new PairingCreated(id, code, expiresAt);
    }

    /// <summary>
    /// Code is the plaintext pairing code; PairingId and ExpiresAt mirror the stored row.
    /// </summary>
    public sealed record PairingCreated(string PairingId, string Code, DateTimeOffset ExpiresAt);

    /// <summary>
    /// Target of the pairing lookup; the timestamps arrive as text through the dialect conversion,
    /// which is why they are strings here.
    /// </summary>
    private sealed class PairingRow
    {
        public string Id { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string ExpiresAt { get; set; } = string.Empty;
        public string? ConsumedAt { get; set; }
    }

    // ---------------- consume pairing → new device ----------------

    public async Task<PairResult> ConsumePairingAsync(CallerIdPairRequest request, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // The submitted code is trimmed before hashing while the stored hash was made from the
        // generated code, so surrounding spaces typed by a user still match.
        var codeHash = Sha256Hex(request.PairingCode.Trim());

        using var conn = _factory.Create();
        conn.Open();
        // The lookup, device insert and consumed mark share one transaction, so a failure after
        // the insert leaves neither a device nor a consumed pairing behind.
        using var tx = conn.BeginTransaction();
        try
        {
            var dialect = _dialect;
            var pairing = await conn.QuerySingleOrDefaultAsync<PairingRow>(new CommandDefinition(
                $"""
                SELECT id AS "Id", tenant_id AS "TenantId", {dialect.TimestampAsText("expires_at")} AS "ExpiresAt",
                       {dialect.TimestampAsText("consumed_at")} AS "ConsumedAt"
                  FROM caller_id_pairings WHERE code_hash=@CodeHash
                """, new { CodeHash = codeHash }, transaction: tx, cancellationToken: ct));

            // Each rejection rolls back before returning, and the error string is the only
            // populated field of the PairResult.
            if (pairing is null)
            { tx.Rollback(); return new PairResult(false, null, null, null, "PAIRING_CODE_INVALID"); }

            // A non-null consumed_at means the code was already exchanged, so each code yields at
            // most one device through this path.
            if (pairing.ConsumedAt is not null)
            { tx.Rollback(); return new PairResult(false, null, null, null, "PAIRING_CODE_CONSUMED"); }

            // Expiry is inclusive: with expires_at 12:15 and now exactly 12:15 the code is already
            // expired.
            if (DateTimeOffset.TryParse(pairing.ExpiresAt, out var expIso) && expIso <= now)
            { tx.Rollback(); return new PairResult(false, null, null, null, "PAIRING_CODE_EXPIRED"); }

            var deviceId = Domain.Ulid.NewUlid(now);
            var token = GenerateDeviceToken();

            // New devices from pairing are always written active with kind 'android'; the tenant
            // comes from the pairing row, not from the request.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO caller_id_devices
                 (id, tenant_id, installation_id, device_name, device_model, app_version, token_hash,
                  is_active, created_at, device_kind)
                VALUES
                 (@Id, @TenantId, @InstallationId, @DeviceName, @DeviceModel, @AppVersion, @TokenHash, 1, @Now, 'android')
                """,
                new
                {
                    Id = deviceId,
                    TenantId = pairing.TenantId,
                    InstallationId = request.InstallationId ?? string.Empty,
                    DeviceName = Trunc(request.DeviceName, 120) ?? "Android",
                    DeviceModel = Trunc(request.DeviceModel, 120) ?? string.Empty,
                    AppVersion = Trunc(request.AppVersion, 40) ?? string.Empty,
                    TokenHash = Sha256Hex(token),
                    Now = now
                }, transaction: tx, cancellationToken: ct));

            // Recording the new device id on the pairing links each consumed code to the device it
            // produced.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE caller_id_pairings SET consumed_at=@Now, consumed_device_id=@DeviceId WHERE id=@Id",
                new { Now = now, DeviceId = deviceId, pairing.Id }, transaction: tx, cancellationToken: ct));

            // Commit happens only after both writes succeed; the plaintext token in the result is
            // the device's only copy of its credential.
            tx.Commit();
            return new PairResult(true, deviceId, token, pairing.TenantId, null);
        }
        catch
        {
            // Any exception from the queries undoes the partial work, then the original exception
            // is rethrown unchanged.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// On success DeviceId, DeviceToken and TenantId are set and Error is null; on failure only
    /// Error is set.
    /// </summary>
    public sealed record PairResult(bool Success, string? DeviceId, string? DeviceToken, string? TenantId, string? Error);

    // ---------------- device authentication ----------------

    public sealed record DeviceAuth(string DeviceId, string TenantId, string DeviceKind)
    {
        /// <summary>
        /// Compared against the same constant used when landline devices are listed, so renaming a
        /// kind means updating the SQL literals too.
        /// </summary>
        public bool IsLandline => DeviceKind == KindLandlineUsb;
    }

    /// <summary>
    /// Returns null for an unknown id, a wrong token, an inactive device or a revoked device, since
    /// all four conditions sit in the WHERE clause.
    /// </summary>
    public async Task<DeviceAuth?> AuthenticateAsync(string deviceId, string token, CancellationToken ct)
    {
        // Blank inputs are rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(token)) return null;
        var hash = Sha256Hex(token);
        using var conn = _factory.Create();
        conn.Open();
        // Columns are aliased to the record's constructor parameter names so Dapper can build the
        // DeviceAuth directly.
        return await conn.QuerySingleOrDefaultAsync<DeviceAuth>(new CommandDefinition(
            """
            SELECT id AS "DeviceId", tenant_id AS "TenantId", device_kind AS "DeviceKind"
              FROM caller_id_devices
             WHERE id=@DeviceId AND token_hash=@TokenHash AND is_active=1 AND revoked_at IS NULL
            """, new { DeviceId = deviceId, TokenHash = hash }, cancellationToken: ct));
    }

    public async Task TouchSeenAsync(string deviceId, string? ip, string? appVersion, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // COALESCE keeps the previous IP and app version when null is passed; because Trunc maps
        // blank strings to null, blanks also leave the old values in place.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE caller_id_devices
               SET last_seen_at=@Now, last_seen_ip=COALESCE(@Ip, last_seen_ip),
                   app_version=COALESCE(@AppVersion, app_version)
             WHERE id=@DeviceId
            """, new { Now = now, Ip = Trunc(ip, 60), AppVersion = Trunc(appVersion, 40), DeviceId = deviceId },
            cancellationToken: ct));
    }

    /// <summary>
    /// The phone number is stored as given and not truncated; callers pass it already normalized.
    /// </summary>
    public async Task RecordCallAsync(string deviceId, string normalizedPhone, string? ip, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // A recorded call also refreshes last_seen_at, so a device that reports calls counts as
        // seen without a separate touch.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE caller_id_devices
               SET last_call_at=@Now, last_call_phone=@Phone, last_seen_at=@Now,
                   last_seen_ip=COALESCE(@Ip, last_seen_ip)
             WHERE id=@DeviceId
            """, new { Now = now, Phone = normalizedPhone, Ip = Trunc(ip, 60), DeviceId = deviceId },
            cancellationToken: ct));
    }

    // ---------------- devices (management) ----------------

    private sealed class DeviceRow
    {
        public string Id { get; set; } = string.Empty;
        public string? DeviceName { get; set; }
        public string? DeviceModel { get; set; }
        public string? AppVersion { get; set; }
        /// <summary>
        /// is_active is read through the dialect's boolean-to-integer conversion, so any non-zero
        /// value means active.
        /// </summary>
        public long IsActive { get; set; }
        public string? LastSeenAt { get; set; }
        public string? LastSeenIp { get; set; }
        public string? LastCallAt { get; set; }
        public string? LastCallPhone { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
        public string? DeviceKind { get; set; }
    }

    /// <summary>
    /// Warnings and LastNumberlessRingAt default to null and are not filled by ListDevicesAsync;
    /// DeviceKind defaults to Android.
    /// </summary>
    public sealed record DeviceView(string Id, string DeviceName, string DeviceModel, string AppVersion,
        bool IsActive, string? LastSeenAt, string? LastSeenIp, string? LastCallAt,
        string? LastCallPhoneMasked, string CreatedAt,
        IReadOnlyList<string>? Warnings = null, string? LastNumberlessRingAt = null,
        string DeviceKind = KindAndroid);

    /// <summary>
    /// The queries below repeat these kind values as SQL literals ('android', 'landline_usb'), so
    /// the constants and the literals must stay in step.
    /// </summary>
    public const string KindAndroid = "android";
    public const string KindLandlineUsb = "landline_usb";
    public const string LandlineDeviceName = "Sabit Hat (USB)";

    /// <summary>
    /// Lists every non-revoked device of the tenant, newest first, including devices whose
    /// is_active flag is off.
    /// </summary>
    public async Task<IReadOnlyList<DeviceView>> ListDevicesAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var dialect = _dialect;
        var lastSeen = dialect.TimestampAsText("last_seen_at");
        var lastCall = dialect.TimestampAsText("last_call_at");
        var created = dialect.TimestampAsText("created_at");
        var active = dialect.BoolAsInt("is_active");
        var rows = await conn.QueryListSafeAsync<DeviceRow>(new CommandDefinition(
            $"""
            SELECT id AS "Id", device_name AS "DeviceName", device_model AS "DeviceModel",
                   app_version AS "AppVersion", {active} AS "IsActive",
                   {lastSeen} AS "LastSeenAt", last_seen_ip AS "LastSeenIp",
                   {lastCall} AS "LastCallAt", last_call_phone AS "LastCallPhone", {created} AS "CreatedAt",
                   device_kind AS "DeviceKind"
              FROM caller_id_devices
             WHERE tenant_id=@TenantId AND revoked_at IS NULL
             ORDER BY created_at DESC
            """, new { TenantId = tenantId }, cancellationToken: ct));
        // The last called number is passed through MaskPhone before leaving the repository, and a
        // null kind is reported as Android.
        return rows.Select(r => new DeviceView(r.Id, r.DeviceName ?? string.Empty, r.DeviceModel ?? string.Empty,
            r.AppVersion ?? string.Empty, r.IsActive != 0, r.LastSeenAt, r.LastSeenIp, r.LastCallAt,
            r.LastCallPhone is null ? null : MaskPhone(r.LastCallPhone), r.CreatedAt, null, null,
            r.DeviceKind ?? KindAndroid)).ToList();
    }

    // ---------------- landline (USB) device ----------------

    // Returns the landline device credentials for this tenant and installation, creating the device on
    // first use and rotating its token on every call. The plaintext token is returned once; only its
    // hash is stored.
    public async Task<LandlineCredentials> EnsureLandlineDeviceAsync(string tenantId, string installationId, CancellationToken ct)
    {
        // A fresh token is generated before the lookup, so both the reuse and the create branch
        // store the same new hash.
        var now = _clock.GetUtcNow();
        var token = GenerateDeviceToken();
        var tokenHash = Sha256Hex(token);
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Reuse the most recent landline device already bound to this installation.
            var existing = (await conn.QueryAsync<string>(new CommandDefinition(
                """
                SELECT id FROM caller_id_devices
                 WHERE tenant_id=@TenantId AND installation_id=@InstallationId
                   AND device_kind='landline_usb' AND revoked_at IS NULL
                 ORDER BY created_at DESC
                """, new { TenantId = tenantId, InstallationId = installationId }, transaction: tx, cancellationToken: ct))).ToList();

            string deviceId;
            // Only the newest matching device is reused; any older landline rows for the same
            // installation are left as they are.
            if (existing.Count > 0)
            {
                // Overwriting token_hash makes any token issued earlier for this device fail in
                // AuthenticateAsync, and is_active=1 re-enables a device that had been switched
                // off but not revoked.
                deviceId = existing[0];
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE caller_id_devices SET token_hash=@TokenHash, is_active=1 WHERE id=@DeviceId",
                    new { TokenHash = tokenHash, DeviceId = deviceId }, transaction: tx, cancellationToken: ct));
            }
            else
            {
                // The landline row gets the fixed LandlineDeviceName and an empty app version, and
                // its kind matches KindLandlineUsb.
                deviceId = Domain.Ulid.NewUlid(now);
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO caller_id_devices
                     (id, tenant_id, installation_id, device_name, device_model, app_version, token_hash,
                      is_active, created_at, device_kind)
                    VALUES
                     (@Id, @TenantId, @InstallationId, @DeviceName, 'Cidshow USB', '', @TokenHash, 1, @Now, 'landline_usb')
                    """,
                    new { Id = deviceId, TenantId = tenantId, InstallationId = installationId,
                          DeviceName = LandlineDeviceName, TokenHash = tokenHash, Now = now },
                    transaction: tx, cancellationToken: ct));
            }
            // The plaintext token is returned only after commit, so a caller never holds a token
            // whose hash was rolled back.
            tx.Commit();
            return new LandlineCredentials(deviceId, token);
        }
        catch { tx.Rollback(); throw; }
    }

    public sealed record LandlineCredentials(string DeviceId, string Token);

    private sealed class LandlineRow
    {
        public string Id { get; set; } = string.Empty;
        public string? LastSeenAt { get; set; }
        public string? LastCallAt { get; set; }
    }

    /// <summary>
    /// Timestamps are dialect-converted text, or null when the device has never been seen or never
    /// received a call.
    /// </summary>
    public sealed record LandlineDeviceInfo(string DeviceId, string? LastSeenAt, string? LastCallAt);

    // The most recent landline device of this tenant and installation, if any.
    public async Task<LandlineDeviceInfo?> GetLandlineDeviceAsync(string tenantId, string installationId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var dialect = _dialect;
        var rows = await conn.QueryListSafeAsync<LandlineRow>(new CommandDefinition(
            $"""
            SELECT id AS "Id", {dialect.TimestampAsText("last_seen_at")} AS "LastSeenAt",
                   {dialect.TimestampAsText("last_call_at")} AS "LastCallAt"
              FROM caller_id_devices
             WHERE tenant_id=@TenantId AND installation_id=@InstallationId
               AND device_kind='landline_usb' AND revoked_at IS NULL
             ORDER BY created_at DESC
            """, new { TenantId = tenantId, InstallationId = installationId }, cancellationToken: ct));
        // Rows are ordered by created_at descending, so index 0 is the newest device; an empty
        // result gives null.
        return rows.Count == 0 ? null : new LandlineDeviceInfo(rows[0].Id, rows[0].LastSeenAt, rows[0].LastCallAt);
    }

    // Device kind of a device that is not revoked, or null if it does not exist / is revoked.
    public async Task<string?> GetActiveDeviceKindAsync(string tenantId, string deviceId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT device_kind FROM caller_id_devices WHERE id=@DeviceId AND tenant_id=@TenantId AND revoked_at IS NULL",
            new { DeviceId = deviceId, TenantId = tenantId }, cancellationToken: ct))).ToList();
        // Device ids are unique keys, so at most one row is expected and the first one is
        // returned.
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>
    /// Sets both the inactive flag and revoked_at, which removes the device from authentication,
    /// listing and landline lookups.
    /// </summary>
    public async Task<bool> RevokeAsync(string tenantId, string deviceId, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE caller_id_devices SET is_active=0, revoked_at=@Now\n WHERE id=@DeviceId AND tenant_id=@TenantId AND revoked_at IS NULL",
            new { Now = now, DeviceId = deviceId, TenantId = tenantId }, cancellationToken: ct));
        // Returns false when nothing changed: unknown id, a device of another tenant, or one
        // already revoked, so a second revoke of the same device returns false.
        return rows > 0;
    }

    // ---------------- settings ----------------

    // Null value means "inherit global". A row in caller_id_settings means the tenant explicitly
    // controls the master toggle.
    public async Task<bool?> GetMasterOverrideAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var master = _dialect.BoolAsInt("master_enabled");
        var rows = await conn.QueryListSafeAsync<MasterRow>(new CommandDefinition(
            "SELECT " + master + " AS \"MasterEnabled\" FROM caller_id_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct));
        // Any non-zero stored value reads as enabled; a missing row yields null rather than false.
        return rows.Count > 0 ? rows[0].MasterEnabled != 0L : null;
    }

    public async Task SetMasterAsync(string tenantId, bool enabled, string userId, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // Upsert on tenant_id: the first call inserts the row and later calls overwrite the flag,
        // time and user, so each tenant has at most one settings row.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO caller_id_settings (tenant_id, master_enabled, updated_at, updated_by_user_id)
            VALUES (@TenantId, @Enabled, @Now, @UserId)
            ON CONFLICT (tenant_id)
            DO UPDATE SET master_enabled=EXCLUDED.master_enabled, updated_at=EXCLUDED.updated_at,
                          updated_by_user_id=EXCLUDED.updated_by_user_id
            """, new { TenantId = tenantId, Enabled = enabled, Now = now, UserId = userId },
            cancellationToken: ct));
    }

    public sealed record LandlineSetting(bool Enabled, string? InstallationId);

    // Default OFF: with no settings row the tenant has no landline device enabled.
    public async Task<LandlineSetting> GetLandlineSettingAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var enabled = _dialect.BoolAsInt("enabled");
        var rows = await conn.QueryListSafeAsync<LandlineSettingRow>(new CommandDefinition(
            "SELECT " + enabled + " AS \"Enabled\", installation_id AS \"InstallationId\"\n  FROM caller_id_landline_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct));
        // With no row the result is disabled with no installation.
        if (rows.Count == 0) return new LandlineSetting(false, null);
        // A blank stored installation id is reported as null, so callers only need to test for
        // null.
        var inst = string.IsNullOrWhiteSpace(rows[0].InstallationId) ? null : rows[0].InstallationId;
        return new LandlineSetting(rows[0].Enabled != 0L, inst);
    }

    // Reverse lookup: which tenant has landline enabled AND is associated with this installationId?
    // Returns null when no match.
    public async Task<string?> FindLandlineTenantForInstallationAsync(string installationId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // When several enabled tenants point at the same installation, ordering by tenant_id makes
        // the chosen tenant stable: the lowest id wins.
        var rows = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT tenant_id FROM caller_id_landline_settings
             WHERE enabled=1 AND installation_id=@InstallationId
             ORDER BY tenant_id
            """, new { InstallationId = installationId }, cancellationToken: ct))).ToList();
        return rows.Count == 0 ? null : rows[0];
    }

    // Whether ANY tenant has landline enabled for a DIFFERENT (or no) installation than this one.
    public async Task<bool> IsLandlineEnabledElsewhereAsync(string installationId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Rows with a null installation id count as elsewhere, so an enabled setting without an
        // installation makes this return true for every caller.
        var rows = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM caller_id_landline_settings
             WHERE enabled=1 AND (installation_id IS NULL OR installation_id<>@InstallationId)
            """, new { InstallationId = installationId }, cancellationToken: ct));
        return rows > 0;
    }

    // When enabling, this installation becomes the tenant's landline PC and landline devices bound to
    // other installations are revoked. Disabling only switches the setting off.
    public async Task SetLandlineAsync(string tenantId, bool enabled, string? installationId, string userId, CancellationToken ct)
    {
        // Enabling needs an installation id because it is stored as the tenant's landline PC and
        // drives the revocation below.
        if (enabled && string.IsNullOrWhiteSpace(installationId))
            throw new ArgumentException("Sabit hat açılırken kurulum kimliği zorunludur.", nameof(installationId));

        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            if (enabled)
            {
                // The upsert replaces both the flag and the installation id, so enabling from a
                // new PC moves the tenant's landline binding there.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO caller_id_landline_settings (tenant_id, enabled, installation_id, updated_at, updated_by_user_id)
                    VALUES (@TenantId, 1, @InstallationId, @Now, @UserId)
                    ON CONFLICT (tenant_id)
                    DO UPDATE SET enabled=EXCLUDED.enabled, installation_id=EXCLUDED.installation_id,
                                  updated_at=EXCLUDED.updated_at, updated_by_user_id=EXCLUDED.updated_by_user_id
                    """, new { TenantId = tenantId, InstallationId = installationId, Now = now, UserId = userId },
                    transaction: tx, cancellationToken: ct));

                // Landline devices of this tenant attached to ANOTHER PC are revoked.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE caller_id_devices SET is_active=0, revoked_at=@Now
                     WHERE tenant_id=@TenantId AND device_kind='landline_usb' AND revoked_at IS NULL
                       AND installation_id<>@InstallationId
                    """, new { TenantId = tenantId, InstallationId = installationId!, Now = now },
                    transaction: tx, cancellationToken: ct));
            }
            else
            {
                // On conflict only the flag and audit columns change; installation_id keeps its
                // previous value, and a NULL installation is stored only when the tenant had no
                // row yet.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO caller_id_landline_settings (tenant_id, enabled, installation_id, updated_at, updated_by_user_id)
                    VALUES (@TenantId, 0, NULL, @Now, @UserId)
                    ON CONFLICT (tenant_id)
                    DO UPDATE SET enabled=EXCLUDED.enabled, updated_at=EXCLUDED.updated_at,
                                  updated_by_user_id=EXCLUDED.updated_by_user_id
                    """, new { TenantId = tenantId, Now = now, UserId = userId },
                    transaction: tx, cancellationToken: ct));
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Truncates first and trims afterwards, so the result can be shorter than max: "  Pixel 7  "
    /// with max 120 gives "Pixel 7", and " abc" with max 2 gives "a"; null or whitespace gives
    /// null.
    /// </summary>
    private static string? Trunc(string? v, int max)
        => string.IsNullOrWhiteSpace(v) ? null : (v.Length > max ? v[..max] : v).Trim();

    /// <summary>
    /// Receives master_enabled through the dialect's boolean-to-integer conversion, hence the long
    /// type.
    /// </summary>
    private sealed class MasterRow
    {
        public long MasterEnabled { get; set; }
    }

    /// <summary>
    /// Same long mapping for enabled; the installation id may be null or blank.
    /// </summary>
    private sealed class LandlineSettingRow
    {
        public long Enabled { get; set; }
        public string? InstallationId { get; set; }
    }
}
