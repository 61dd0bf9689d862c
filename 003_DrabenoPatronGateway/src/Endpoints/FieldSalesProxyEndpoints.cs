namespace Drabeno.PatronGateway.Endpoints;

/// <summary>
/// Saha konsolunun <c>/saha/*</c> isteklerini LocalCore'a ileten proxy uçları.
/// </summary>
public static class FieldSalesProxyEndpoints
{
    /// <summary>Saha istemcisinin path öneki.</summary>
    public const string PathPrefix = "/saha";

    /// <summary>İletimde kullanılan uzak istek başlığının adı.</summary>
    public const string RemoteHeaderName = "X-Drabeno-FieldSales-Remote";

    /// <summary>Login rate-limit policy adı.</summary>
    public const string LoginRateLimitPolicy = "field-sales-login";

    public static IEndpointRouteBuilder MapFieldSalesProxyEndpoints(this IEndpointRouteBuilder app)
    {
        // The bare /saha route is needed because "/saha/{**rest}" does not match the prefix
        // without a trailing slash.
        app.MapMethods(PathPrefix, AllMethods, ProxyAsync);

        // Login endpoint'i ayrı bir rate-limit policy ile sınırlanır.
        app.MapMethods("/saha/auth/login", ["POST"], ProxyAsync)
           .RequireRateLimiting(LoginRateLimitPolicy);

        app.MapMethods("/saha/{**rest}", AllMethods, ProxyAsync);

        return app;
    }

    /// <summary>
    /// Upstream API yolları: <c>/auth/login</c>, <c>/auth/me</c>, <c>/auth/refresh</c>,
    /// <c>/field-sales</c> ve altı, <c>/health/live</c>.
    /// </summary>
    public static bool IsFieldSalesApiPath(string path)
    {
        return path.Equals("/auth/login", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/auth/me", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/auth/refresh", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/field-sales", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/field-sales/", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/health/live", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// İsteği Saha hedefine çevirir. API yolları <c>/saha</c> öneki atılarak döner; rezerve API
    /// yolları reddedilir; geri kalan yollar yalnız GET/HEAD ile olduğu gibi döner.
    /// Reddedilen istekte <c>null</c>.
    /// </summary>
    public static string? ResolveTarget(string method, string path, out bool isApi)
    {
        isApi = false;
        // "/saha" and shorter paths become "/"; a path like "/sahaX" would yield "X", which the
        // next line turns into "/X".
        var rest = path.Length <= PathPrefix.Length ? "/" : path[PathPrefix.Length..];
        if (!rest.StartsWith('/')) rest = "/" + rest;

        if (IsFieldSalesApiPath(rest))
        {
            isApi = true;
            // API targets are returned without the /saha prefix, while non-API targets keep the
            // full original path.
            return rest;
        }
        // Reserved waiter API paths are refused even via /saha, so this proxy cannot reach them
        // under the other prefix.
        if (WaiterProxyEndpoints.IsReservedApiPath(rest))
            return null;

        var isGet = HttpMethods.IsGet(method) || HttpMethods.IsHead(method);
        // Non-API paths are static or shell content, so any write method there is rejected with
        // 404.
        if (!isGet)
            return null;
        return path;
    }

    private static async Task ProxyAsync(HttpContext http, IHttpClientFactory factory,
        ILoggerFactory logs, CancellationToken ct)
    {
        var path = http.Request.Path.Value ?? PathPrefix;
        var target = ResolveTarget(http.Request.Method, path, out var isApi);
        if (target is null)
        {
            http.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // "X-Field-" and RemoteHeaderName are passed into ForwardAsync shared with the waiter
        // proxy, so the two proxies differ only in these arguments.
        await WaiterProxyEndpoints.ForwardAsync(http, factory, logs, target, isApi, RemoteHeaderName,
            "X-Field-", "FieldSalesProxy", ct);
    }

    private static readonly string[] AllMethods =
        ["GET", "HEAD", "POST", "PUT", "PATCH", "DELETE"];
}

/// <summary>
/// Saha login isteğinin gövdesi.
/// </summary>
public sealed record LoginRequest(
    string Email,
    string Password,
    string? DeviceId,
    string? DeviceLabel);

/// <summary>
/// Saha parola değiştirme isteğinin gövdesi.
/// </summary>
public sealed record ChangePasswordRequest(
    string CurrentPassword,
    string NewPassword);
