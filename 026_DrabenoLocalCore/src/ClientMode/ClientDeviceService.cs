/*
 * Pairs Client terminals with the main register using one-time pairing codes, then authenticates
 * them on later requests by device id and secret. CreatePairingCodeAsync stores only the hash of
 * an eight-digit code. PairCoreAsync consumes that code in one serializable transaction, either
 * binding to a chosen terminal or opening a new one, and returns a fresh secret exactly once.
 * ValidateDeviceAsync and FindActiveDeviceIdForTerminal read through short-lived in-memory caches.
 * RevokeAsync and PairCoreAsync evict entries from those caches so a revoked or replaced device is
 * rejected at once. TouchAsync throttles last-seen writes through a third map keyed by device id.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.ClientMode;

/// <summary>
/// Ana kasada Client terminallerini çiftler ve doğrular.
///
/// <para>Kimlik doğrulama: cihaz id + secret. Secret'ın SHA-256 hash'i cihaz satırında tutulur
/// ve secret eşleme cevabıyla client'a bir kere verilir. <c>last_seen_at</c>/ip en fazla ~60 sn'de
/// bir yazılır.</para>
/// </summary>
public sealed class ClientDeviceService
{
    /// <summary>Ana kasanın ürettiği pairing code ömrü — 10 dk.</summary>
    public static readonly TimeSpan PairingCodeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Shared lifetime for both the validation cache and the terminal-to-device cache. A cached
    /// entry older than 30 s is ignored and re-read from the database.
    /// </summary>
    internal static readonly TimeSpan ValidationCacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Minimum gap between two last_seen_at/last_ip writes for the same device in TouchAsync.
    /// </summary>
    internal static readonly TimeSpan SeenWriteInterval = TimeSpan.FromSeconds(60);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly TerminalIdentity _terminalIdentity;

    // Doğrulanmış cihazlar — polling başına DB okunmasın. Revoke eder etmez temizlenir.
    private readonly ConcurrentDictionary<string, CachedIdentity> _validated =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Device id → time of the last TouchAsync write. Nothing here is read back from the database,
    /// so it only throttles writes made by this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _seenWritten =
        new(StringComparer.Ordinal);

    // Client terminal → aktif cihaz id önbelleği.
    private readonly ConcurrentDictionary<string, (string DeviceId, DateTimeOffset At)>
        _deviceByTerminal = new(StringComparer.Ordinal);

    public ClientDeviceService(
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        TerminalIdentity terminalIdentity)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _terminalIdentity = terminalIdentity;
    }

    // ----- Pairing code üretimi (ana kasa) -----

    public async Task<ClientPairingCodeResult> CreatePairingCodeAsync(
        string tenantId, string branchId, string userId, string? terminalId, string? name,
        CancellationToken ct)
    {
        // A blank or whitespace terminalId means no target terminal. PairCoreAsync then creates a
        // new terminal when the code is used.
        string? target = string.IsNullOrWhiteSpace(terminalId) ? null : terminalId.Trim();

        // Ordinal comparison, so the local terminal id must match exactly after trimming.
        if (target is not null && string.Equals(target, _terminalIdentity.LocalTerminalId, StringComparison.Ordinal))
        {
            return ClientPairingCodeResult.Fail(
                "CLIENT_PAIR_OWN_TERMINAL", "Ana kasanın kendisi Client kasaya çevrilemez.");
        }

        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();

        // These checks run only when a target is given, and only at code creation. PairCoreAsync
        // re-checks active/not-deleted state, but not primary, kind or handheld pairing.
        if (target is not null)
        {
            // Hedef bu şubenin etkin (ve silinmemiş) kasası olmalı.
            var match = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT " + _dialect.AsLong("COUNT(*)") + " FROM terminals\n" +
                " WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL",
                new { Id = target, TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
            // One query covers not found, wrong tenant or branch, inactive and soft-deleted, so
            // the caller cannot tell these cases apart.
            if (match == 0)
            {
                return ClientPairingCodeResult.Fail(
                    "CLIENT_PAIR_TERMINAL_NOT_FOUND", "Kasa bu şubede bulunamadı ya da etkin değil.");
            }

            // Ana kasa asla client'a çevrilmez.
            var isPrimary = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT " + _dialect.BoolAsInt("is_primary") + " FROM terminals WHERE id=@Id",
                new { Id = target }, cancellationToken: ct));
            // The dialect helper turns the boolean column into an integer, so the same comparison
            // with 1 works on both database backends.
            if (isPrimary == 1)
            {
                return ClientPairingCodeResult.Fail(
                    "CLIENT_PAIR_OWN_TERMINAL", "Ana kasa Client kasaya çevrilemez.");
            }

            // May be null if the column is empty. A null kind passes both kind comparisons below.
            var kind = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT terminal_kind FROM terminals WHERE id=@Id",
                new { Id = target }, cancellationToken: ct));

            // Etkin el terminali eşlenmiş kasalar, kiosk ve menü ekranları Client kasaya çevrilmez.
            var alreadyPaired = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT " + _dialect.AsLong("COUNT(*)") + " FROM handheld_devices WHERE terminal_id=@Id AND status='ACTIVE'",
                new { Id = target }, cancellationToken: ct));
            // Kind matching ignores case, so "kiosk" and "Menu_Screen" are rejected as well.
            if (alreadyPaired > 0 ||
                string.Equals(kind, "KIOSK", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kind, "MENU_SCREEN", StringComparison.OrdinalIgnoreCase))
            {
                return ClientPairingCodeResult.Fail(
                    "CLIENT_PAIR_TERMINAL_KIND", "Kiosk, menü ekranı ve el terminali kasaları Client kasaya çevrilemez.");
            }
        }

        // Uniform value in 0..99,999,999, zero-padded to exactly eight digits, e.g. 4217 becomes
        // "00004217". This matches the eight-ASCII-digit check in PairAsync.
        var code = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8", CultureInfo.InvariantCulture);
        // Expiry is ten minutes after the clock reading taken before any query ran.
        var expires = now.Add(PairingCodeLifetime);
        // Only the SHA-256 hex of the code is stored. The plain code exists only in the returned
        // result, so it cannot be recovered later from the table.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO client_pairing_codes (id, tenant_id, branch_id, terminal_id, code_hash, name, created_by_user_id, expires_at, created_at)\n" +
            "VALUES (@Id, @TenantId, @BranchId, @TerminalId, @CodeHash, @Name, @UserId, @Expires, @Now)",
            new
            {
                Id = Ulid.NewUlid(),
                TenantId = tenantId,
                BranchId = branchId,
                TerminalId = target,
                CodeHash = Sha256Hex(code),
                Name = NormalizeName(name),
                UserId = userId,
                Expires = expires,
                Now = now,
            }, cancellationToken: ct));

        // Success result. The two trailing nulls are the slots that Fail fills with an error code
        // and message.
        return new ClientPairingCodeResult(code, expires, null, null);
    }

    // ----- Cihaz listesi (ana kasa) -----

    public async Task<IReadOnlyList<ClientDeviceView>> ListAsync(
        string tenantId, string branchId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // last_seen_at is read as text through the dialect, then re-parsed by NormalizeTimestamp,
        // so both backends give the same string format.
        var rows = await conn.QueryAsync<DeviceListRow>(new CommandDefinition(
            "SELECT d.id AS \"Id\", d.name AS \"Name\", d.terminal_id AS \"TerminalId\", t.name AS \"TerminalName\", t.code AS \"TerminalCode\",\n" +
            "       d.machine_name AS \"MachineName\", d.agent_version AS \"AgentVersion\", d.last_ip AS \"LastIp\",\n" +
            "       " + _dialect.TimestampAsText("d.last_seen_at") + " AS \"LastSeenAt\", d.status AS \"Status\"\n" +
            "  FROM client_devices d\n" +
            "  JOIN terminals t ON t.id=d.terminal_id\n" +
            " WHERE d.tenant_id=@TenantId AND d.branch_id=@BranchId\n" +
            " ORDER BY d.status, d.created_at",
            new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        // Rows are ordered by status and then by creation time, so ACTIVE devices list ahead of
        // REVOKED ones.
        return rows.Select(r => new ClientDeviceView(
            r.Id, r.Name, r.TerminalId, r.TerminalName, r.TerminalCode,
            r.MachineName, r.AgentVersion, r.LastIp,
            NormalizeTimestamp(r.LastSeenAt), r.Status)).ToList();
    }

    /// <summary>
    /// Returns true only when an ACTIVE device in the given tenant and branch was switched to
    /// REVOKED. Unknown or already revoked ids give false.
    /// </summary>
    public async Task<bool> RevokeAsync(
        string tenantId, string branchId, string deviceId, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE client_devices SET status='REVOKED', revoked_at=@Now, updated_at=@Now, row_version=row_version+1\n" +
            " WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND status='ACTIVE'",
            new { Id = deviceId, TenantId = tenantId, BranchId = branchId, Now = now }, cancellationToken: ct));
        // İptal edilince eski secret anında geçersiz olsun — doğrulama önbelleğini düşür.
        _validated.TryRemove(deviceId, out _);
        // The whole terminal→device cache is cleared, because the revoked device's terminal is not
        // known here without another query.
        _deviceByTerminal.Clear();
        return affected > 0;
    }

    // ----- Eşleme -----

    public async Task<ClientPairResult?> PairAsync(
        ClientPairRequest request, string? remoteIp, CancellationToken ct)
    {
        // A null code becomes empty and fails the length test, so null, short, long or non-digit
        // codes never reach the database.
        var code = request.Code?.Trim() ?? string.Empty;
        if (code.Length != 8 || !code.All(char.IsAsciiDigit))
        {
            // Null is the single failure answer for malformed, unknown, used or expired codes.
            return null;
        }

        // A conflict can be thrown from any statement in PairCoreAsync, including the commit. Only
        // conflict-type errors are turned into null. Other database errors propagate.
        try
        {
            return await PairCoreAsync(code, request, remoteIp, ct);
        }
        catch (DbException ex) when (IsConcurrentPairingConflict(ex))
        {
            // Eşzamanlı eşleme çekişmesi: serileştirme ya da kısıt ihlali hatasında
            // kaybeden taraf generic geçersiz cevap alır.
            return null;
        }
    }

    // SERIALIZABLE tek transaction: kullanılmamış+süresi geçmemiş kodu bul → gerekirse eski etkin
    // cihazı iptal et → bağla/yeni kasa aç → cihaz oluştur → kodu kullanıldı işaretle.
    private async Task<ClientPairResult?> PairCoreAsync(
        string code, ClientPairRequest request, string? remoteIp, CancellationToken ct)
    {
        // The same timestamp is used for the expiry check and for every row written in this
        // transaction.
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        // Serializable isolation makes two concurrent redemptions of the same code conflict
        // instead of both succeeding. The loser's exception is mapped to null by PairAsync.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

        // Looked up by hash, not by id. If two live codes share a hash, the newest one wins
        // through ORDER BY created_at DESC LIMIT 1.
        var pairing = await conn.QuerySingleOrDefaultAsync<PairingRow>(new CommandDefinition(
            "SELECT id AS \"Id\", tenant_id AS \"TenantId\", branch_id AS \"BranchId\", terminal_id AS \"TerminalId\", name AS \"Name\",\n" +
            "       created_by_user_id AS \"CreatedBy\"\n" +
            "  FROM client_pairing_codes\n" +
            " WHERE code_hash=@CodeHash AND used_at IS NULL AND expires_at>@Now\n" +
            " ORDER BY created_at DESC\n" +
            " LIMIT 1",
            new { CodeHash = Sha256Hex(code), Now = now }, transaction: tx, cancellationToken: ct));
        // Rolled back explicitly, so nothing is written and the code stays unused.
        if (pairing is null)
        {
            tx.Rollback();
            return null; // geçersiz/kullanılmış/süresi geçmiş — ayrım sızdırılmaz
        }

        string terminalId;
        string terminalName;
        string? revokedDeviceId = null;
        // A code bound to a terminal replaces that terminal's active device rather than adding a
        // second one.
        if (pairing.TerminalId is not null)
        {
            var terminalName2 = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT name FROM terminals\n" +
                " WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND is_active=1 AND deleted_at IS NULL",
                new { Id = pairing.TerminalId, pairing.TenantId, pairing.BranchId }, transaction: tx, cancellationToken: ct));
            // The terminal may have been disabled or deleted since the code was issued. The code
            // is then left unused and pairing fails.
            if (terminalName2 is null)
            {
                tx.Rollback();
                return null; // hedef kasa silinmiş/devre dışı
            }
            terminalId = pairing.TerminalId;
            terminalName = terminalName2;

            revokedDeviceId = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT id FROM client_devices WHERE terminal_id=@TerminalId AND status='ACTIVE'",
                new { TerminalId = terminalId }, transaction: tx, cancellationToken: ct));
            // The previous device is revoked inside the same transaction, so it loses access only
            // if the new device is committed.
            if (revokedDeviceId is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE client_devices SET status='REVOKED', revoked_at=@Now, updated_at=@Now, row_version=row_version+1\n" +
                    " WHERE id=@Id",
                    new { Id = revokedDeviceId, Now = now }, transaction: tx, cancellationToken: ct));
            }
        }
        else
        {
            // Yeni kasa: şubede boş olan ilk KASA{n} kodu (2'den başlayarak) ile açılır.
            var taken = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT code FROM terminals WHERE branch_id=@BranchId",
                new { BranchId = pairing.BranchId }, transaction: tx, cancellationToken: ct)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Searches upward from 2 for the first free code, ignoring case. For example, taken
            // {"KASA2","kasa3"} yields 4, so the code is KASA4 and the default name is "Kasa 4".
            var number = 2;
            while (taken.Contains($"KASA{number}"))
            {
                number++;
            }
            terminalId = Ulid.NewUlid();
            // A non-blank name on the pairing code overrides the generated "Kasa n" name, cut to
            // 60 characters.
            terminalName = NormalizeName(pairing.Name) ?? $"Kasa {number}";
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO terminals (id, tenant_id, branch_id, code, name, machine_fingerprint, activated_at, is_active, created_at, updated_at)\n" +
                "VALUES (@Id, @TenantId, @BranchId, @Code, @Name, @Fingerprint, @Now, 1, @Now, @Now)",
                new
                {
                    Id = terminalId,
                    pairing.TenantId,
                    pairing.BranchId,
                    Code = $"KASA{number}",
                    Name = terminalName,
                    Fingerprint = Truncate(request.MachineName, 64),
                    Now = now,
                }, transaction: tx, cancellationToken: ct));
            // Yeni kasa bulut senkronuna bildirilsin.
            await EmitTerminalUpsertedAsync(conn, tx, pairing.TenantId, pairing.BranchId, terminalId, now, ct);
        }

        // 32 random bytes encoded as base64url without padding give a 43-character secret. That is
        // within the 128-character limit checked in ValidateDeviceAsync.
        var secret = Base64Url(RandomNumberGenerator.GetBytes(32));
        var deviceId = Ulid.NewUlid();
        // The device takes the code's name if one was given, else the terminal's name.
        var deviceName = NormalizeName(pairing.Name) ?? terminalName;
        // Only the secret's hash is stored. The plain secret leaves the service solely in the
        // returned ClientPairResult.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO client_devices (id, tenant_id, branch_id, terminal_id, name, secret_hash, status, machine_name,\n" +
            "                            agent_version, last_ip, last_seen_at, paired_by_user_id, created_at, updated_at)\n" +
            "VALUES (@Id, @TenantId, @BranchId, @TerminalId, @Name, @SecretHash, 'ACTIVE', @MachineName,\n" +
            "        @AgentVersion, @Ip, @Now, @PairedBy, @Now, @Now)",
            new
            {
                Id = deviceId,
                pairing.TenantId,
                pairing.BranchId,
                TerminalId = terminalId,
                Name = deviceName,
                SecretHash = Sha256Hex(secret),
                MachineName = Truncate(request.MachineName, 64),
                AgentVersion = Truncate(request.AgentVersion, 32),
                Ip = Truncate(remoteIp, 64),
                PairedBy = pairing.CreatedBy,
                Now = now,
            }, transaction: tx, cancellationToken: ct));
        // Marking the code used in the same transaction makes it single-use. A second redemption
        // either no longer finds it or hits a serialization conflict.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE client_pairing_codes SET used_at=@Now, device_id=@DeviceId WHERE id=@Id",
            new { Id = pairing.Id, DeviceId = deviceId, Now = now }, transaction: tx, cancellationToken: ct));

        // Runs before commit. If the branch/tenant row is missing, this throws and the transaction
        // is never committed, so no device or terminal is kept.
        var (branchName, tenantName) = await conn.QuerySingleAsync<(string, string)>(new CommandDefinition(
            "SELECT b.name, te.name FROM branches b JOIN tenants te ON te.id=b.tenant_id\n" +
            " WHERE b.id=@BranchId AND b.tenant_id=@TenantId",
            new { pairing.BranchId, pairing.TenantId }, transaction: tx, cancellationToken: ct));

        // Caches are touched only after a successful commit. A rolled-back pairing leaves them
        // unchanged.
        tx.Commit();
        // The terminal now has a new active device, so its cached device id (possibly null or the
        // old id) is dropped.
        _deviceByTerminal.TryRemove(terminalId, out _);
        if (revokedDeviceId is not null)
        {
            // Evicting the replaced device's cached identity makes its secret fail right away
            // instead of for up to 30 s.
            _validated.TryRemove(revokedDeviceId, out _);
        }
        return new ClientPairResult(deviceId, secret, terminalId, terminalName, branchName, tenantName);
    }

    // ----- Cihaz doğrulama -----

    /// <summary>Secret hash → şube-bağlı kimlik. Cihaz bilinmiyorsa, iptal edilmişse ya da secret eşleşmiyorsa null.</summary>
    public async Task<ClientDeviceIdentity?> ValidateDeviceAsync(string deviceId, string secret, CancellationToken ct)
    {
        // The length limits are checked on the untrimmed input, before any hashing or database
        // access.
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(secret) ||
            deviceId.Length > 64 || secret.Length > 128)
        {
            return null;
        }
        var id = deviceId.Trim();
        var presentedHash = Sha256Hex(secret.Trim());
        var now = _clock.GetUtcNow();
        // A cache hit still compares the presented secret's hash. A wrong secret fails without
        // touching the database or evicting the entry. Revocation is not re-checked here and
        // relies on the evictions done elsewhere.
        if (_validated.TryGetValue(id, out var cached) && now - cached.At < ValidationCacheTtl)
        {
            return FixedTimeEquals(cached.SecretHash, presentedHash) ? cached.Identity : null;
        }

        using var conn = _factory.Create();
        conn.Open();
        // Cihazın kasası etkin ve silinmemiş olmalı.
        var row = await conn.QuerySingleOrDefaultAsync<IdentityRow>(new CommandDefinition(
            "SELECT d.id AS \"Id\", d.tenant_id AS \"TenantId\", d.branch_id AS \"BranchId\", d.terminal_id AS \"TerminalId\",\n" +
            "       d.secret_hash AS \"SecretHash\"\n" +
            "  FROM client_devices d\n" +
            "  JOIN terminals t ON t.id=d.terminal_id AND t.is_active=1 AND t.deleted_at IS NULL\n" +
            " WHERE d.id=@Id AND d.status='ACTIVE'",
            new { Id = id }, cancellationToken: ct));
        // An unknown, revoked or terminal-disabled device, or a wrong secret, evicts any cached
        // entry so the next call goes to the database again.
        if (row is null || !FixedTimeEquals(row.SecretHash, presentedHash))
        {
            _validated.TryRemove(id, out _);
            return null;
        }
        var identity = new ClientDeviceIdentity(row.Id, row.TenantId, row.BranchId, row.TerminalId);
        // The cache stores the database hash together with the read time. Later calls within the
        // TTL compare against it.
        _validated[id] = new CachedIdentity(identity, row.SecretHash, now);
        return identity;
    }

    /// <summary>
    /// Ana kasa: bir kasa için (varsa) aktif cihaz id'si.
    /// 30 sn önbellek; DB hatasında null.
    /// </summary>
    public string? FindActiveDeviceIdForTerminal(string terminalId)
    {
        // Synchronous and catches only DbException, so this can be called where no await is
        // possible.
        var now = _clock.GetUtcNow();
        if (_deviceByTerminal.TryGetValue(terminalId, out var cached) && now - cached.At < ValidationCacheTtl)
        {
            return cached.DeviceId;
        }
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            var deviceId = conn.ExecuteScalar<string?>(
                "SELECT id FROM client_devices WHERE terminal_id=@TerminalId AND status='ACTIVE' LIMIT 1",
                new { TerminalId = terminalId });
            // A missing device is cached too, as null. Repeat lookups then return null for up to
            // 30 s without a query, unless pairing or revocation clears the entry.
            _deviceByTerminal[terminalId] = (deviceId!, now);
            return deviceId;
        }
        catch (DbException)
        {
            // On a database error nothing is cached, so the next call tries the database again.
            return null;
        }
    }

    /// <summary>Etkin cihazların kasa id'leri.</summary>
    public async Task<IReadOnlyList<string>> ListActiveTerminalIdsAsync(CancellationToken ct)
    {
        // Not filtered by tenant or branch: ids come from every active device in the database.
        using var conn = _factory.Create();
        conn.Open();
        var ids = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT terminal_id FROM client_devices WHERE status='ACTIVE'", cancellationToken: ct));
        return ids.ToList();
    }

    // Kasanın etkin eşlenmiş bir Client cihazı var mı.
    public static async Task<bool> HasActiveDeviceAsync(IDbConnection conn, string terminalId, CancellationToken ct)
    {
        // Static and runs on the caller's connection, so it can be used without a service
        // instance.
        var id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM client_devices WHERE terminal_id=@TerminalId AND status='ACTIVE' LIMIT 1",
            new { TerminalId = terminalId }, cancellationToken: ct));
        return id is not null;
    }

    // ----- Yardımcılar -----

    public async Task TouchAsync(ClientDeviceIdentity device, string? remoteIp,
        string? agentVersion, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // Within 60 s of the last recorded write this returns without any database work.
        if (_seenWritten.TryGetValue(device.DeviceId, out var written) && now - written < SeenWriteInterval)
        {
            return;
        }
        // Recorded before the UPDATE runs, so calls arriving while this write is in flight also
        // skip.
        _seenWritten[device.DeviceId] = now;

        using var conn = _factory.Create();
        conn.Open();
        // COALESCE keeps the stored IP and agent version when the new value is null or blank,
        // since Truncate turns blank into null.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE client_devices\n" +
            "   SET last_seen_at=@Now, updated_at=@Now,\n" +
            "       last_ip=COALESCE(@Ip, last_ip),\n" +
            "       agent_version=COALESCE(@AgentVersion, agent_version)\n" +
            " WHERE id=@Id",
            new { Id = device.DeviceId, Now = now, Ip = Truncate(remoteIp, 64), AgentVersion = Truncate(agentVersion, 32) },
            cancellationToken: ct));
    }

    /// <summary>
    /// Runs on the pairing transaction, so the outbox event commits or rolls back together with the
    /// new terminal row.
    /// </summary>
    private async Task EmitTerminalUpsertedAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string branchId, string terminalId,
        DateTimeOffset now, CancellationToken ct)
    {
        // If no payload can be built for the terminal, no event is emitted and pairing still
        // continues.
        var p = await MasterDataPayloads.TerminalAsync(conn, tx, _dialect, tenantId, terminalId, ct);
        if (p is null)
        {
            return;
        }
        await MasterDataEvents.EmitAsync(conn, tx, _dialect, tenantId, branchId, terminalId,
            "Terminal", terminalId, "TerminalUpserted",
            p.Value.Item2, p.Value.Item1, now, ct);
    }

    /// <summary>Hash karşılaştırması sabit zamanlı yapılır.</summary>
    private static bool FixedTimeEquals(string expectedHash, string actualHash) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expectedHash), Encoding.ASCII.GetBytes(actualHash));

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes. Always 64 characters, which is what makes the
    /// fixed-time comparison meaningful.
    /// </summary>
    internal static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Standard base64 made URL-safe: '=' padding removed, '+' becomes '-', and '/' becomes '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Null for null, empty or whitespace names. Otherwise trimmed and cut to at most 60
    /// characters.
    /// </summary>
    private static string? NormalizeName(string? name) =>
        name?.Trim() is { Length: > 0 } trimmed ? Truncate(trimmed, 60) : null;

    /// <summary>
    /// Null and blank input both become null. Longer values are cut, not rejected, e.g. a
    /// 70-character machine name keeps its first 64.
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// <summary>
    /// Text without an offset is read as UTC. The result is an ISO 8601 round-trip string in UTC,
    /// and unparseable or null text gives null.
    /// </summary>
    private static string? NormalizeTimestamp(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto)
            ? dto.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            : null;

    private static bool IsConcurrentPairingConflict(DbException ex)
    {
        // Postgres serileştirme hatası / unique ihlali, SQLite kısıt ihlali.
        return ex.SqlState is "40001" or "23505" ||
               (ex is SqliteException { SqliteErrorCode: 19 });
    }

    /// <summary>
    /// Property names match the quoted column aliases in PairCoreAsync's query. CreatedBy becomes
    /// paired_by_user_id on the new device.
    /// </summary>
    private sealed record PairingRow(
        string Id, string TenantId, string BranchId, string? TerminalId, string? Name, string CreatedBy);

    private sealed record IdentityRow(
        string Id, string TenantId, string BranchId, string TerminalId, string SecretHash);

    /// <summary>
    /// Keeps the database hash next to the identity so cached validations can still compare
    /// secrets.
    /// </summary>
    private sealed record CachedIdentity(ClientDeviceIdentity Identity, string SecretHash, DateTimeOffset At);

    /// <summary>
    /// Non-nullable columns default to an empty string. Nullable ones are the device fields that
    /// can be unset until the first pairing or touch.
    /// </summary>
    private sealed class DeviceListRow
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string TerminalId { get; init; } = "";
        public string TerminalName { get; init; } = "";
        public string TerminalCode { get; init; } = "";
        public string? MachineName { get; init; }
        public string? AgentVersion { get; init; }
        public string? LastIp { get; init; }
        public string? LastSeenAt { get; init; }
        public string Status { get; init; } = "";
    }
}
