using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;

namespace Drabeno.PatronGateway;

/// <summary>
/// Patron PWA'nın wwwroot önbellek ve SPA sunma sözleşmesi.
/// Bulunamayan <c>/assets</c> isteği SPA olarak DEĞİL 404 olarak sunulur (aksi halde tarayıcı
/// index.html'i text/html MIME ile script yerine alır).
/// Kabuk no-cache, hash'li assets uzun süreli önbellek.
/// </summary>
internal static class PwaStaticFiles
{
    public const string ShellCacheControl = "no-cache, no-store, must-revalidate";
    /// <summary>
    /// One year, safe only because files under /assets are expected to change their names when
    /// their content changes.
    /// </summary>
    public const string ImmutableCacheControl = "public, max-age=31536000, immutable";
    private const string AssetsPrefix = "/assets/";

    /// <summary>Önbellek başlığı; <c>/assets/*</c> yolu hash'li içerik için immutable.</summary>
    public static string CacheControlFor(PathString path) =>
        path.HasValue && path.Value!.StartsWith(AssetsPrefix, StringComparison.OrdinalIgnoreCase)
            ? ImmutableCacheControl
            : ShellCacheControl;

    /// <summary>
    /// Varsayılan dosyalar, statik dosyalar ve index.html SPA fallback'i kurulur.
    /// /assets altındaki eksik dosya SPA yerine 404; .webmanifest doğru MIME ile sunulur.
    /// </summary>
    public static void MapPwaStaticFiles(this WebApplication app)
    {
        var provider = new FileExtensionContentTypeProvider();
        provider.Mappings[".webmanifest"] = "application/manifest+json";
        var options = new StaticFileOptions
        {
            ContentTypeProvider = provider,
            OnPrepareResponse = ctx =>
            {
                ctx.Context.Response.Headers.CacheControl = CacheControlFor(ctx.Context.Request.Path);
            }
        };

        app.UseDefaultFiles();
        // Default files must run before static files so that "/" is rewritten to index.html before
        // the file lookup.
        app.UseStaticFiles(options);

        // Eksik asset asla index.html ile cevaplanmaz.
        app.Use(async (context, next) =>
        {
            // Reached only when UseStaticFiles found no file; without this stop the fallback below
            // would answer missing scripts with index.html.
            if (context.Request.Path.StartsWithSegments("/assets"))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            await next();
        });

        // The same options are passed so the served index.html also gets the no-cache shell
        // header.
        app.MapFallbackToFile("index.html", options);
    }
}
