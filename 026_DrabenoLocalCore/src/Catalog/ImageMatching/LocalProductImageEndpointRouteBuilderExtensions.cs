/*
 * Serves image files from the local product images directory over a GET route that requires the
 * product.view policy. The extension must be in a fixed list, and the relative path must resolve
 * under that directory. The caller then gets a cached WebP thumbnail when one can be made, or else
 * the raw file with its extension's content type.
 */
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.SectorTemplates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Catalog.ImageMatching;

public static class LocalProductImageEndpointRouteBuilderExtensions
{
    private static readonly Dictionary<string, string> AllowedExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".png"] = "image/png",
            [".webp"] = "image/webp",
        };

    public static IEndpointRouteBuilder MapLocalProductImageEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/catalog/local-images/{*relativePath}", GetLocalImageAsync)
            .RequireAuthorization("product.view");
        return app;
    }

    private static async Task<IResult> GetLocalImageAsync(string relativePath, IAppDataPaths appDataPaths,
        CancellationToken ct)
    {
        var extension = Path.GetExtension(relativePath).ToLowerInvariant();
        if (!AllowedExtensions.TryGetValue(extension, out var contentType))
            return Results.NotFound();

        // A path that fails to resolve and a path that resolves to a missing file both answer 404,
        // the same as a disallowed extension.
        if (!SectorTemplateCatalog.TryResolveSafePath(appDataPaths.LocalProductImagesDirectory, relativePath,
                out var fullPath) || !File.Exists(fullPath))
            return Results.NotFound();

        // The cache key seed is "LOCAL_DROP:" plus the path as requested. The cache itself adds
        // the source's last write time, so an edited file gets a new thumbnail name.
        var thumbnail = await ImageThumbnailCache.TryGetOrCreateAsync(fullPath, appDataPaths.ThumbnailCacheDirectory,
            "LOCAL_DROP:" + relativePath, ct);
        // A null result falls back to the original file. That happens when the image is already
        // small, when decoding fails, or when the cache hits any exception.
        return thumbnail is { } t
            ? Results.File(t.Path, t.ContentType)
            : Results.File(fullPath, contentType);
    }
}
