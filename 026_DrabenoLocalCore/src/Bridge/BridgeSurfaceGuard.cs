using Drabeno.LocalCore.Courier;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Bridge;

/// <summary>
/// Köprü isteklerinin yüzey işaretlerini denetler: <c>X-Drabeno-Bridge-Remote</c> tek başına
/// gelirse (garson, saha veya kurye işareti olmadan) istek 404 ile kesilir. Kurye köprüsünde
/// yalnız <see cref="CourierAppSurface.IsAllowedApiPath"/> tarafından izin verilen yollar geçer;
/// diğerleri 404 döner.
/// </summary>
public static class BridgeSurfaceGuard
{
    /// <summary>İstekte herhangi bir köprü işareti var mı?</summary>
    public static bool HasRemoteMarker(HttpRequest request) =>
        request.Headers.ContainsKey("X-Drabeno-Bridge-Remote")
        || request.Headers.ContainsKey("X-Drabeno-Waiter-Remote")
        || request.Headers.ContainsKey("X-Drabeno-FieldSales-Remote")
        || request.Headers.ContainsKey("X-Drabeno-Courier-Remote");

    public static IApplicationBuilder UseBridgeSurfaceGuard(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            var headers = context.Request.Headers;
            // The forwarder always pairs the bridge marker with a surface marker, so the bridge
            // marker alone cannot come from it.
            if (headers.ContainsKey("X-Drabeno-Bridge-Remote")
                && !headers.ContainsKey("X-Drabeno-Waiter-Remote")
                && !headers.ContainsKey("X-Drabeno-FieldSales-Remote")
                && !headers.ContainsKey("X-Drabeno-Courier-Remote"))
            {
                // A bodiless 404 makes the route look absent.
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            // Only the courier surface is path-restricted here; waiter and field sales requests
            // pass through unchanged.
            if (headers.ContainsKey("X-Drabeno-Courier-Remote"))
            {
                // A missing path is checked as "/".
                if (!CourierAppSurface.IsAllowedApiPath(context.Request.Path.Value ?? "/"))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
            }

            await next();
        });
}
