/*
 * Builds a read-only diagnostics report for a remote command and returns it as the applied result.
 * The handler reads the requested section names from the payload and filters them against
 * AllSections. It reads the wall and trusted clocks once, then fills one report entry per section:
 * scalar SQL queries on the command's connection, a DriveInfo probe for disk, and the optional
 * identity service for version fields. Missing optional dependencies or unreadable sources produce
 * empty or `available = false` fields rather than a failure; only an unrecognised section list
 * fails the command.
 */
using System.Data;
using System.Reflection;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// <c>RequestDiagnostics</c>: kuruluma uzaktan bir tanılama — sürüm, disk alanı, kuyruk derinliği,
/// son başarılı senkron, saat kayması, migration sürümü. Yalnız okuma; hiçbir ayar değiştirilmez.
/// <para><b>Payload</b> <c>{ "sections": ["version","disk","queue","sync","clock","migration"] }</c>; boş/yok =
/// tüm bölümler. Bilinmeyen bölüm adları yok sayılır; istenen bölümlerden hiçbiri tanınmazsa komut
/// <c>INVALID_PAYLOAD</c> ile reddedilir.</para>
/// </summary>
public sealed class RequestDiagnosticsHandler : ICommandHandler
{
    /// <summary>Desteklenen bölümler.</summary>
    public static readonly string[] AllSections = { "version", "disk", "queue", "sync", "clock", "migration" };

    /// <summary>Build'e gömülü <c>InformationalVersion</c>'dan çözülür; bulunmazsa assembly sürümüne düşülür.</summary>
    private static readonly string LocalCoreVersion = ResolveVersion();

    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    /// <summary>
    /// These three dependencies are optional. The monotonic clock is passed to
    /// CloudSyncClock.TrustedNow as is, disk falls back to AppContext.BaseDirectory, and version
    /// fields stay null without an identity service.
    /// </summary>
    private readonly IMonotonicClock? _monotonic;
    private readonly IAppDataPaths? _paths;
    private readonly IInstallationIdentityService? _identity;
    private readonly ILogger<RequestDiagnosticsHandler> _log;

    /// <summary>
    /// The commandType parameter lets the same handler be registered under a different command type
    /// name.
    /// </summary>
    public RequestDiagnosticsHandler(SqlDialect dialect, TimeProvider clock, ILogger<RequestDiagnosticsHandler> log,
        IMonotonicClock? monotonic = null, IAppDataPaths? paths = null, IInstallationIdentityService? identity = null,
        string commandType = "RequestDiagnostics")
    {
        _dialect = dialect;
        _clock = clock;
        _log = log;
        _monotonic = monotonic;
        _paths = paths;
        _identity = identity;
        CommandType = commandType;
    }

    public string CommandType { get; }

    /// <summary>Envelope sürümü kullanılmıyor — expectedVersion beklenmez.</summary>
    public bool RequiresExpectedVersion => false;

    /// <summary>Yalnız okuma yapıyor; serializable işlem gerekmez.</summary>
    public bool RequiresSerializableTransaction => false;

    /// <summary>
    /// Bölümleri sırayla derler ve anonim tiplerden oluşan bir rapor sözlüğü döndürür.
    /// </summary>
    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var requested = CommandPayload.StrList(ctx.Payload, "sections");
        // Filtering runs over AllSections rather than the request, so the result keeps canonical
        // order and casing and drops duplicates. For example, ["CLOCK","disk","foo"] becomes
        // ["disk","clock"], and ["foo"] leaves an empty array.
        string[] sections = requested.Count == 0
            ? AllSections
            : AllSections.Where(s => requested.Any(r => string.Equals(r, s, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (sections.Length == 0)
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Bilinmeyen bölüm; geçerli değerler: " + string.Join(", ", AllSections) + ".");
        }

        // Both instants are read once, so generatedAt and the clock section use the same values
        // and drift is computed consistently.
        var wall = _clock.GetUtcNow();
        var trusted = CloudSyncClock.TrustedNow(_clock, _monotonic);

        var report = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["generatedAt"] = trusted,
            ["sections"] = sections,
        };
        // An exact-case Contains is enough here because sections only holds the lower-case names
        // copied from AllSections.
        if (sections.Contains("version"))
        {
            // Kurulum kimliği okunamazsa alanlar boş gelir; bölüm yine de üretilir.
            InstallationRecord? installation = await TryIdentityAsync(ct);
            // The database field falls back to the dialect's name when the installation record is
            // null or carries no provider.
            report["version"] = new
            {
                localcore = LocalCoreVersion,
                application = installation?.ApplicationVersion,
                os = installation?.OsVersion,
                database = installation?.DatabaseProvider
                           ?? (_dialect == SqlDialect.Postgres ? "Postgres" : "Sqlite"),
                schemaSeries = 2,
            };
        }
        if (sections.Contains("disk"))
        {
            report["disk"] = Disk();
        }
        if (sections.Contains("queue"))
        {
            // Both Pending and Failed events count as pending. oldestPending is null when no such
            // row exists, because MIN over no rows yields NULL.
            report["queue"] = new
            {
                pending = await CountAsync(ctx.Connection, "SELECT COUNT(*) FROM outbox_events WHERE status IN ('Pending','Failed')", ct),
                dead = await CountAsync(ctx.Connection, "SELECT COUNT(*) FROM outbox_events WHERE status='Dead'", ct),
                oldestPending = await TextAsync(ctx.Connection,
                    $"SELECT {_dialect.TimestampAsText("MIN(created_at)")} FROM outbox_events WHERE status IN ('Pending','Failed')", ct),
                unsettledCommands = await CountAsync(ctx.Connection, "SELECT COUNT(*) FROM processed_commands WHERE acked_at IS NULL", ct),
            };
        }
        // Values are aggregated across every push-channel cursor row; hasError is true if any of
        // those rows has a non-empty last_error.
        if (sections.Contains("sync"))
        {
            // Yalnız push kanalının imleçleri okunur.
            report["sync"] = new
            {
                lastSuccessfulSyncAt = await TextAsync(ctx.Connection,
                    $"SELECT {_dialect.TimestampAsText("MAX(last_success_at)")} FROM sync_cursors WHERE channel='push'", ct),
                lastAcceptedCursor = await TextAsync(ctx.Connection, "SELECT MAX(cursor_value) FROM sync_cursors WHERE channel='push'", ct),
                hasError = await CountAsync(ctx.Connection,
                    "SELECT COUNT(*) FROM sync_cursors WHERE channel='push' AND last_error IS NOT NULL AND last_error <> ''", ct) > 0,
            };
        }
        // Example: with wall 12:00:00 and trusted 12:00:02.5, driftSeconds is 2.5 and
        // usedMonotonic is true. usedMonotonic is true only when trusted is strictly later than
        // wall, so a negative drift reports false.
        if (sections.Contains("clock"))
        {
            // driftSeconds = trusted − wall (pozitif = kasa saati geride kalmış, negatif = ileride).
            report["clock"] = new
            {
                wallUtc = wall,
                trustedUtc = trusted,
                driftSeconds = Math.Round((trusted - wall).TotalSeconds, 3),
                usedMonotonic = trusted > wall,
            };
        }
        if (sections.Contains("migration"))
        {
            // latestVersion is null when schema_migrations is empty, while applied is then 0.
            report["migration"] = new
            {
                latestVersion = await TextAsync(ctx.Connection, "SELECT MAX(version) FROM schema_migrations", ct),
                applied = await CountAsync(ctx.Connection, "SELECT COUNT(*) FROM schema_migrations", ct),
            };
        }

        // Only the command id, the section count and the section names are logged, not the report
        // contents.
        _log.LogInformation("RequestDiagnostics {Id}: {Count} bölüm üretildi ({Sections}); PII/iş verisi taşınmaz.",
            ctx.Command.CommandId, sections.Length, string.Join(",", sections));
        return CommandOutcome.Applied(report);
    }

    /// <summary>
    /// Kurulum kimliği okunamazsa null döner; sürüm bölümünde yalnız boş alan kalır.
    /// </summary>
    private async Task<InstallationRecord?> TryIdentityAsync(CancellationToken ct)
    {
        if (_identity is null)
        {
            return null;
        }
        try
        {
            return await _identity.EnsureInstallationAsync(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogDebug(ex, "RequestDiagnostics: kurulum kimliği okunamadı; sürüm alanları kısmi döner.");
            return null;
        }
    }

    /// <summary>
    /// Veri klasörünün bulunduğu sürücü — DataDirectory'den (yoksa uygulama klasöründen) çözülür.
    /// Sürücü kökü çözülemezse <c>available = false</c> döner.
    /// </summary>
    private object Disk()
    {
        try
        {
            var path = _paths?.DataDirectory ?? AppContext.BaseDirectory;
            // GetFullPath makes a relative data directory absolute, so GetPathRoot can return a
            // root such as "C:\" or "/".
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return new { available = false };
            }
            var drive = new DriveInfo(root);
            return new
            {
                available = true,
                freeBytes = drive.AvailableFreeSpace,
                totalBytes = drive.TotalSize,
                // Boş alan oranı, baz puan (1/10000) cinsinden.
                freeBasisPoints = drive.TotalSize > 0 ? drive.AvailableFreeSpace * 10000L / drive.TotalSize : 0L,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new { available = false };
        }
    }

    private static Task<long> CountAsync(IDbConnection conn, string sql, CancellationToken ct)
    {
        // Dapper converts the provider's COUNT result type to long, so Sqlite and Postgres give
        // the same shape.
        return conn.ExecuteScalarAsync<long>(new CommandDefinition(sql, cancellationToken: ct));
    }

    private static async Task<string?> TextAsync(IDbConnection conn, string sql, CancellationToken ct)
    {
        // Returns null when the query yields SQL NULL, for example an aggregate over no matching
        // rows.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql, cancellationToken: ct));
    }

    /// <summary>
    /// This runs once through the static field initializer. The informational version wins, then
    /// the assembly version, then "unknown", and any reflection error also yields "unknown".
    /// </summary>
    private static string ResolveVersion()
    {
        try
        {
            var asm = typeof(RequestDiagnosticsHandler).Assembly;
            var informational = asm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
            return informational ?? asm.GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }
}
