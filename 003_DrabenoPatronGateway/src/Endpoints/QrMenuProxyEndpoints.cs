/*
 * Forwards public QR-menu and restaurant requests to the named "LocalCore" HTTP client, keeping
 * the incoming path and query string. Every route uses the "qr-public" rate limit except the menu
 * version route, which uses only "qr-version". Each forwarded request carries the resolved client
 * address and any QR session header, and POST bodies are resent. The upstream status, content
 * type, cache-control and body are copied back. A connection failure or timeout becomes a 503 JSON
 * reply with errorCode STORE_OFFLINE.
 */
using System.Net;

namespace Drabeno.PatronGateway.Endpoints;

public static class QrMenuProxyEndpoints
{
    public const string RateLimitPolicy = "qr-public";
    public const string VersionRateLimitPolicy = "qr-version";

    public static IEndpointRouteBuilder MapQrMenuProxyEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup(string.Empty).RequireRateLimiting(RateLimitPolicy);
        group.MapGet("/qr-menu", ProxyGetAsync);
        // The catch-all segment lets nested paths under /qr-menu reach the same proxy.
        group.MapGet("/qr-menu/{**rest}", ProxyGetAsync);
        group.MapGet("/public/restaurant/menu", ProxyGetAsync);
        // Mapped on app rather than on the group, so the qr-public policy does not apply here and
        // only the version policy limits it.
        app.MapGet("/public/restaurant/menu/version", ProxyGetAsync)
            .RequireRateLimiting(VersionRateLimitPolicy);
        group.MapGet("/public/restaurant/product-images/{fileName}", ProxyGetAsync);
        group.MapPost("/public/restaurant/self-order", ProxyPostAsync);
        group.MapGet("/public/restaurant/check", ProxyGetAsync);
        group.MapPost("/public/restaurant/service-call", ProxyPostAsync);
        return app;
    }

    /// <summary>
    /// İstemci adresi: bağlantı loopback'ten (aynı makinedeki cloudflared) geliyorsa ve geçerli bir
    /// CF-Connecting-IP başlığı varsa o, yoksa bağlantının uzak adresi.
    /// </summary>
    public static string ResolveClientAddress(HttpContext http)
    {
        var cf = http.Request.Headers["CF-Connecting-IP"].ToString();
        // The header is used only when the connection itself is loopback. A non-loopback caller
        // sending CF-Connecting-IP gets its own remote address instead.
        if (http.Connection.RemoteIpAddress is { } remote && IPAddress.IsLoopback(remote)
            && !string.IsNullOrWhiteSpace(cf) && IPAddress.TryParse(cf.Trim(), out var cfIp))
        {
            return cfIp.ToString();
        }

        // "local" is returned only when the connection has no remote address at all.
        return http.Connection.RemoteIpAddress?.ToString() ?? "local";
    }

    private static Task ProxyGetAsync(
        HttpContext http,
        IHttpClientFactory factory,
        ILoggerFactory logs,
        CancellationToken ct) =>
        ProxyAsync(http, factory, logs, HttpMethod.Get, ct);

    private static Task ProxyPostAsync(
        HttpContext http,
        IHttpClientFactory factory,
        ILoggerFactory logs,
        CancellationToken ct) =>
        ProxyAsync(http, factory, logs, HttpMethod.Post, ct);

    private static async Task ProxyAsync(
        HttpContext http,
        IHttpClientFactory factory,
        ILoggerFactory logs,
        HttpMethod method,
        CancellationToken ct)
    {
        var client = factory.CreateClient("LocalCore");
        // The target is a relative URI, so it is resolved against the LocalCore client's base
        // address.
        var target = (http.Request.Path.Value ?? "/") + http.Request.QueryString.Value;
        using var request = new HttpRequestMessage(method, target);
        request.Headers.TryAddWithoutValidation("X-Drabeno-Client-Ip", ResolveClientAddress(http));
        var session = http.Request.Headers["X-Qr-Session"].ToString();
        if (!string.IsNullOrWhiteSpace(session))
        {
            request.Headers.TryAddWithoutValidation("X-Qr-Session", session);
        }

        if (method == HttpMethod.Post)
        {
            // The whole body is read into memory before sending. If the content type is missing or
            // cannot be parsed, it is sent as application/json.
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
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to the
            // caller later instead of buffered here.
            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                      || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            logs.CreateLogger("QrMenuProxy")
                .LogWarning("QR menü proxy: LocalCore erişilemedi ({Path}): {Reason}", http.Request.Path.Value, ex.GetType().Name);
            http.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await http.Response.WriteAsJsonAsync(
                new { error = "Mağaza sistemi şu anda çevrimdışı. Lütfen personele başvurun.", errorCode = "STORE_OFFLINE" },
                ct);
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

            // A 204 response is passed through without copying a body.
            if (response.StatusCode != HttpStatusCode.NoContent)
            {
                await response.Content.CopyToAsync(http.Response.Body, ct);
            }
        }
    }
}
