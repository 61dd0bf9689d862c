/*
 * Registers a GET endpoint, restricted to the "product.view" policy, that serves preset image
 * files from the template catalog root. It accepts only the four listed image extensions and
 * answers 404 when the extension is unknown, path resolution fails or the file is missing. It
 * first asks ImageThumbnailCache for a thumbnail and falls back to the original file when none is
 * returned.
 */
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.SectorTemplates;

namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>
/// Hazır preset görsel dosyalarını (<see cref="ProductImageMatcher"/> tarafından manifest üzerinden
/// eşleştirilen, örn. <c>products/pg-11509.jpg</c>) önizleme için servis eden endpoint.
/// Mümkünse küçük resim önbelleğinden döner; yalnızca ürün görüntüleme yetkisi olanlara açıktır.
/// </summary>
public static class ProductImageCatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// The extension lookup is case-insensitive and also supplies the content type used for the
    /// fallback response.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp",
    };

    public static IEndpointRouteBuilder MapProductImageCatalogEndpoints(this IEndpointRouteBuilder app)
    {
        // The catch-all parameter lets relativePath contain slashes, e.g. products/pg-11509.jpg.
        app.MapGet(
                "/catalog/preset-images/{*relativePath}",
                async (
                    string relativePath,
                    SectorTemplateCatalog templateCatalog,
                    IAppDataPaths appDataPaths,
                    CancellationToken ct) =>
                {
                    var extension = Path.GetExtension(relativePath).ToLowerInvariant();
                    // A path with no extension gives an empty string here, which is not in the
                    // table, so it gets 404.
                    if (!AllowedExtensions.TryGetValue(extension, out var contentType))
                    {
                        return Results.NotFound();
                    }

                    // The path is resolved against the template catalog root, not the
                    // uploaded-images folder.
                    if (!SectorTemplateCatalog.TryResolveSafePath(templateCatalog.Root, relativePath, out var fullPath)
                        || !File.Exists(fullPath))
                    {
                        return Results.NotFound();
                    }

                    // The cache key is the prefixed relative path, so the same request path always
                    // maps to the same cache entry.
                    var thumbnailCacheKey = "CATALOG_MATCH:" + relativePath;
                    var cached = await ImageThumbnailCache.TryGetOrCreateAsync(
                        fullPath,
                        appDataPaths.ThumbnailCacheDirectory,
                        thumbnailCacheKey,
                        ct,
                        320);
                    if (cached is { } thumb)
                    {
                        // The tuple's second item replaces the whitelisted content type for the
                        // thumbnail response.
                        return Results.File(thumb.Item1, thumb.Item2);
                    }

                    return Results.File(fullPath, contentType);
                })
            .RequireAuthorization("product.view");

        return app;
    }
}
