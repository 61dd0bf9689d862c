/*
 * Resolves this machine's installation identity once per process and then serves it from memory. A
 * semaphore makes the first load run once even with concurrent callers. The load hashes the
 * configured or machine-name fingerprint, looks the row up by that hash, and either inserts a new
 * row or refreshes the existing one's machine, OS, version and last-start fields. Only a
 * successfully written record is cached. On a database failure a fallback record is returned
 * uncached, so the next call tries the database again.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Bu makinenin kalıcı kurulum kimliği (<c>local_installation</c>). Satır makine parmak izinin
/// özetiyle bulunur, yoksa oluşturulur; her süreçte bir kez son açılış zamanı ve sürüm bilgisi
/// güncellenir. Veritabanı okunamazsa önbelleğe alınmayan geçici bir kimlik
/// (<see cref="InstallationRecord.IsFallback"/>) döner.
/// </summary>
public sealed class InstallationIdentityService : IInstallationIdentityService
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly ILogger<InstallationIdentityService> _logger;
    private readonly string _provider;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Allows one loader at a time. _cached is set only inside it and only after the write
    /// succeeds.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private InstallationRecord? _cached;

    public InstallationIdentityService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        ILogger<InstallationIdentityService> logger, string provider, IConfiguration configuration)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _logger = logger;
        _provider = provider;
        _configuration = configuration;
    }

    public async Task<InstallationRecord> EnsureInstallationAsync(CancellationToken ct)
    {
        // Fast path without waiting on the gate once a record is cached.
        if (_cached is { } cached)
            return cached;

        await _gate.WaitAsync(ct);
        try
        {
            // Checked again because another caller may have filled the cache while this one
            // waited.
            if (_cached is { } again)
                return again;

            var now = _clock.GetUtcNow();
            // Computed outside the inner try so the fallback record can reuse it.
            var fingerprintHash = FingerprintHash();
            // Three version components (major.minor.build), or "0.0.0" when the assembly carries
            // no version.
            var version = typeof(InstallationIdentityService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            try
            {
                using var conn = _factory.Create();
                conn.Open();
                var existing = await conn.QuerySingleOrDefaultAsync<InstallationRow>(new CommandDefinition(
                    $"""
                    SELECT id AS Id, installation_id AS InstallationId,
                           {_dialect.TimestampAsText("first_started_at_utc")} AS FirstStartedAtUtc
                    FROM local_installation WHERE device_fingerprint_hash=@Hash
                    """,
                    new { Hash = fingerprintHash }, cancellationToken: ct));

                // An existing row keeps its ids and first-start time, and new ULIDs are made only
                // for a first run. The first-start value is read as text through the dialect
                // helper and parsed back with the invariant culture.
                var record = new InstallationRecord(
                    Id: existing?.Id ?? Ulid.NewUlid(now),
                    InstallationId: existing?.InstallationId ?? Ulid.NewUlid(now),
                    DeviceFingerprintHash: fingerprintHash,
                    MachineName: Environment.MachineName,
                    OsVersion: RuntimeInformation.OSDescription,
                    ApplicationVersion: version,
                    LocalCoreVersion: version,
                    DatabaseProvider: _provider,
                    FirstStartedAtUtc: existing is null ? now : DateTimeOffset.Parse(existing.FirstStartedAtUtc, System.Globalization.CultureInfo.InvariantCulture),
                    LastStartedAtUtc: now);

                // The update leaves id, installation_id, the hash and first_started_at_utc
                // untouched. The record itself is the parameter object, and its property names
                // match the @ placeholders.
                await conn.ExecuteAsync(new CommandDefinition(
                    existing is null
                        ? """
                          INSERT INTO local_installation
                           (id, installation_id, device_fingerprint_hash, machine_name, os_version,
                            application_version, local_core_version, database_provider,
                            first_started_at_utc, last_started_at_utc)
                          VALUES
                           (@Id, @InstallationId, @DeviceFingerprintHash, @MachineName, @OsVersion,
                            @ApplicationVersion, @LocalCoreVersion, @DatabaseProvider,
                            @FirstStartedAtUtc, @LastStartedAtUtc)
                          """
                        : """
                          UPDATE local_installation SET
                           machine_name=@MachineName, os_version=@OsVersion,
                           application_version=@ApplicationVersion, local_core_version=@LocalCoreVersion,
                           database_provider=@DatabaseProvider, last_started_at_utc=@LastStartedAtUtc
                          WHERE id=@Id
                          """,
                    record, cancellationToken: ct));

                // Cached only after the insert or update has completed.
                _cached = record;
                return record;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Kurulum kimliği veritabanından okunamadı; geçici kimlik kullanılıyor.");
                // The fallback has an empty Id and an InstallationId built from a fixed label and
                // the fingerprint hash, with both start times set to now.
                return new InstallationRecord(
                    string.Empty, Ulid.Derive("installation-fallback", fingerprintHash), fingerprintHash,
                    Environment.MachineName, RuntimeInformation.OSDescription, version, version, _provider, now, now)
                {
                    IsFallback = true
                };
            }
        }
        finally
        {
            // Release happens even on failure. WaitAsync sits outside the try, so a cancelled wait
            // never releases a slot it did not take.
            _gate.Release();
        }
    }

    /// <summary>Terminal:MachineFingerprint ayarı, yoksa makine adı; SHA-256 onaltılık özeti.</summary>
    private string FingerprintHash()
    {
        // A non-empty setting is used as is, even if it is whitespace; an empty or missing one
        // falls back to the machine name.
        var fingerprint = _configuration["Terminal:MachineFingerprint"] is { Length: > 0 } f ? f : Environment.MachineName;
        // Yields 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
    }

    /// <summary>
    /// Shape of the lookup row; FirstStartedAtUtc arrives as text.
    /// </summary>
    private sealed record InstallationRow(string Id, string InstallationId, string FirstStartedAtUtc);
}
