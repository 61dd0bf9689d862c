using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Bulut ayarları store'u — <c>cloud_sync_settings</c> tablosunda cihaz başına bir satır.
/// Satır her zaman <c>OwnRowId</c> anahtarında; cihazın kendi satırı yoksa eski tek-satır anahtarı <c>default</c> okunur.
/// </summary>
public sealed class CloudSyncSettingsStore
{
    /// <summary>
    /// Cihaz kimliği yokken kullanılan (ve terminal satırı bulunmadığında okunan) eski tek-satır anahtarı.
    /// </summary>
    private const string LegacyRowId = "default";
    private readonly IDbConnectionFactory _factory;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Sırları diskte saklamadan önce koruyan protektör.
    /// </summary>
    private readonly ICloudSecretProtector _protector;
    private readonly ILogger<CloudSyncSettingsStore> _log;
    /// <summary>
    /// Aktif cihaz kimliği. null ya da boşsa <see cref="LegacyRowId"/> satırı kullanılır.
    /// </summary>
    private readonly Func<string?> _terminalId;
    /// <summary>
    /// Her <see cref="SaveAsync"/>/<see cref="RotateSecretAsync"/> çağrısından sonra artan sayaç; bkz. <see cref="Version"/>.
    /// </summary>
    private int _version;

    /// <summary>
    /// No-op protektör ve boş log ile kurar.
    /// </summary>
    public CloudSyncSettingsStore(IDbConnectionFactory factory, TimeProvider clock)
        : this(factory, clock, new NoopCloudSecretProtector(), NullLogger<CloudSyncSettingsStore>.Instance)
    {
    }

    /// <summary>
    /// Cihaz kimliği olmadan kurar; her zaman eski tek satır kullanılır.
    /// </summary>
    public CloudSyncSettingsStore(
        IDbConnectionFactory factory,
        TimeProvider clock,
        ICloudSecretProtector protector,
        ILogger<CloudSyncSettingsStore> log)
        : this(factory, clock, protector, log, () => null)
    {
    }

    /// <summary>
    /// Cihaz kimliğini veren fonksiyonla kurar; satır anahtarı bu kimlikten türetilir — bkz. <see cref="OwnRowId"/>.
    /// </summary>
    public CloudSyncSettingsStore(
        IDbConnectionFactory factory,
        TimeProvider clock,
        ICloudSecretProtector protector,
        ILogger<CloudSyncSettingsStore> log,
        Func<string?> terminalId)
    {
        _factory = factory;
        _clock = clock;
        _protector = protector;
        _log = log;
        _terminalId = terminalId;
    }

    /// <summary>Bu cihazın satırı — cihaz kimliği yokken eski tek-satır anahtarı, kimliği varken terminal başına bir satır.</summary>
    public string OwnRowId
    {
        get
        {
            var id = _terminalId();
            // A whitespace-only id is not empty, so it gives the key "terminal:" instead of the
            // legacy row. An id " T1 " gives "terminal:T1".
            return string.IsNullOrEmpty(id) ? LegacyRowId : "terminal:" + id.Trim();
        }
    }

    public async Task<CloudSyncSettings?> GetAsync(CancellationToken ct)
    {
        var row = await ReadRowAsync(ct);
        if (row == null)
        {
            return null;
        }

        // Korumalı sır varsa çözülür; çözülemezse boş bırakılır.
        string secret = row.DeviceSecret;
        // Older shapes leave this property at its empty default, so the plain device_secret column
        // is used as read.
        if (!string.IsNullOrEmpty(row.DeviceSecretProtected))
        {
            try
            {
                secret = _protector.Unprotect(row.DeviceSecretProtected);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "CloudSync cihaz sırrı çözülemedi ({Kind}); yeniden aktivasyon gerekir.", _protector.Kind);
                // An empty secret means the device has to be activated again. If the row stores no
                // fingerprint, the one below is then derived from this empty value.
                secret = string.Empty;
            }
        }

        // Önceki sır — yoksa boş.
        string previousSecret = string.Empty;
        if (!string.IsNullOrEmpty(row.DeviceSecretPreviousProtected))
        {
            try
            {
                previousSecret = _protector.Unprotect(row.DeviceSecretPreviousProtected);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "CloudSync önceki cihaz sırrı çözülemedi ({Kind}); rotasyon geçiş penceresi kullanılamayacak.", _protector.Kind);
                previousSecret = string.Empty;
            }
        }

        // Only a stored 1 counts as enabled.
        return new CloudSyncSettings(row.Enabled == 1, row.BaseUrl, secret)
        {
            PreviousDeviceSecret = previousSecret,
            SecretRotatedAt = ParseTime(row.DeviceSecretRotatedAt),
            SecretFingerprint = string.IsNullOrEmpty(row.DeviceSecretFingerprint)
                ? CloudRequestSignature.Fingerprint(secret) // Satırda parmak izi yoksa çözülen sırdan üretilir.
                : row.DeviceSecretFingerprint,
        };
    }

    /// <summary>
    /// Cihazın kendi satırını, o yoksa eski tek satırı okur.
    /// </summary>
    private async Task<Row?> ReadRowAsync(CancellationToken ct)
    {
        string own = OwnRowId;
        // The legacy row is only read, never written here. Saves and rotations always target
        // OwnRowId, so the first write creates the terminal's own row and later reads stop falling
        // back.
        return await ReadRowAsync(own, ct)
            ?? (own == LegacyRowId ? null : await ReadRowAsync(LegacyRowId, ct)); // terminal satırı yoksa taşıma öncesi tek satır
    }

    private async Task<Row?> ReadRowAsync(string id, CancellationToken ct)
    {
        // Önce en yeni şekil, sonra 0179 şekli, en son eski (0133) şekil denenir.
        var (v3, row) = await TryQueryAsync(
            "SELECT enabled AS Enabled, base_url AS BaseUrl, device_secret AS DeviceSecret,\n" +
            "       device_secret_protected AS DeviceSecretProtected,\n" +
            "       device_secret_previous_protected AS DeviceSecretPreviousProtected,\n" +
            "       CAST(device_secret_rotated_at AS TEXT) AS DeviceSecretRotatedAt,\n" +
            "       device_secret_fingerprint AS DeviceSecretFingerprint\n" +
            "  FROM cloud_sync_settings WHERE id=@Id", id, ct);
        // A successful query that finds no row still counts as this shape. Only a failing query,
        // such as one naming a missing column, moves on to an older shape.
        if (v3)
        {
            return row;
        }

        var (v2, rowV2) = await TryQueryAsync(
            "SELECT enabled AS Enabled, base_url AS BaseUrl, device_secret AS DeviceSecret, device_secret_protected AS DeviceSecretProtected FROM cloud_sync_settings WHERE id=@Id",
            id,
            ct);
        if (v2)
        {
            return rowV2;
        }

        // If even the oldest query fails, its error reaches the caller instead of reading as no row.
        return await QueryAsync(
            "SELECT enabled AS Enabled, base_url AS BaseUrl, device_secret AS DeviceSecret FROM cloud_sync_settings WHERE id=@Id",
            id,
            ct);
    }

    private async Task<Row?> QueryAsync(string sql, string id, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        return await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(sql, new { Id = id }, cancellationToken: ct));
    }

    /// <summary>Sorguyu çalıştırır; iptal dışındaki herhangi bir hatada <c>(false, null)</c> döner.</summary>
    private async Task<(bool, Row?)> TryQueryAsync(string sql, string id, CancellationToken ct)
    {
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            // QuerySingleOrDefault throws when more than one row matches, and that is handled like
            // any other failure.
            var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(sql, new { Id = id }, cancellationToken: ct));
            return (true, row);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Değişiklik sayacı — her <see cref="SaveAsync"/> ve <see cref="RotateSecretAsync"/> çağrısından sonra, başarısız olsa da artar.
    /// </summary>
    public int Version => Volatile.Read(ref _version);

    /// <summary>
    /// Ayarları kaydeder; tablo en yeni şekilde değilse eski şekillere düşer.
    /// </summary>
    public async Task SaveAsync(bool enabled, string? baseUrl, string? deviceSecret, CancellationToken ct)
    {
        try
        {
            await SaveCoreAsync(enabled, baseUrl, deviceSecret, ct);
        }
        finally
        {
            // This runs in finally, so a failed or cancelled save still moves Version on.
            Interlocked.Increment(ref _version);
        }
    }

    /// <summary>
    /// All write attempts share one connection, newest shape first.
    /// </summary>
    private async Task SaveCoreAsync(bool enabled, string? baseUrl, string? deviceSecret, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var rowId = OwnRowId;
        // Boş sır korunmadan boş olarak yazılır.
        string protectedSecret = string.IsNullOrEmpty(deviceSecret) ? string.Empty : _protector.Protect(deviceSecret);
        string fingerprint = CloudRequestSignature.Fingerprint(deviceSecret);

        using var conn = _factory.Create();
        conn.Open();

        try
        {
            // The plain column is blanked so that only the protected copy holds the secret. An
            // update count of 0 means this row id has no row yet, so an insert follows.
            var n = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE cloud_sync_settings SET enabled=@E, base_url=@B, device_secret='', device_secret_protected=@P, device_secret_fingerprint=@F, updated_at=@Now WHERE id=@Id",
                new { E = enabled ? 1 : 0, B = baseUrl, P = protectedSecret, F = fingerprint, Now = now, Id = rowId }, cancellationToken: ct));
            if (n == 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO cloud_sync_settings (id, enabled, base_url, device_secret, device_secret_protected, device_secret_fingerprint, updated_at) VALUES (@Id, @E, @B, '', @P, @F, @Now)",
                    new { Id = rowId, E = enabled ? 1 : 0, B = baseUrl, P = protectedSecret, F = fingerprint, Now = now }, cancellationToken: ct));
            }
            // Without this return, a successful write would fall through into the older-shape
            // writes.
            return;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogDebug(ex, "cloud_sync_settings v3 yazımı başarısız; 0179 şekline düşülüyor.");
        }

        try
        {
            var n = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE cloud_sync_settings SET enabled=@E, base_url=@B, device_secret='', device_secret_protected=@P, updated_at=@Now WHERE id=@Id",
                new { E = enabled ? 1 : 0, B = baseUrl, P = protectedSecret, Now = now, Id = rowId }, cancellationToken: ct));
            if (n == 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO cloud_sync_settings (id, enabled, base_url, device_secret, device_secret_protected, updated_at) VALUES (@Id, @E, @B, '', @P, @Now)",
                    new { Id = rowId, E = enabled ? 1 : 0, B = baseUrl, P = protectedSecret, Now = now }, cancellationToken: ct));
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "cloud_sync_settings v2 yazımı başarısız; eski (0133) şekle düşülüyor.");
            // The oldest shape has no protected column, so the secret is written in plain form.
            // Failures here are not caught and reach the caller.
            var n = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE cloud_sync_settings SET enabled=@E, base_url=@B, device_secret=@S, updated_at=@Now WHERE id=@Id",
                new { E = enabled ? 1 : 0, B = baseUrl, S = deviceSecret, Now = now, Id = rowId }, cancellationToken: ct));
            if (n == 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO cloud_sync_settings (id, enabled, base_url, device_secret, updated_at) VALUES (@Id, @E, @B, @S, @Now)",
                    new { Id = rowId, E = enabled ? 1 : 0, B = baseUrl, S = deviceSecret, Now = now }, cancellationToken: ct));
            }
        }
    }

    /// <summary>
    /// Sırrı değiştirir ve ESKİ sırrı geçiş penceresi için korumalı olarak saklar.
    /// </summary>
    /// <remarks>
    /// <paramref name="at"/> verilmezse saatin şimdiki anı kullanılır.
    /// </remarks>
    public async Task<DeviceSecretRotationResult> RotateSecretAsync(string newSecret, DateTimeOffset? at, CancellationToken ct)
    {
        try
        {
            return await RotateSecretCoreAsync(newSecret, at, ct);
        }
        finally
        {
            // Version also advances when the new secret is rejected or the write fails.
            Interlocked.Increment(ref _version);
        }
    }

    /// <summary>
    /// Rotation has no fallback and needs the newest table shape.
    /// </summary>
    private async Task<DeviceSecretRotationResult> RotateSecretCoreAsync(string newSecret, DateTimeOffset? at, CancellationToken ct)
    {
        // Boş yeni sır reddedilir.
        if (string.IsNullOrWhiteSpace(newSecret))
        {
            throw new ArgumentException("Yeni sır boş olamaz.", nameof(newSecret));
        }

        // An input of 10:00 at +03:00 is stored as 07:00 UTC.
        var now = (at ?? _clock.GetUtcNow()).ToUniversalTime();
        var rowId = OwnRowId;

        // Mevcut sır, önceki sır olarak saklanmak üzere okunur; çözülemezse önceki sır yok sayılır.
        CloudSyncSettings? current = await GetAsync(ct);
        string currentSecret = current?.DeviceSecret ?? string.Empty;

        string protectedNew = _protector.Protect(newSecret);
        // No current secret gives an empty previous column, so there is no transition window.
        string protectedPrevious = string.IsNullOrEmpty(currentSecret) ? string.Empty : _protector.Protect(currentSecret);
        string fingerprint = CloudRequestSignature.Fingerprint(newSecret);

        using var conn = _factory.Create();
        conn.Open();
        // Only the secret columns change, so enabled and base_url keep their stored values.
        int n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE cloud_sync_settings\n" +
            "   SET device_secret='',\n" +
            "       device_secret_protected=@P,\n" +
            "       device_secret_previous_protected=@Prev,\n" +
            "       device_secret_rotated_at=@Now,\n" +
            "       device_secret_fingerprint=@F,\n" +
            "       updated_at=@Now\n" +
            " WHERE id=@Id",
            new { P = protectedNew, Prev = protectedPrevious, F = fingerprint, Now = now, Id = rowId }, cancellationToken: ct));

        if (n == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO cloud_sync_settings\n" +
                "  (id, enabled, base_url, device_secret, device_secret_protected, device_secret_previous_protected,\n" +
                "   device_secret_rotated_at, device_secret_fingerprint, updated_at)\n" +
                "VALUES (@Id, @E, @B, '', @P, @Prev, @Now, @F, @Now)",
                new
                {
                    Id = rowId,
                    E = (current?.Enabled ?? false) ? 1 : 0,
                    B = current?.BaseUrl ?? string.Empty,
                    P = protectedNew,
                    Prev = protectedPrevious,
                    F = fingerprint,
                    Now = now,
                }, cancellationToken: ct));
        }

        return new DeviceSecretRotationResult(
            fingerprint,
            // Önceki sır yoksa önceki parmak izi de yok.
            string.IsNullOrEmpty(currentSecret) ? null : CloudRequestSignature.Fingerprint(currentSecret),
            now,
            now + PreviousSecretWindow);
    }

    private static DateTimeOffset? ParseTime(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // A stored value without an offset is read as UTC. An unparseable value gives null instead
        // of an exception.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Rotasyondan sonra önceki sırrın geçerli kaldığı süre.
    /// </summary>
    public static readonly TimeSpan PreviousSecretWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// The empty defaults stand in for columns that older shapes do not select.
    /// </summary>
    private sealed class Row
    {
        public int Enabled { get; set; }
        public string BaseUrl { get; set; } = "";
        public string DeviceSecret { get; set; } = "";
        public string DeviceSecretProtected { get; set; } = "";
        public string DeviceSecretPreviousProtected { get; set; } = "";
        public string? DeviceSecretRotatedAt { get; set; }
        public string DeviceSecretFingerprint { get; set; } = "";
    }
}
