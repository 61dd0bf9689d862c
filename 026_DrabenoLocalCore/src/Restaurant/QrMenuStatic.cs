using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Serves the QR-menu SPA (wwwroot/qr-menu/) under /qr-menu/*.</summary>
public static class QrMenuStatic
{
    public const string Prefix = "/qr-menu";

    /// <summary>
    /// An exact match or a following slash is required, so a path such as "/qr-menuX" is not served
    /// here.
    /// </summary>
    public static bool IsQrMenuPath(string path) =>
        path.Equals(Prefix, StringComparison.OrdinalIgnoreCase) || path.StartsWith(Prefix + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>File extension → content type map.</summary>
    static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>wwwroot/qr-menu provider — lazy, nothing where the folder is absent.</summary>
    static readonly Lazy<IFileProvider?> Files = new(() =>
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "wwwroot", "qr-menu");
        // The folder check happens once, on first use, so a folder created later is not picked up
        // until restart.
        return Directory.Exists(dir) ? new PhysicalFileProvider(dir) : null;
    });

    /// <summary>The file the request resolves to — <c>/qr-menu</c> falls back to <c>index.html</c> —
    /// or <c>null</c> when absent.</summary>
    public static (string Path, string MediaType)? ResolveFile(string path)
    {
        if (Files.Value is not { } provider) return null;
        // This relies on IsQrMenuPath having passed, so the character at Prefix.Length is '/';
        // "/qr-menu/assets/app.js" gives "assets/app.js" and "/qr-menu/" gives "".
        var rel = path.Length > Prefix.Length ? path[(Prefix.Length + 1)..].Trim('/') : string.Empty;
        if (rel.Length == 0) rel = "index.html";

        var info = provider.GetFileInfo(rel);
        // Directories and entries without a physical path are treated as absent because the caller
        // needs a real file path.
        if (!info.Exists || info.IsDirectory || info.PhysicalPath is null) return null;
        var type = ContentTypes.TryGetContentType(info.Name, out var ct) ? ct : "application/octet-stream";
        return (info.PhysicalPath, type);
    }
}
