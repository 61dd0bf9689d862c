using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Exposure rules for the garson terminal. Its remote paths admit only a
/// whitelisted subset of the API.
/// </summary>
public static class WaiterSurface
{
    /// <summary>Header marking a request that reached LocalCore remotely. Such
    /// requests share the loopback peer address, so the header is what tells them
    /// apart from a browser on this machine.</summary>
    public const string RemoteHeaderName = "X-Drabeno-Waiter-Remote";

    /// <summary>Path prefix under which remote garson requests arrive.</summary>
    public const string RemotePathPrefix = "/garson";

    /// <summary>Header carrying the client's real IP for remotely delivered
    /// requests. See <see cref="ResolveLoginRateLimitPartition"/>.</summary>
    public const string ClientIpHeaderName = "X-Drabeno-Client-Ip";

    /// <summary>Default LAN ports of the garson and field-sales listeners.</summary>
    public const int DefaultWaiterApiPort = 7791;
    public const int DefaultFieldSalesApiPort = 7794;

    /// <summary>
    /// Picks the rate-limit bucket for a /auth/login request on the garson
    /// surface.
    /// </summary>
    /// <remarks>
    /// Remotely delivered requests (loopback peer plus a garson, field-sales,
    /// bridge or courier remote header) get a per-client-IP partition when a
    /// parsable client IP header is present, because they all share the loopback
    /// TCP peer address and cannot be told apart by it. Any other request is
    /// partitioned by its peer address, or "local" when none is known.
    /// </remarks>
    public static string ResolveLoginRateLimitPartition(Microsoft.AspNetCore.Http.HttpContext http)
    {
        var remote = http.Connection.RemoteIpAddress;
        var req = http.Request.Headers;
        // Only a loopback peer carrying one of the remote headers gets the per-client path. A
        // non-loopback peer that sends the header is still keyed by its own address.
        if (remote is not null && IPAddress.IsLoopback(remote) &&
            (req.ContainsKey(RemoteHeaderName) ||
             req.ContainsKey("X-Drabeno-FieldSales-Remote") ||
             req.ContainsKey("X-Drabeno-Bridge-Remote") ||
             req.ContainsKey("X-Drabeno-Courier-Remote")))
        {
            if (System.Net.IPAddress.TryParse(req[ClientIpHeaderName].ToString().Trim(), out var clientIp))
            {
                return "remote:" + clientIp;
            }
        }
        // "local" is used only when the connection has no peer address.
        return remote?.ToString() ?? "local";
    }

    /// <summary>
    /// An absent key reads as false, so remote access is off unless configured.
    /// </summary>
    public static bool IsRemoteEnabled(Microsoft.Extensions.Configuration.IConfiguration config) =>
        config.GetValue("Waiter:RemoteEnabled", false);

    /// <summary>Which exposure path(s) are open; see <see cref="WaiterRemotePath"/>.
    /// An unset or unrecognised value resolves to <see cref="WaiterRemotePath.Both"/>.</summary>
    public static string RemotePath(Microsoft.Extensions.Configuration.IConfiguration config) =>
        WaiterRemotePath.Normalize(config["Waiter:RemotePath"]) ?? WaiterRemotePath.Both;

    /// <summary>Whether the cloud path is open — requires the surface enabled and
    /// the path configured to allow it.</summary>
    public static bool IsCloudPathOpen(Microsoft.Extensions.Configuration.IConfiguration config) =>
        IsRemoteEnabled(config) && RemotePath(config) != WaiterRemotePath.Tunnel;

    /// <summary>Whether the remote path a request came through is open: the bridge
    /// path is closed only by the tunnel setting, any other path only by the cloud
    /// setting.</summary>
    public static bool IsRemotePathOpen(Microsoft.Extensions.Configuration.IConfiguration config, bool viaBridge)
    {
        // Only the path setting is consulted here, not Waiter:RemoteEnabled. With "cloud" the
        // bridge is open and other paths closed, with "tunnel" the reverse, and with "both"
        // everything is open.
        var path = RemotePath(config);
        return viaBridge ? path != WaiterRemotePath.Tunnel : path != WaiterRemotePath.Cloud;
    }

    // ---------------------------------------------------------------- whitelist

    /// <summary>The API paths the waiter surface admits: exact auth, health and
    /// client-log entry points plus the whole <c>/restaurant</c> area.</summary>
    public static bool IsAllowedApiPath(string path) =>
        path.Equals("/auth/login", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/auth/me", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/auth/refresh", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/auth/login-users", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/restaurant", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/restaurant/", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/health/live", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/diagnostics/client-log", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching stops at a segment boundary, so "/pos" reserves "/pos/x" but not "/poster".
    /// </summary>
    private static readonly string[] ReservedApiPrefixes =
        { "/auth", "/restaurant", "/health", "/pos", "/sales", "/technical",
          "/api", "/internal", "/backoffice", "/setup", "/patron", "/field-sales",
          "/public", "/sync", "/license" };

    /// <summary>True when the path equals one of the reserved API prefixes or lies
    /// below one at a segment boundary.</summary>
    public static bool IsReservedApiPath(string path)
    {
        foreach (var prefix in ReservedApiPrefixes)
        {
            if (path.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Maps a garson-prefixed request path back to its API/SPA-relative form, or
    /// returns false when the path does not carry the prefix at all.
    /// </summary>
    public static bool TryGetRemoteRelativePath(string path, out string relative)
    {
        relative = string.Empty;
        // A bare "/garson" yields an empty relative path, which ServeSpaAsync answers with
        // index.html.
        if (path.Equals(RemotePathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The prefix must end at a segment boundary: "/garsonx" is rejected.
        if (!path.StartsWith(RemotePathPrefix + "/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // This strips the prefix and its slash, e.g. "/garson/assets/app.js" becomes
        // "assets/app.js" with no leading slash, the form the "assets/" checks below expect.
        relative = path[(RemotePathPrefix.Length + 1)..];
        return true;
    }

    // ----------------------------------------------------------- spa serving

    public static FileExtensionContentTypeProvider CreateContentTypes()
    {
        // Without this the PWA manifest is served as octet-stream.
        var types = new FileExtensionContentTypeProvider();
        types.Mappings[".webmanifest"] = "application/manifest+json";
        return types;
    }

    /// <summary>
    /// Serves the SPA with SPA-style fallback. Assets under <c>assets/</c> are
    /// cached as immutable; the shell and everything else must revalidate.
    ///
    /// A missing asset under <c>assets/</c> gets a 404 rather than the HTML shell;
    /// any other miss is answered with <c>index.html</c>.
    /// </summary>
    public static async Task ServeSpaAsync(
        Microsoft.AspNetCore.Http.HttpContext context,
        Microsoft.Extensions.FileProviders.IFileProvider files,
        FileExtensionContentTypeProvider contentTypes,
        string relative)
    {
        // An empty relative path skips the lookup and goes straight to the shell.
        var file = string.IsNullOrEmpty(relative) ? null : files.GetFileInfo(relative);

        if (file is null || !file.Exists || file.IsDirectory)
        {
            // A missing hashed asset gets a 404 so a stale reference fails rather than receiving
            // HTML under a script or style URL.
            if (relative.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            file = files.GetFileInfo("index.html");
        }

        // The shell itself may be absent. A direct hit already passed the existence check above.
        if (!file.Exists)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // Unknown extensions are sent as octet-stream.
        context.Response.ContentType = contentTypes.TryGetContentType(file.Name, out var contentType)
            ? contentType
            : "application/octet-stream";

        var immutable = relative.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) &&
                        !file.IsDirectory &&
                        // `relative` names the FILE only on a direct hit. A miss
                        // rewrote it to `index.html`, which must revalidate;
                        // tagging it immutable would pin a stale shell for a year.
                        file.Name.Equals(Path.GetFileName(relative), StringComparison.OrdinalIgnoreCase);
        // 31536000 seconds is 365 days.
        context.Response.Headers.CacheControl = immutable
            ? "public, max-age=31536000, immutable"
            : "no-cache, no-store, must-revalidate";

        // Precompressed assets first, identity as the fallback.
        if (await SpaAssetCompression.TryServeCompressedAsync(context, file, immutable))
        {
            // The compressed variant has already written the response, so the identity file must
            // not be sent as well.
            return;
        }

        await context.Response.SendFileAsync(file);
    }
}
