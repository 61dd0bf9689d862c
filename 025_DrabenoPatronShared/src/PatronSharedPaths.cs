/*
 * Works out where Patron keeps its data. A non-blank environment variable wins; otherwise the root
 * is a machine-wide folder on Windows and a per-user local application folder elsewhere. Secrets
 * and Logs subfolders and fixed secret file names are derived from that root.
 */
namespace Drabeno.Patron.Shared;

public static class PatronSharedPaths
{
    public static string RootDirectory
    {
        get
        {
            // Read on every access, so every derived path follows a change to the variable.
            // Whitespace-only values are ignored.
            var overridePath = Environment.GetEnvironmentVariable("DRABENO_PATRON_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                return overridePath;
            }

            if (OperatingSystem.IsWindows())
            {
                // On Windows this is the common application data folder, usually
                // C:\ProgramData\Drabeno\Patron.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Drabeno",
                    "Patron");
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Drabeno",
                "Patron");
        }
    }

    public static string SecretsDirectory => Path.Combine(RootDirectory, "Secrets");
    public static string LogsDirectory => Path.Combine(RootDirectory, "Logs");
    public static string ServiceSecretFilePath => Path.Combine(SecretsDirectory, "service-secret.dat");
    public static string TunnelTokenFilePath => Path.Combine(SecretsDirectory, "tunnel-token.dat");
    public static string InstalledTunnelTokenMarkerFilePath => Path.Combine(SecretsDirectory, "tunnel-token-installed.sha256");

    public static void EnsureDirectoriesExist()
    {
        // CreateDirectory also creates missing parents and does nothing for folders that exist, so
        // callers may run this before every write.
        Directory.CreateDirectory(SecretsDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
