/*
 * Turns one content root into every runtime path the app uses. Root, data and config all point at
 * the root itself, and the database file sits directly inside it. Every other location is a named
 * subfolder of the root. The constructor fixes all paths once, and the read-only properties never
 * change afterwards. Before anything writes into the subfolders, EnsureDirectoriesExist must be
 * called to create them.
 */
namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// 개발 중 실행(<c>dotnet run</c>)에서 사용하는 경로 구현. 콘텐츠 루트 아래에 런타임 데이터를 둔다.
/// </summary>
public sealed class DevAppDataPaths : IAppDataPaths
{
    public DevAppDataPaths(string contentRootPath)
    {
        // Root, data and config share one path, so anything placed in them sits beside the
        // database file instead of in its own folder.
        RootDirectory = contentRootPath;
        DataDirectory = contentRootPath;
        // A null root throws. Example: root "C:\src\app" gives "C:\src\app\drabeno.db".
        DatabaseFilePath = Path.Combine(contentRootPath, "drabeno.db");
        ConfigDirectory = contentRootPath;
        // Each subfolder name is relative, so Path.Combine appends it to the root, and every
        // subfolder stays under the same tree as the database.
        LogDirectory = Path.Combine(contentRootPath, "Logs");
        BackupDirectory = Path.Combine(contentRootPath, "Backups");
        LicenseDirectory = Path.Combine(contentRootPath, "Licenses");
        DiagnosticsDirectory = Path.Combine(contentRootPath, "Diagnostics");
        UpdatesDirectory = Path.Combine(contentRootPath, "Updates");
        ShortcutImagesDirectory = Path.Combine(contentRootPath, "ShortcutImages");
        ProductImagesDirectory = Path.Combine(contentRootPath, "ProductImages");
        LocalProductImagesDirectory = Path.Combine(contentRootPath, "LocalProductImages");
        CustomerDisplayMediaDirectory = Path.Combine(contentRootPath, "CustomerDisplayMedia");
        TenantLogoDirectory = Path.Combine(contentRootPath, "TenantLogo");
        LabelAssetsDirectory = Path.Combine(contentRootPath, "LabelAssets");
        ThumbnailCacheDirectory = Path.Combine(contentRootPath, "ThumbnailCache");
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

    /// <summary>
    /// The database file and the root are not in this list. The root still gets created, because
    /// CreateDirectory also creates any missing parent folders.
    /// </summary>
    public void EnsureDirectoriesExist()
    {
        var directories = new[]
        {
            LogDirectory, BackupDirectory, LicenseDirectory, DiagnosticsDirectory, UpdatesDirectory,
            ShortcutImagesDirectory, ProductImagesDirectory, LocalProductImagesDirectory,
            CustomerDisplayMediaDirectory, TenantLogoDirectory, LabelAssetsDirectory, ThumbnailCacheDirectory,
        };

        foreach (var directory in directories)
        {
            // Folders that already exist are left as they are, so repeated calls do no harm. An IO
            // or permission error throws and stops the loop, and the folders after it are not
            // created.
            Directory.CreateDirectory(directory);
        }
    }
}
