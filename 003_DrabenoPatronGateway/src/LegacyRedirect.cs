using Drabeno.PatronGateway.Endpoints;

namespace Drabeno.PatronGateway;

/// <summary>
/// Eski URL'lere gelenleri buluta (<c>SiteUrl</c>) 301 ile yönlendirir.
/// Yönlendirme yalnız bulut <b>operasyonel</b> iken ve yönlendirme açıkken yapılır.
/// </summary>
public static class LegacyRedirect
{
    /// <summary>Config anahtarı: <c>Patron:LegacyRedirect</c>, varsayılan <c>true</c>.</summary>
    public const string ConfigKey = "Patron:LegacyRedirect";

    /// <summary>
    /// Yalnız GET/HEAD; <c>/</c>, <c>/patron/...</c>, <c>/qr-menu</c>, <c>/garson/...</c> ve
    /// <c>/saha/...</c> altındaki istekler adaydır.
    /// </summary>
    public static bool IsCandidate(string method, string path)
    {
        if (!HttpMethods.IsGet(method) && !HttpMethods.IsHead(method)) return false;
        return path == "/" || IsUnder(path, "/patron")
            || IsUnder(path, "/qr-menu") || IsUnder(path, "/garson") || IsUnder(path, "/saha");
    }

    /// <summary>
    /// İsteği <c>SiteUrl</c>'in Patron URL'ine çevirir; yönlendirilmeyecekse <c>null</c>.
    /// Saf metot — test edilebilir.
    /// </summary>
    /// <param name="requestHost">İstek Host'u; hedef host ile aynıysa döngü olmasın diye
    /// yönlendirilmez.</param>
    public static string? Resolve(string method, string path, string? token, SiteState state,
                                  string? requestHost = null)
    {
        if (!IsCandidate(method, path) || state is null || !state.LegacyRedirect
            || !state.CloudOperational)
        {
            return null;
        }

        // SiteUrl is free-form, so anything that is not a path-less https origin is dropped here
        // and no redirect is issued rather than a malformed Location.
        var site = NormalizeSite(state.SiteUrl);
        if (site is null) return null;
        // Host-aware no-op: istek zaten hedef host'a geliyorsa yönlendirilmez.
        if (!string.IsNullOrWhiteSpace(requestHost)
            && string.Equals(new Uri(site).Host, requestHost.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (path == "/" || IsUnder(path, "/patron"))
        {
            // Kök ve /patron altı bulutun Patron girişine gider.
            return site + "/patron/";
        }

        // Only the QR menu entry page maps to the cloud menu; without a token there is nothing to
        // carry over, so the request falls through to local serving.
        if (path == "/qr-menu" || path == "/qr-menu/" || path == "/qr-menu/index.html")
        {
            return string.IsNullOrWhiteSpace(token)
                ? null
                : site + "/menu?token=" + Uri.EscapeDataString(token.Trim());
        }

        // Checked after the exact entry paths above, so deeper /qr-menu paths are always left to
        // the local site.
        if (IsUnder(path, "/qr-menu"))
        {
            // Gerçek statik asset → LocalCore sunar.
            return null;
        }

        // /garson ile /saha yalnız bridge bağlıyken yönlendirilir.
        if (!state.BridgeConnected) return null;

        // Statik dosya (uzantı içeren asset) proxy edilir; SPA shell'leri yönlendirilir.
        if (HasFileExtension(path)) return null;

        // ResolveTarget is called only for its isApi flag; API calls under /garson must keep
        // reaching the proxy, otherwise a GET to the API would be bounced to the cloud shell.
        if (IsUnder(path, "/garson"))
        {
            WaiterProxyEndpoints.ResolveTarget(method, path, out var waiterApi);
            return waiterApi ? null : site + "/garson/";
        }

        if (IsUnder(path, "/saha"))
        {
            // Same rule as /garson: for example, GET /saha/auth/me is an API path and is proxied,
            // while GET /saha/orders is a shell route and goes to site + "/saha/".
            FieldSalesProxyEndpoints.ResolveTarget(method, path, out var fieldSalesApi);
            return fieldSalesApi ? null : site + "/saha/";
        }

        return null;
    }

    /// <summary>
    /// <see cref="Resolve"/>'ın <c>/garson</c> yarısı, bridge'den bağımsız: garson bulut-only
    /// moddayken ve bulut operasyonelken <c>/garson</c> girişi buluta çevrilir.
    /// Saf metot — test edilebilir; yalnız GET/HEAD.
    /// </summary>
    public static string? ResolveWaiterPath(string method, string path, SiteState state,
                                            string? requestHost = null)
    {
        // Unlike Resolve, this path ignores LegacyRedirect and BridgeConnected; only
        // WaiterCloudOnly and cloud health gate it.
        if (!IsCandidate(method, path) || state is null || !state.WaiterCloudOnly
            || !state.CloudOperational)
        {
            return null;
        }

        if (!IsUnder(path, "/garson") || HasFileExtension(path))
        {
            return null; // statik dosyalar yönlendirilmez
        }

        var site = NormalizeSite(state.SiteUrl);
        if (site is null) return null;

        // Host-aware no-op: zaten hedef host'ta isek yönlendirilmez.
        if (!string.IsNullOrWhiteSpace(requestHost)
            && string.Equals(new Uri(site).Host, requestHost.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        WaiterProxyEndpoints.ResolveTarget(method, path, out var waiterApi);
        return waiterApi ? null : site + "/garson/";
    }

    public static IApplicationBuilder UseLegacyRedirect(this IApplicationBuilder app, IConfiguration config)
    {
        // Anahtar yoksa ya da geçersizse yönlendirme açıktır.
        var enabled = !bool.TryParse(config[ConfigKey], out var parsed) || parsed;
        // Disabling is decided once at startup; changing the config key has no effect until the
        // pipeline is rebuilt.
        if (!enabled) return app;

        return app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "/";
            // Site state is fetched only for candidate requests, so POSTs and unrelated paths
            // never pay for the lookup.
            if (IsCandidate(context.Request.Method, path))
            {
                var source = context.RequestServices.GetRequiredService<ISiteStateSource>();
                var state = await source.GetAsync(context.RequestAborted);
                var target = LegacyRedirect.Resolve(context.Request.Method, path,
                    context.Request.Query["token"].ToString(), state, context.Request.Host.Host);
                if (target is not null)
                {
                    // 301 responses are cached by browsers, so the response is marked no-store to
                    // let a later state change (cloud down, bridge lost) take effect.
                    context.Response.StatusCode = 301;
                    context.Response.Headers.Location = target;
                    context.Response.Headers.CacheControl = "no-store";
                    return;
                }

                // Garson bulut-only moddayken /garson girişi sunucu tarafında 302 ile buluta devredilir.
                var waiterTarget = LegacyRedirect.ResolveWaiterPath(
                    context.Request.Method, path, state, context.Request.Host.Host);
                // Reached only when Resolve returned null; a temporary 302 is used because
                // cloud-only mode can be switched off.
                if (waiterTarget is not null)
                {
                    context.Response.StatusCode = 302;
                    context.Response.Headers.Location = waiterTarget;
                    context.Response.Headers.CacheControl = "no-store";
                    return;
                }
            }

            await next();
        });
    }

    private static bool IsUnder(string path, string prefix) =>
        path.Equals(prefix, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);

    private static bool HasFileExtension(string path)
    {
        // Only the last segment is inspected, so a dot in a parent directory such as
        // /garson/v1.2/orders does not make the path a file.
        var last = path[(path.LastIndexOf('/') + 1)..];
        return last.Contains('.');
    }

    /// <summary>
    /// Vault'taki <c>SiteUrl</c> serbest formatlıdır; yalnız yolsuz
    /// <c>https://host[:port]</c> kabul edilir.
    /// </summary>
    private static string? NormalizeSite(string? site) =>

        Uri.TryCreate(site?.Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.AbsolutePath is "/" or ""
            ? "https://" + uri.Authority
            : null;
}
