/*
 * Picks the Serilog level for a finished request from its method, path, status, elapsed time and
 * any exception, so that polling, streaming and screen-refresh calls stay below Information while
 * failures and slow calls rise. GetLevel applies its checks in a fixed order and relies on the
 * polling, streaming and quiet-route helpers, which are also public. Polling and streaming paths
 * are exact, case-insensitive matches. Quiet routes are method-plus-segment patterns parsed once
 * when the type initializes.
 */
using System.Linq;
using Serilog.Events;

namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>
/// İstek başına kayıt düzeyini yönteme, yola, duruma ve süreye göre belirler.
/// </summary>
public static class RequestLogPolicy
{
    /// <summary>
    /// Threshold in milliseconds: a call taking exactly 500 ms is not slow, only one above it.
    /// RequestStats uses the same value for its slow counter.
    /// </summary>
    public const double SlowMs = 500;

    private static readonly string[] StreamingPaths =
    [
        "/caller-id/stream",
        "/scale/stream",
        "/client/print-jobs/next"
    ];

    private static readonly string[] PollingGetPaths =
    [
        "/scale/status",
        "/health/live",
        "/health/ready",
        "/sync/status",
        "/pos/notifications",
        "/technical/update/in-flight",
        "/pos/parked-sales",
        "/restaurant/floor-state",
        "/restaurant/qr-orders/pending",
        "/restaurant/checks",
        "/license/lock",
        "/license/status",
        "/license/details",
        "/sales/pending-fiscal"
    ];

    public static LogEventLevel GetLevel(string method, string path, int status, double elapsedMs, Exception? ex)
    {
        if (ex is not null)
        {
            return LogEventLevel.Error;
        }

        var isPolling = IsPollingRequest(method, path);

        // Sürekli tekrarlanan yoklama isteklerindeki sunucu hataları Warning düzeyinde kalır.
        if (status >= 500)
        {
            // Example: a 503 on GET /health/ready is Warning, while the same status on a POST is
            // Error.
            return isPolling ? LogEventLevel.Warning : LogEventLevel.Error;
        }

        var streaming = IsStreamingPath(path);

        // Akış istekleri bağlantı boyunca açık kaldığı için yavaş sayılmaz.
        var slow = !streaming && elapsedMs > SlowMs;

        // Polling or streaming requests never reach the 4xx check, so a 404 on a polling path is
        // Verbose unless it is slow.
        if (isPolling || streaming)
        {
            return slow ? LogEventLevel.Warning : LogEventLevel.Verbose;
        }

        if (status >= 400)
        {
            return LogEventLevel.Warning;
        }

        if (slow)
        {
            return LogEventLevel.Warning;
        }

        // Ekranların sık okuduğu ayar ve liste yolları en düşük düzeyde yazılır.
        if (IsQuietRoute(method, path))
        {
            return LogEventLevel.Verbose;
        }

        return LogEventLevel.Information;
    }

    /// <summary>
    /// Başarılı ve hızlı olduklarında en düşük düzeyde yazılan yollar; <c>*</c> tek bir yol parçasıyla eşleşir.
    /// </summary>
    private static readonly QuietRoute[] QuietRoutes = Parse(
        "GET /restaurant/products/*/modifiers",
        "GET /restaurant/checks/*",
        "GET /restaurant/happy-hour/active",
        "GET /restaurant/cancel-reasons",
        "GET /restaurant/ikram-reasons",
        "GET /restaurant/couriers",
        "GET /restaurant/tables",
        "GET /restaurant/waiter/capabilities",
        "GET /pos/runtime-settings",
        "GET /pos/quick-pick-layout",
        "GET /pos/quick-pick-category-order",
        "GET /pos/quick-products",
        "GET /pos/shortcuts",
        "GET /pos/misc-product",
        "GET /pos/terminal-mode",
        "GET /backoffice/cari",
        "GET /backoffice/categories",
        "GET /backoffice/weighted-product-barcode-settings",
        "GET /pro-cari/settings",
        "GET /loyalty/platform/enabled",
        "GET /online/orders",
        "GET /print-jobs/*",
        "GET /products/by-barcode/*",
        "GET /fiscal-devices/current",
        "GET /caller-id/config",
        "GET /einvoice/channel",
        "GET /technical/fiscal-integration-settings",
        "GET /technical/update/last-result",
        "GET /technical/barcode-profile-settings",
        "GET /scale-devices/feature",
        "GET /pole-display/status",
        "POST /pole-display/show",
        "POST /restaurant/checks/*/presence",
        "DELETE /restaurant/checks/*/presence",
        "POST /caller-id/device/heartbeat").ToArray();

    private static IEnumerable<QuietRoute> Parse(params string[] specs) =>
        specs.Select(s =>
        {
            var space = s.IndexOf(' ');
            return new QuietRoute(s[..space], s[(space + 1)..].Split('/'));
        });

    public static bool IsQuietRoute(string method, string path)
    {
        if (string.IsNullOrEmpty(path) || path[0] != '/')
        {
            return false;
        }

        // Trailing slashes are dropped, so "/pos/shortcuts/" matches like "/pos/shortcuts". A bare
        // "/" becomes a single empty segment, which no route has.
        var segments = path.TrimEnd('/').Split('/');

        return QuietRoutes.Any(route => string.Equals(route.Method, method, StringComparison.OrdinalIgnoreCase) && route.Matches(segments));
    }

    private sealed record QuietRoute(string Method, string[] Segments)
    {
        public bool Matches(string[] path)
        {
            if (path.Length != Segments.Length)
            {
                return false;
            }

            // Index 0 is the empty piece before the first slash, so comparison starts at 1. An
            // empty segment, as in "/restaurant/checks//presence", never matches, not even "*".
            for (var i = 1; i < path.Length; i++)
            {
                if (path[i].Length == 0)
                {
                    return false;
                }

                if (Segments[i] != "*" && !string.Equals(path[i], Segments[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// OPTIONS (CORS ön kontrol) istekleri ve bilinen yoklama GET'leri yoklama sayılır.
    /// </summary>
    public static bool IsPollingRequest(string method, string path)
    {
        // OPTIONS counts as polling for any path.
        if (HttpMethods.IsOptions(method))
        {
            return true;
        }

        if (!HttpMethods.IsGet(method) || path is null)
        {
            return false;
        }

        foreach (var pollingPath in PollingGetPaths)
        {
            if (string.Equals(path, pollingPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // GETs outside the fixed list are decided by the kiosk surface's own check.
        return Drabeno.LocalCore.Kiosk.KioskSurface.IsNoisyPollingPath(path);
    }

    public static bool IsStreamingPath(string? path)
    {
        if (path is null)
        {
            return false;
        }

        foreach (var streamingPath in StreamingPaths)
        {
            if (string.Equals(path, streamingPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
