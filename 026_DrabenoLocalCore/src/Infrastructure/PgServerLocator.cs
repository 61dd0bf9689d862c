/*
 * Decides whether this install talks to Postgres as the host of its own local cluster or only as a
 * client. DetectRole first checks the provider name, then requires every host in the connection
 * string to be loopback, and only then looks for a cluster on disk with TryLocateLocalCluster. A
 * cluster counts only if its data directory, taken from the manifest or else the default
 * Postgres/data folder, holds a pg_hba.conf file. PgServerProvisioningHooks carries optional
 * replacements for role detection, the superuser connection string and the local-system check.
 */
using System.Linq;
using System.Net;
using System.Text.Json;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Bu kurulumda bulunan yerel Postgres kümesi.</summary>
/// <param name="DataDirectory">Kümenin veri dizini.</param>
/// <param name="PgCtlPath"><c>pg_ctl.exe</c> yolu; bulunamadıysa null.</param>
public sealed record PgLocalCluster(string DataDirectory, string? PgCtlPath)
{
    public string HbaPath => Path.Combine(DataDirectory, "pg_hba.conf");

    public string IdentPath => Path.Combine(DataDirectory, "pg_ident.conf");
}

/// <summary>
/// Bu kurulumda Postgres'in kendi (yerel) kümesi var mı — ve rol ne? Provider Postgres değilse
/// <see cref="PgServerRole.NotPostgres" />; bağlantı yalnız loopback'e gidiyor ve yerel küme
/// bulunuyorsa <see cref="PgServerRole.Server" />; aksi halde <see cref="PgServerRole.Client" />.
/// </summary>
public static class PgServerLocator
{
    public const string ManifestFileName = "postgres-cluster.json";

    public static PgServerRole DetectRole(string provider, string connectionString, string rootDirectory, out PgLocalCluster? cluster)
    {
        // The out value is cleared first, so it is assigned on every path and is non-null only
        // when Server is returned.
        cluster = null;
        if (!provider.Equals("Postgres", StringComparison.OrdinalIgnoreCase))
            return PgServerRole.NotPostgres;

        if (!IsLoopbackHost(connectionString))
            return PgServerRole.Client;

        cluster = TryLocateLocalCluster(rootDirectory);
        return cluster is not null ? PgServerRole.Server : PgServerRole.Client;
    }

    /// <summary>Bağlantı dizesindeki tüm host'lar loopback mi (<c>localhost</c>, 127.0.0.1, ::1)?</summary>
    public static bool IsLoopbackHost(string connectionString)
    {
        string? host;
        try
        {
            host = new Npgsql.NpgsqlConnectionStringBuilder(connectionString).Host;
        }
        catch (ArgumentException)
        {
            // A connection string that cannot be parsed counts as not loopback, so DetectRole
            // reports Client.
            return false;
        }

        if (string.IsNullOrWhiteSpace(host))
            return false;

        foreach (var entry in host.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var candidate = entry;
            var bracketEnd = candidate.StartsWith('[') ? candidate.IndexOf(']') : -1;
            if (bracketEnd > 0)
                candidate = candidate.Substring(1, bracketEnd - 1);
            else if (candidate.Count(c => c == ':') == 1)
                candidate = candidate.Substring(0, candidate.IndexOf(':'));

            if (candidate.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                continue;

            // Any entry that is neither localhost nor a loopback IP, including any DNS name, makes
            // the whole string non-loopback.
            if (!IPAddress.TryParse(candidate, out var address) || !IPAddress.IsLoopback(address))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Manifest'teki (<see cref="ManifestFileName" />) ya da varsayılan <c>Postgres/data</c> dizininde
    /// <c>pg_hba.conf</c> varsa kümeyi döner; yoksa null.
    /// </summary>
    public static PgLocalCluster? TryLocateLocalCluster(string rootDirectory)
    {
        var dataDirectory = TryReadManifestDataDirectory(Path.Combine(rootDirectory, ManifestFileName))
            ?? Path.Combine(rootDirectory, "Postgres", "data");

        if (!File.Exists(Path.Combine(dataDirectory, "pg_hba.conf")))
            return null;

        // pg_ctl.exe is looked for beside the data folder. For example, root/Postgres/data leads
        // to root/Postgres/pgsql/bin/pg_ctl.exe. A missing file only leaves PgCtlPath null; the
        // cluster is still found.
        var pgCtl = Path.Combine(Path.GetDirectoryName(dataDirectory) ?? rootDirectory, "pgsql", "bin", "pg_ctl.exe");
        return new PgLocalCluster(dataDirectory, File.Exists(pgCtl) ? pgCtl : null);
    }

    private static string? TryReadManifestDataDirectory(string manifestPath)
    {
        try
        {
            if (!File.Exists(manifestPath))
                return null;

            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            // An empty dataDirectory value returns null, so the default Postgres/data path is used
            // instead.
            return document.RootElement.TryGetProperty("dataDirectory", out var element)
                && element.GetString() is { Length: > 0 } dataDirectory
                ? dataDirectory
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Read, access or JSON errors also fall back to the default data directory rather than
            // failing detection.
            return null;
        }
    }
}

/// <summary>Sunucu provizyonunda değiştirilebilir kancalar.</summary>
public sealed class PgServerProvisioningHooks
{
    /// <summary>
    /// Each hook is optional and can be set only when the object is created.
    /// </summary>
    public Func<(PgServerRole, PgLocalCluster?)>? DetectRole { get; init; }

    public string? SuperuserConnectionString { get; init; }

    public Func<bool>? IsLocalSystem { get; init; }
}
