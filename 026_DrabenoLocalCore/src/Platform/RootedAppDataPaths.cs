/*
 * Builds the full set of Linux data locations from one absolute root directory named by an
 * environment variable. TryFromEnvironment decides whether an instance is built at all. The
 * constructor checks the root and derives every path once into read-only properties. Nothing
 * touches the disk until EnsureDirectoriesExist runs, so callers need to call it before writing
 * files.
 */
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Platform;

/// <summary>
/// Linux için kök-tabanlı veri-konumu kompozisyonu.
///
/// Tek bir <c>DRABENO_DATA_DIR</c> ortam değişkeni mutlak bir kök vermeli; bu sınıf alt dizinleri buna tertipler.
/// Windows'ta <see cref="TryFromEnvironment()"/> <c>null</c> döner ve çağıran kendi Windows yollarını kullanır.
/// </summary>
public sealed class RootedAppDataPaths : IAppDataPaths
{
    /// <summary>
    /// Veri kökünü veren ortam değişkeninin adı. Değer mutlak bir dizin yolu olmalıdır.
    /// </summary>
    public const string EnvironmentVariable = "DRABENO_DATA_DIR";

    public RootedAppDataPaths(string rootDirectory)
    {
        // A null, empty or whitespace root throws ArgumentException, while a relative root throws
        // InvalidOperationException naming the environment variable.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        if (!Path.IsPathFullyQualified(rootDirectory))
        {
            throw new InvalidOperationException(string.Format(
                "{0} mutlak bir yol olmalı: '{1}'.",
                EnvironmentVariable, rootDirectory));
        }

        // GetFullPath normalizes the checked root, so "/srv/drabeno/../x" becomes "/srv/x" and
        // every derived path shares that form.
        RootDirectory = Path.GetFullPath(rootDirectory);
        DataDirectory = Path.Combine(RootDirectory, "Data");
        // For root "/var/lib/drabeno" this gives "/var/lib/drabeno/Data/drabeno.db".
        DatabaseFilePath = Path.Combine(DataDirectory, "drabeno.db");
        ConfigDirectory = Path.Combine(RootDirectory, "Config");
        LogDirectory = Path.Combine(RootDirectory, "Logs");
        BackupDirectory = Path.Combine(RootDirectory, "Backups");
        LicenseDirectory = Path.Combine(RootDirectory, "Licenses");
        DiagnosticsDirectory = Path.Combine(RootDirectory, "Diagnostics");
        UpdatesDirectory = Path.Combine(RootDirectory, "Updates");

        // These media and cache folders sit under DataDirectory, not directly under the root.
        ShortcutImagesDirectory = Path.Combine(DataDirectory, "ShortcutImages");
        ProductImagesDirectory = Path.Combine(DataDirectory, "ProductImages");
        LocalProductImagesDirectory = Path.Combine(DataDirectory, "LocalProductImages");
        CustomerDisplayMediaDirectory = Path.Combine(DataDirectory, "CustomerDisplayMedia");
        TenantLogoDirectory = Path.Combine(DataDirectory, "TenantLogo");
        LabelAssetsDirectory = Path.Combine(DataDirectory, "LabelAssets");
        ThumbnailCacheDirectory = Path.Combine(DataDirectory, "ThumbnailCache");
    }

    /// <summary>
    /// Gerçek ortamdan okur.
    /// Windows'ta <c>null</c> döner; Linux'ta <see cref="EnvironmentVariable"/> boşsa <c>null</c>,
    /// doluysa bu köke bağlı bir örnek döner.
    /// </summary>
    public static RootedAppDataPaths? TryFromEnvironment()
        => TryFromEnvironment(Environment.GetEnvironmentVariable, OperatingSystem.IsWindows());

    // Ortam değişkeni okuyucusu ve OS bilgisi dışarıdan verilebilir; gerçek ortamı değiştirmeden sınamayı sağlar.
    public static RootedAppDataPaths? TryFromEnvironment(Func<string, string?> getEnvironmentVariable, bool isWindows)
    {
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        // On Windows the variable is never read, so a value set there is ignored.
        if (isWindows)
        {
            return null;
        }

        var raw = getEnvironmentVariable(EnvironmentVariable);
        // An unset or whitespace-only value yields null, but a relative value reaches the
        // constructor and throws instead of returning null.
        return string.IsNullOrWhiteSpace(raw) ? null : new RootedAppDataPaths(raw);
    }

    public string RootDirectory { get; }
    public string DataDirectory { get; }
    public string DatabaseFilePath { get; }
    public string ConfigDirectory { get; }
    public string LogDirectory { get; }
    public string BackupDirectory { get; }
    public string LicenseDirectory { get; }
    public string DiagnosticsDirectory { get; }
    public string UpdatesDirectory { get; }
    public string ShortcutImagesDirectory { get; }
    public string ProductImagesDirectory { get; }
    public string LocalProductImagesDirectory { get; }
    public string CustomerDisplayMediaDirectory { get; }
    public string TenantLogoDirectory { get; }
    public string LabelAssetsDirectory { get; }
    public string ThumbnailCacheDirectory { get; }
    public void EnsureDirectoriesExist()
    {
        // DatabaseFilePath is left out because it names a file, not a directory.
        foreach (var directory in new[]
        {
            RootDirectory,
            DataDirectory,
            ConfigDirectory,
            LogDirectory,
            BackupDirectory,
            LicenseDirectory,
            DiagnosticsDirectory,
            UpdatesDirectory,
            ShortcutImagesDirectory,
            ProductImagesDirectory,
            LocalProductImagesDirectory,
            CustomerDisplayMediaDirectory,
            TenantLogoDirectory,
            LabelAssetsDirectory,
            ThumbnailCacheDirectory
        })
        {
            // CreateDirectory also makes missing parents and does not fail on existing
            // directories, so repeated calls are harmless.
            Directory.CreateDirectory(directory);
        }
    }
}
