/*
 * Narrows what may be done over the client listener port, while requests on other ports pass
 * through untouched. On that port, a request is refused with 403 if it carries any remote-marker
 * header. Pair and hello then go straight on. Every other request needs device id and secret
 * headers that ClientDeviceService validates before its route is checked against the allow and
 * deny lists below. An accepted request is bound to the device's terminal through TerminalIdentity
 * and recorded with the caller's IP and agent version. A separately registered guard later checks
 * that binding against the signed-in user's terminal_id claim.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.ClientMode;

/// <summary>
/// Client-modundaki yerel EXE’nin tüm istek yüzeyini daraltan kapı.
/// </summary>
public static partial class ClientSurface
{
    public const string DeviceIdHeader = "X-Drabeno-Client-Device";
    public const string DeviceSecretHeader = "X-Drabeno-Client-Secret";
    public const string AgentVersionHeader = "X-Drabeno-Client-Agent";

    public const string PairPath = "/client/pair";
    public const string HelloPath = "/client/hello";

    public const string UnauthorizedCode = "CLIENT_DEVICE_UNAUTHORIZED";
    public const string DeniedCode = "CLIENT_SURFACE_DENIED";
    public const string SessionMismatchCode = "CLIENT_SESSION_TERMINAL_MISMATCH";

    /// <summary>
    /// A path must sit under one of these families or an AllowedSubPaths entry, matched
    /// segment-wise by HasPrefix. Any other path is denied for every method.
    /// </summary>
    internal static readonly string[] AllowedFamilies =
    {
        "/attendance",
        "/auth",
        "/backoffice",
        "/branding",
        "/caller-id",
        "/catalog",
        "/client",
        "/content-translations",
        "/courier-account",
        "/courier-app-devices",
        "/courier-dispatches",
        "/courier-locations",
        "/courier-reports",
        "/courier-settings",
        "/courier-settlements",
        "/couriers",
        "/customer-display",
        "/customers",
        "/einvoice",
        "/fiscal-compliance",
        "/fiscal-devices",
        "/fiscal-transactions",
        "/health",
        "/labels",
        "/license",
        "/loyalty",
        "/odenmez-kisiler",
        "/online",
        "/ordering",
        "/pos",
        "/print-jobs",
        "/printers",
        "/printing",
        "/pro-cari",
        "/products",
        "/reports",
        "/restaurant",
        "/retail-package-orders",
        "/returns",
        "/sale-labels",
        "/sales",
        "/scale-devices",
        "/stock",
        "/sync",
        "/training",
        "/whatsapp",
    };

    /// <summary>
    /// These are single subtrees allowed without opening their whole parent family, such as
    /// /technical.
    /// </summary>
    internal static readonly string[] AllowedSubPaths =
    {
        "/api/reports",
        "/diagnostics/client-log",
        "/technical/barcode-profile-settings",
        "/technical/delivery-settlement-settings",
        "/technical/firm-address",
        "/technical/terminal-modes",
        "/technical/update",
        "/technical/fiscal-integration-settings",
        "/technical/hugin-external-card-settings",
        "/technical/order-caller-display-settings",
    };

    internal static readonly string[] DeniedFamilies =
    {
        "/setup",
        "/service-access",
        "/internal",
        "/installation",
        "/dev",
        "/handheld",
        "/kiosk",
        "/menu-screen",
        "/waiter-access",
        "/field-sales-access",
        "/field-sales",
        "/courier-app",
        "/public",
        "/scale",
        "/pole-display",
    };

    /// <summary>
    /// These are checked after the allow-list, so they carve denied subtrees out of allowed
    /// families for every method. For example, /printers is allowed but /printers/test-connection
    /// is not.
    /// </summary>
    internal static readonly string[] DeniedPrefixes =
    {
        "/backoffice/data-management",
        "/backoffice/tenant/license-type",
        "/online/dev",
        "/whatsapp/simulator",
        "/einvoice/test",
        "/printers/availability",
        "/printers/windows-printers",
        "/printers/test-connection",
        "/fiscal-devices/hardware-id-candidates",
        "/caller-id/device",
        "/caller-id/devices",
        "/caller-id/landline",
        "/caller-id/master",
        "/caller-id/pairing",
        "/caller-id/test-call",
        "/restaurant/qr-remote-access",
    };

    /// <summary>
    /// Paths here accept only GET and HEAD. Any other method is denied unless it also matches
    /// WritableExceptions.
    /// </summary>
    internal static readonly string[] ReadOnlyPrefixes =
    {
        "/license",
        "/scale-devices",
        "/technical/terminal-modes",
        "/fiscal-devices",
        "/technical/fiscal-integration-settings",
        "/technical/hugin-external-card-settings",
        "/technical/order-caller-display-settings",
        "/technical/barcode-profile-settings",
        "/technical/delivery-settlement-settings",
        "/technical/firm-address",
        "/einvoice/settings",
        "/einvoice/credentials",
        "/loyalty/platform/settings",
        "/technical/update",
    };

    /// <summary>
    /// For example, POST /fiscal-devices/preflight is allowed, while POST
    /// /fiscal-devices/anything-else falls back to the read-only rule and is denied.
    /// </summary>
    internal static readonly string[] WritableExceptions =
    {
        "/fiscal-devices/cancel-active",
        "/fiscal-devices/preflight",
        "/fiscal-devices/resolve-stuck",
    };

    /// <summary>
    /// Only the presence of the header name matters, not its value. The check runs before the
    /// anonymous paths, so pair and hello are refused too when a marker is present.
    /// </summary>
    internal static readonly string[] ForbiddenRemoteMarkers =
    {
        "X-Drabeno-Waiter-Remote",
        "X-Drabeno-FieldSales-Remote",
        "X-Drabeno-Bridge-Remote",
        "X-Drabeno-Courier-Remote",
    };

    /// <summary>
    /// These are matched by whole-string equality against DecisionPath. When an endpoint is
    /// resolved, that is the route template, so the literal "{id}" matches the template rather than
    /// a concrete id.
    /// </summary>
    internal static readonly string[] DeniedPatterns =
    {
        "/fiscal-devices/{id}/pair",
    };

    /// <summary>
    /// The match is exact and case-insensitive, so /client/pair/extra is not anonymous.
    /// </summary>
    public static bool IsAnonymousPath(string path) =>
        path.Equals(PairPath, StringComparison.OrdinalIgnoreCase) ||
        path.Equals(HelloPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The checks run in order: allow-list, denied prefixes, exact denied patterns, then the write
    /// restriction. Returning true means refuse.
    /// </summary>
    public static bool IsDeniedPath(string path, string method)
    {
        if (!AllowedFamilies.Any(family => HasPrefix(path, family))
            && !AllowedSubPaths.Any(sub => HasPrefix(path, sub)))
        {
            return true;
        }

        if (DeniedPrefixes.Any(prefix => HasPrefix(path, prefix)))
        {
            return true;
        }

        if (DeniedPatterns.Any(pattern => path.Equals(pattern, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // GET and HEAD that survive the first three checks are always allowed, even on read-only
        // prefixes.
        var isReadOnly = HttpMethods.IsGet(method) || HttpMethods.IsHead(method);
        if (isReadOnly)
        {
            return false;
        }

        // Tracing some examples: POST /license gives no exception and a read-only match, so it
        // returns true. POST /sales matches no read-only prefix, so it returns false.
        var writableException = WritableExceptions.Any(prefix => HasPrefix(path, prefix));
        return !writableException && ReadOnlyPrefixes.Any(prefix => HasPrefix(path, prefix));
    }

    /// <summary>
    /// The character after the prefix must be a slash or the end of the path. For example, /stock
    /// matches /stock and /stock/5 but not /stockx.
    /// </summary>
    internal static bool HasPrefix(string path, string prefix)
    {
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && (path.Length == prefix.Length || path[prefix.Length] == '/');
    }

    /// <summary>
    /// The raw route template is preferred so decisions follow the matched endpoint, with a leading
    /// slash added when the template lacks one. Before routing has selected an endpoint,
    /// GetEndpoint yields none and the literal request path is used.
    /// </summary>
    internal static string DecisionPath(HttpContext context)
    {
        if (context.GetEndpoint() is Microsoft.AspNetCore.Routing.RouteEndpoint routeEndpoint)
        {
            var raw = routeEndpoint.RoutePattern?.RawText;
            if (!string.IsNullOrEmpty(raw))
            {
                return raw.StartsWith('/') ? raw : "/" + raw;
            }
        }

        return context.Request.Path.Value ?? "/";
    }

    /// <summary>
    /// Unauthenticated requests pass, which lets login happen. Authenticated ones need a
    /// terminal_id claim that is ordinal-equal to the bound terminal, so a missing claim counts as
    /// a mismatch against a set terminal id.
    /// </summary>
    public static bool SessionMatchesDevice(ClaimsPrincipal user, ClientTerminalBinding binding)
    {
        if (user.Identity?.IsAuthenticated != true)
        {
            return true;
        }

        var claimTerminalId = user.FindFirstValue("terminal_id");
        return string.Equals(claimTerminalId, binding.TerminalId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Client dinleyicisine gelen isteği daraltır: eşleşme/hello dışında geçerli cihaz başlıkları
    /// ve izinli yol şarttır; geçen istek cihazın kasasına bağlanır. Diğer portlar dokunulmadan geçer.
    /// </summary>
    internal static async Task GateAsync(HttpContext context, RequestDelegate next, ClientListenerInfo listener)
    {
        // Port equality is the only thing that decides whether the gate applies.
        if (context.Connection.LocalPort != listener.Port)
        {
            await next(context);
            return;
        }

        var request = context.Request;
        var path = request.Path.Value ?? "/";
        if (ForbiddenRemoteMarkers.Any(request.Headers.ContainsKey))
        {
            await RefuseAsync(context, StatusCodes.Status403Forbidden, DeniedCode, "Bu istek client kasa bağlantısından yapılamaz.");
            return;
        }
        // Anonymous paths skip device validation so that an unpaired device can pair or say hello.
        if (IsAnonymousPath(path))
        {
            await next(context);
            return;
        }

        var devices = context.RequestServices.GetRequiredService<ClientDeviceService>();
        // Absent headers become empty strings through StringValues.ToString, and
        // ValidateDeviceAsync then decides.
        var device = await devices.ValidateDeviceAsync(
            request.Headers[DeviceIdHeader].ToString(), request.Headers[DeviceSecretHeader].ToString(), context.RequestAborted);
        if (device is null)
        {
            await RefuseAsync(context, StatusCodes.Status401Unauthorized, UnauthorizedCode, "Client kasa eşleşmesi geçersiz. Kasayı yeniden eşleştirin.");
            return;
        }
        // The device is validated first, so a bad device gets 401 even on a path that would be
        // denied.
        if (IsDeniedPath(DecisionPath(context), request.Method))
        {
            await RefuseAsync(context, StatusCodes.Status403Forbidden, DeniedCode, "Bu işlem client kasadan yapılamaz.");
            return;
        }

        // The binding is set before next so that downstream code and the session guard can read
        // it. Touch runs only for accepted requests.
        TerminalIdentity.Bind(context, new ClientTerminalBinding(device.TerminalId, device.DeviceId));
        await devices.TouchAsync(device, context.Connection.RemoteIpAddress?.ToString(),
            request.Headers[AgentVersionHeader].ToString(), context.RequestAborted);
        await next(context);
    }

    /// <summary>
    /// This ends the request without calling next and returns a JSON body with Code and Message.
    /// </summary>
    private static Task RefuseAsync(HttpContext context, int status, string code, string message)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { Code = code, Message = message });
    }

    /// <summary>
    /// When the listener is disabled, no middleware is added at all.
    /// </summary>
    public static IApplicationBuilder UseClientSurfaceGate(this IApplicationBuilder app, ClientListenerInfo listener)
    {
        if (!listener.Enabled)
        {
            return app;
        }

        return app.Use((context, next) => GateAsync(context, next, listener));
    }

    public static IApplicationBuilder UseClientSurfaceSessionGuard(this IApplicationBuilder app, ClientListenerInfo listener)
    {
        if (!listener.Enabled)
        {
            return app;
        }

        return app.Use(async (context, next) =>
        {
            var binding = TerminalIdentity.GetBinding(context);
            // Without a binding, for example on another port or an anonymous path, the request
            // passes unchecked.
            if (binding is not null && !SessionMatchesDevice(context.User, binding))
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsJsonAsync(new
                {
                    Code = SessionMismatchCode,
                    Message = "Oturum bu kasaya ait değil. Lütfen yeniden giriş yapın."
                });
                return;
            }

            await next();
        });
    }
}
