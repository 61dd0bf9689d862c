/*
 * Derives the application's folder layout from one root and creates it on demand. The constructor
 * composes fifteen directory paths plus one database file path. EnsureDirectoriesExist goes
 * through the directory list and creates each folder, so code that needs a folder on disk depends
 * on it having been called.
 */
namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Every path sits under programDataRoot/"Drabeno Retail". The constructor only builds strings, and
/// nothing is created until EnsureDirectoriesExist.
/// </summary>
public sealed class WindowsAppDataPaths : IAppDataPaths
{
    private const string AppFolderName = "Drabeno Retail";

    /// <summary>
    /// DoNotVerify returns the CommonApplicationData path even when that folder does not exist yet,
    /// so construction never touches the disk.
    /// </summary>
    public WindowsAppDataPaths()
        : this(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify))
    {
    }

    public WindowsAppDataPaths(string programDataRoot)
    {
        RootDirectory = Path.Combine(programDataRoot, AppFolderName);
        // Image, media and cache folders sit under DataDirectory rather than RootDirectory. For
        // example, root "C:\ProgramData" gives "C:\ProgramData\Drabeno Retail\Data\ProductImages".
        DataDirectory = Path.Combine(RootDirectory, "Data");
        // DatabaseFilePath names a file, so it is the only path left out of
        // EnsureDirectoriesExist; its parent DataDirectory is created there.
        DatabaseFilePath = Path.Combine(DataDirectory, "drabeno.db");
        ConfigDirectory = Path.Combine(RootDirectory, "Config");
        LogDirectory = Path.Combine(RootDirectory, "Logs");
        BackupDirectory = Path.Combine(RootDirectory, "Backups");
        LicenseDirectory = Path.Combine(RootDirectory, "Licenses");
        DiagnosticsDirectory = Path.Combine(RootDirectory, "Diagnostics");
        UpdatesDirectory = Path.Combine(RootDirectory, "Updates");
        ShortcutImagesDirectory = Path.Combine(DataDirectory, "ShortcutImages");
        ProductImagesDirectory = Path.Combine(DataDirectory, "ProductImages");
        LocalProductImagesDirectory = Path.Combine(DataDirectory, "LocalProductImages");
        CustomerDisplayMediaDirectory = Path.Combine(DataDirectory, "CustomerDisplayMedia");
        TenantLogoDirectory = Path.Combine(DataDirectory, "TenantLogo");
        LabelAssetsDirectory = Path.Combine(DataDirectory, "LabelAssets");
        ThumbnailCacheDirectory = Path.Combine(DataDirectory, "ThumbnailCache");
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
        foreach (var directory in new[]
                 {
                     RootDirectory, DataDirectory, ConfigDirectory, LogDirectory,
                     BackupDirectory, LicenseDirectory, DiagnosticsDirectory, UpdatesDirectory,
                     ShortcutImagesDirectory, ProductImagesDirectory, LocalProductImagesDirectory,
                     CustomerDisplayMediaDirectory, TenantLogoDirectory, LabelAssetsDirectory,
                     ThumbnailCacheDirectory
                 })
        {
            // CreateDirectory also creates any missing parent folders and does nothing for a
            // folder that already exists. Repeated calls therefore have no further effect, and the
            // order of the list does not affect the result.
            Directory.CreateDirectory(directory);
        }
    }
}
