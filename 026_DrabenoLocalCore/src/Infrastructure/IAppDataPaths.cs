namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Kasanın çalışma verisinin (veritabanı, yapılandırma, günlük, yedek, görsel) klasörleri.
/// </summary>
public interface IAppDataPaths
{
    string RootDirectory { get; }
    string DataDirectory { get; }
    string DatabaseFilePath { get; }
    string ConfigDirectory { get; }
    string LogDirectory { get; }
    string BackupDirectory { get; }
    string LicenseDirectory { get; }
    string DiagnosticsDirectory { get; }
    string UpdatesDirectory { get; }
    string ShortcutImagesDirectory { get; }
    string ProductImagesDirectory { get; }
    string LocalProductImagesDirectory { get; }
    string CustomerDisplayMediaDirectory { get; }
    string TenantLogoDirectory { get; }
    string LabelAssetsDirectory { get; }
    string ThumbnailCacheDirectory { get; }

    void EnsureDirectoriesExist();
}

/// <summary>Varsayılan klasör düzenini seçer.</summary>
public static class AppDataPaths
{
    /// <summary>
    /// Linux'ta <c>DRABENO_DATA_DIR</c> (ya da <c>--dataDir=</c>) verilmişse o kök; Windows'ta
    /// ProgramData altındaki "Drabeno Retail"; ikisi de yoksa uygulama klasörü (geliştirme).
    /// Klasörler oluşturulmuş olarak döner.
    /// </summary>
    public static IAppDataPaths CreateDefault()
    {
        IAppDataPaths paths = (IAppDataPaths?)Platform.RootedAppDataPaths.TryFromEnvironment()
            ?? (OperatingSystem.IsWindows()
                ? new WindowsAppDataPaths()
                : new DevAppDataPaths(AppContext.BaseDirectory));
        paths.EnsureDirectoriesExist();
        return paths;
    }
}
