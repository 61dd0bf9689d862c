/*
 * Exposes LocalCore to the waiter phone surface under /garson. Every /garson request goes through
 * ProxyAsync, which uses ResolveTarget to strip the prefix and pick one of three outcomes. A
 * whitelisted waiter API path is forwarded without the prefix. Other API roots and non-GET/HEAD
 * methods get a 404, and remaining GET/HEAD requests pass through with their full /garson path.
 * ForwardAsync builds the LocalCore request: it sets a surface marker and copies selected client
 * headers while dropping any marker headers the client sent. It then sets the client address
 * itself and relays the status, selected headers and body back.
 */
using System.Net;

namespace Drabeno.PatronGateway.Endpoints;

/// <summary>
/// Telefonda garson: <b>/garson</b> önekindeki istekleri LocalCore'a iletir.
/// API: <c>/garson/restaurant</c>, <c>/garson/auth/…</c>; diğer GET/HEAD istekleri olduğu gibi (SPA) iletilir.
/// </summary>
public static class WaiterProxyEndpoints
{
    /// <summary>
    /// ResolveTarget slices exactly this many characters off the request path, so this value must
    /// match the literal route prefixes mapped below.
    /// </summary>
    public const string PathPrefix = "/garson";

    /// <summary>
    /// Sent with the value "1" on every waiter request; any copy sent by the client is dropped
    /// because the header is listed in SurfaceMarkerHeaders.
    /// </summary>
    public const string RemoteHeaderName = "X-Drabeno-Waiter-Remote";

    public const string ClientIpHeaderName = "X-Drabeno-Client-Ip";

    /// <summary>
    /// Dışarıdan gelen isteklerde bu başlık LocalCore'a taşınmaz (<see cref="SurfaceMarkerHeaders" />).
    /// </summary>
    public const string BridgeRemoteHeaderName = "X-Drabeno-Bridge-Remote";

    public const string LoginRateLimitPolicy = "waiter-login";

    /// <summary>
    /// Bodied methods are included so that those requests reach ResolveTarget and get its explicit
    /// 404, rather than a routing 405.
    /// </summary>
    private static readonly string[] AllMethods = { "GET", "HEAD", "POST", "PUT", "PATCH", "DELETE" };

    /// <summary>LocalCore API kökleri — <c>/garson</c> önekinden bu köklere (garson API'si dışında) erişim engellenir.</summary>
    private static readonly string[] ReservedApiPrefixes =
    {
        "/auth", "/restaurant", "/health", "/pos", "/sales", "/technical", "/api", "/internal", "/backoffice", "/setup", "/patron",
        "/field-sales", "/public", "/sync", "/license",
    };

    /// <summary>
    /// Yüzey işaret başlıkları: dışarıdan gelen isteklerden alınmaz; istemci bunları taklit ederek
    /// LocalCore'daki yüzey/yetki muhafızını aşamaz.
    /// </summary>
    public static readonly string[] SurfaceMarkerHeaders =
    {
        "X-Drabeno-Waiter-Remote",
        ClientIpHeaderName,
        "X-Drabeno-FieldSales-Remote",
        BridgeRemoteHeaderName,
    };

    public static IEndpointRouteBuilder MapWaiterProxyEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapMethods(PathPrefix, AllMethods, ProxyAsync);
        // For POST, this literal route takes precedence over the catch-all below, so only the
        // login call carries the waiter-login limit; both routes share one handler.
        app.MapMethods("/garson/auth/login", new[] { "POST" }, ProxyAsync)
            .RequireRateLimiting(LoginRateLimitPolicy);
        app.MapMethods("/garson/{**rest}", AllMethods, ProxyAsync);
        return app;
    }

    /// <summary>
    /// Garson önekinden LocalCore'a API olarak iletilen yollar: /auth/login, /auth/me, /auth/refresh,
    /// /auth/login-users, /restaurant ve altı, /health/live. Diğer yollar için bkz. <see cref="ResolveTarget" />.
    /// </summary>
    public static bool IsWaiterApiPath(string path) =>
        path.Equals("/auth/login", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/auth/me", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/auth/refresh", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/auth/login-users", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/restaurant", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/restaurant/", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/health/live", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Garson önekinden sonra LocalCore API köklerinden birine düşen yol. Bu yollar 404 döner;
    /// hiçbiri GET/HEAD statik hedefe çözümlenmez.
    /// </summary>
    public static bool IsReservedApiPath(string path)
    {
        foreach (var reservedPrefix in ReservedApiPrefixes)
        {
            // Only whole segments match: "/pos" and "/pos/x" are reserved, while "/position" is
            // not.
            if (path.Equals(reservedPrefix, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(reservedPrefix + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static string? ResolveTarget(string method, string path, out bool isApi)
    {
        isApi = false;
        // For example, "/garson" gives "/" and "/garson/restaurant/tables" gives
        // "/restaurant/tables"; any path no longer than the prefix collapses to "/".
        var rest = path.Length <= PathPrefix.Length
            ? "/"
            : path[PathPrefix.Length..];
        // A remainder without a leading slash is normalized, so the comparisons below, which all
        // start with "/", still apply.
        if (!rest.StartsWith('/'))
        {
            rest = "/" + rest;
        }

        // This check runs before the reserved roots because /auth and /restaurant are reserved
        // themselves: "/auth/login" is forwarded, while "/auth/logout" falls through to the 404.
        if (IsWaiterApiPath(rest))
        {
            isApi = true;
            return rest;
        }

        if (IsReservedApiPath(rest))
        {
            return null;
        }

        // Everything else is treated as static content and only read methods are allowed; for
        // example, POST /garson/index.html gives a 404.
        var isGetOrHead = HttpMethods.IsGet(method) || HttpMethods.IsHead(method);
        if (!isGetOrHead)
        {
            return null;
        }

        // The full original path, prefix included, is returned so that LocalCore serves it under
        // /garson; isApi stays false, which keeps any body out of the forwarded request.
        return path;
    }

    private static async Task ProxyAsync(
        HttpContext http,
        IHttpClientFactory factory,
        ILoggerFactory logs,
        CancellationToken ct)
    {
        var path = http.Request.Path.Value ?? PathPrefix;
        var target = ResolveTarget(http.Request.Method, path, out var isApi);
        if (target is null)
        {
            // No body is written; the 404 status alone tells the client that the path is not
            // served.
            http.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // With no extra prefix, only X-Drabeno-* and Idempotency-Key headers are carried beyond
        // Authorization and Accept.
        await ForwardAsync(http, factory, logs, target, isApi, RemoteHeaderName,
            extraHeaderPrefix: null, logCategory: "WaiterProxy", ct);
    }

    /// <summary>
    /// İsteği LocalCore'a iletir: yüzeye özel başlık (<paramref name="remoteHeaderName" />) eklenir;
    /// Authorization, Accept, X-Drabeno-*, <paramref name="extraHeaderPrefix" /> ile başlayan başlıklar ve
    /// Idempotency-Key taşınır; <see cref="SurfaceMarkerHeaders" /> dışarıdan alınmaz.
    /// </summary>
    internal static async Task ForwardAsync(
        HttpContext http,
        IHttpClientFactory factory,
        ILoggerFactory logs,
        string target,
        bool isApi,
        string remoteHeaderName,
        string? extraHeaderPrefix,
        string logCategory,
        CancellationToken ct)
    {
        var path = http.Request.Path.Value ?? "/";
        var client = factory.CreateClient("LocalCore");
        // The target already has its prefix handling done; only the raw query string is appended,
        // and the method is copied as-is.
        using var request = new HttpRequestMessage(new HttpMethod(http.Request.Method), target + http.Request.QueryString.Value);
        // For markers listed in SurfaceMarkerHeaders, the loop below drops any client copy, so
        // LocalCore receives only this value.
        request.Headers.TryAddWithoutValidation(remoteHeaderName, "1");
        if (http.Request.Headers.TryGetValue("Authorization", out var authorization))
        {
            request.Headers.TryAddWithoutValidation("Authorization", authorization.ToString());
        }

        if (http.Request.Headers.TryGetValue("Accept", out var accept))
        {
            request.Headers.TryAddWithoutValidation("Accept", accept.ToString());
        }

        // Header names are matched case-insensitively; marker headers are skipped before the
        // prefix test because they also start with X-Drabeno-.
        foreach (var header in http.Request.Headers)
        {
            // Yüzey işaret başlıkları istemciden alınmaz.
            if (SurfaceMarkerHeaders.Any(h => header.Key.Equals(h, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (header.Key.StartsWith("X-Drabeno-", StringComparison.OrdinalIgnoreCase)
                || (extraHeaderPrefix is not null
                    && header.Key.StartsWith(extraHeaderPrefix, StringComparison.OrdinalIgnoreCase))
                || header.Key.Equals("Idempotency-Key", StringComparison.OrdinalIgnoreCase))
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value.ToString());
            }
        }

        // İstemci adresi tek kaynaktan (ResolveClientAddress) belirlenir.
        request.Headers.TryAddWithoutValidation(
            ClientIpHeaderName,
            QrMenuProxyEndpoints.ResolveClientAddress(http));

        // Only API calls with a bodied method carry a body; it is buffered in memory and is sent
        // as application/json when the Content-Type is missing or unparseable.
        if (isApi && !HttpMethods.IsGet(http.Request.Method) && !HttpMethods.IsHead(http.Request.Method))
        {
            await using var buffer = new MemoryStream();
            await http.Request.Body.CopyToAsync(buffer, ct);
            request.Content = new ByteArrayContent(buffer.ToArray());
            request.Content.Headers.ContentType =
                System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(http.Request.ContentType, out var contentType)
                    ? contentType
                    : new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }

        HttpResponseMessage response;
        try
        {
            // As in the QR proxy, failures and timeouts become a 503 STORE_OFFLINE, while
            // cancellation of the caller's own token propagates.
            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            logs.CreateLogger(logCategory)
                .LogWarning("Telefon proxy: LocalCore erişilemedi ({Path}): {Reason}", path, ex.GetType().Name);
            http.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await http.Response.WriteAsJsonAsync(
                new { error = "Kasa sistemi şu anda çevrimdışı.", errorCode = "STORE_OFFLINE" }, ct);
            return;
        }

        using (response)
        {
            http.Response.StatusCode = (int)response.StatusCode;
            if (response.Content.Headers.ContentType is { } mediaType)
            {
                http.Response.ContentType = mediaType.ToString();
            }

            if (response.Headers.CacheControl is { } cache)
            {
                http.Response.Headers.CacheControl = cache.ToString();
            }

            // WWW-Authenticate is relayed, so a 401 from LocalCore still tells the phone which
            // authentication scheme to use.
            if (response.Headers.WwwAuthenticate.Count > 0)
            {
                http.Response.Headers.WWWAuthenticate = response.Headers.WwwAuthenticate.ToString();
            }

            // Neither HEAD responses nor 204 responses get a body copied.
            if (response.StatusCode != HttpStatusCode.NoContent && !HttpMethods.IsHead(http.Request.Method))
            {
                await response.Content.CopyToAsync(http.Response.Body, ct);
            }
        }
    }
}
