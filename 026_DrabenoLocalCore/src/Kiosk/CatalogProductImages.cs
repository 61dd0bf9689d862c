/*
 * Serves a product image by file name, resizing it to one of a fixed set of widths. The name must
 * be a 26-character ASCII letter-or-digit stem with an allowed image extension. Otherwise the
 * result is 404. The shared image store is asked for a local copy first. Content it returns in
 * memory is sent directly. Otherwise a cached thumbnail at the chosen width is served, with the
 * original file as the fallback.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Catalog.ImageMatching;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authorization;

namespace Drabeno.LocalCore.Kiosk;

public static class CatalogProductImages
{
    public static readonly int[] Widths = { 320, 480, 640, 960 };
    static readonly Dictionary<string, string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".webp"] = "image/webp"
    };

    public static async Task<IResult> ServeAsync(
        string fileName, int? w, string? tenantId,
        IDbConnectionFactory factory, IAppDataPaths appDataPaths, HttpContext http, CancellationToken ct)
    {
        // The requested width snaps up to the next preset: 500 gives 640, and no value gives 480.
        // A width above 960, such as 2000, matches nothing, so FirstOrDefault returns 0.
        var width = Widths.FirstOrDefault(x => x >= (w ?? 480));
        if (width == 0) width = Widths[^1];
        var name = fileName?.Trim() ?? string.Empty;
        var extension = Path.GetExtension(name).ToLowerInvariant();
        var stem = name.Length > extension.Length ? name[..^extension.Length] : string.Empty;
        // A dot or path separator in the stem fails the letter-or-digit check, so only plain names
        // reach the store and the Path.Combine below.
        if (stem.Length != 26 || !stem.All(char.IsAsciiLetterOrDigit)
            || !AllowedExtensions.TryGetValue(extension, out var contentType))
            return Results.NotFound();
        var availability = await SharedImageStore.EnsureLocalCopyAsync(factory, "product", tenantId, appDataPaths.ProductImagesDirectory, name, ct);
        if (!availability.Found) return Results.NotFound();
        http.Response.Headers.CacheControl = "private, max-age=86400";
        if (availability.MemoryContent is { } inMemoryContent)
            return Results.Bytes(inMemoryContent, contentType);
        var filePath = Path.Combine(appDataPaths.ProductImagesDirectory, name);
        var thumb = await ImageThumbnailCache.TryGetOrCreateAsync(filePath, appDataPaths.ThumbnailCacheDirectory,
            "PRODUCT:" + name, ct, width);
        // A null thumbnail falls back to the original file, served with the content type taken
        // from its extension.
        return thumb is null ? Results.File(filePath, contentType)
            : Results.File(thumb.Value.Path, thumb.Value.ContentType);
    }
}
