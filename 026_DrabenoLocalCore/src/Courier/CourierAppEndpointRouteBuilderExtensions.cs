/*
 * Maps the HTTP endpoints for two audiences. Staff routes use policy authorization to issue
 * pairing codes and tracking links, list and revoke paired phones, and read location records.
 * Courier phone routes are split: pair, unlock and track are anonymous but rate limited. Every
 * other /courier-app route passes a group filter that parses the Authorization header,
 * authenticates it through CourierAppService and stores the identity in HttpContext.Items, where
 * handlers read it back. Service results of type CourierDispatchResult become JSON responses with
 * their own status code.
 */
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Bridge;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Kurye uygulaması ve kurye yönetimi uçları. Her /courier-app/*
/// isteği: Authorization: Courier &lt;pairingCode&gt;:&lt;deviceSecret&gt;:&lt;jwt&gt;.
/// </summary>
public static class CourierAppEndpointRouteBuilderExtensions
{
    public const string AuthScheme = "Courier";
    /// <summary>
    /// RequireSessionAsync writes the authenticated identity under this key and Identity reads it
    /// back, so both depend on it being the same value.
    /// </summary>
    private const string IdentityItemKey = "Drabeno.CourierApp.Identity";

    /// <summary>Yönetici uçları ile kurye uygulaması uçlarını kaydeder.</summary>
    public static IEndpointRouteBuilder MapCourierAppEndpoints(this IEndpointRouteBuilder app)
    {
        // Kurye için telefon eşleşme kodu üretir.
        app.MapPost("/couriers/{id}/app-pairing-codes", CreatePairingCodeAsync)
            .RequireAuthorization("courier.manage");

        // Eşleşen telefonların listesi.
        app.MapGet("/courier-app-devices", ListDevicesAsync)
            .RequireAuthorization("courier.manage");

        // Tek cihazı iptal et.
        app.MapDelete("/courier-app-devices/{id}", RevokeDeviceAsync)
            .RequireAuthorization("courier.manage");

        // Kuryelerin konum kayıtları. Yanıt: { retentionHours, locations }.
        app.MapGet("/courier-locations", async (ClaimsPrincipal user, CourierAppService service,
            CancellationToken ct) =>
        {
            // The cast truncates fractional hours, so a retention of 90 minutes would be reported
            // as 1.
            var retention = CourierAppService.LocationRetention;
            var locations = await service.ListLocationsAsync(AuthenticatedScope.From(user), ct);
            return Results.Ok(new
            {
                retentionHours = (int)retention.TotalHours,
                locations,
            });
        }).RequireAuthorization("courier.dispatch.view");

        // Bulut üzerinden canlı takip bağlantısı üretimi.
        app.MapPost("/courier-dispatches/{id}/tracking-link", CreateTrackingLinkAsync)
            .RequireAuthorization("courier.dispatch.assign");

        // ===== Kurye uygulaması =====
        var track = app.MapPost("/courier-app/track", async (CourierTrackRequest request, CourierAppService service,
            CancellationToken ct) =>
        {
            // A null view, meaning an unknown or expired token, becomes a 404 with code
            // TRACKING_NOT_FOUND instead of an empty 200.
            var view = await service.TrackAsync(request.Token, ct);
            return view is null
                ? Results.NotFound(new { message = "Takip bağlantısı geçersiz ya da süresi dolmuş.", code = "TRACKING_NOT_FOUND" })
                : Results.Ok(view);
        });

        // Track authenticates by the token in the request body, not by a session header, so it
        // accepts anonymous callers and relies on the "qr-public-read" limiter.
        track.AllowAnonymous().RequireRateLimiting("qr-public-read");

        // Cihaz eşleşmesi: login ile aynı sınırlayıcı.
        var pair = app.MapPost("/courier-app/pair", PairAsync);
        // Pair, unlock and track are mapped on app rather than on the group below, so they never
        // run RequireSessionAsync even though their paths start with /courier-app.
        pair.AllowAnonymous().RequireRateLimiting("login");

        // PIN ile oturum açma: login ile aynı sınırlayıcı.
        var unlock = app.MapPost("/courier-app/unlock", UnlockAsync);
        unlock.AllowAnonymous().RequireRateLimiting("login");

        // Tüm kurye uygulaması uçları grup-düzeyi filtreyle oturum doğrular.
        var group = app.MapGroup("/courier-app").AllowAnonymous().AddEndpointFilter(RequireSessionAsync);

        // Routes on the group run RequireSessionAsync before the handler. AllowAnonymous keeps the
        // standard authorization pipeline from blocking them, so courier credentials are checked
        // only by that filter.
        group.MapGet("/dispatches", ListMyDispatchesAsync);

        // The three transition routes are identical except for the target state string ("Out",
        // "Delivered", "Failed") passed to TransitionAsync.
        group.MapPost("/dispatches/{id}/depart", (string id, CourierAppTransitionRequest r, HttpContext http, CourierAppService s, CancellationToken ct) =>
            TransitionAsync(id, "Out", r, http, s, ct));
        group.MapPost("/dispatches/{id}/deliver", (string id, CourierAppTransitionRequest r, HttpContext http, CourierAppService s, CancellationToken ct) =>
            TransitionAsync(id, "Delivered", r, http, s, ct));
        group.MapPost("/dispatches/{id}/fail", (string id, CourierAppTransitionRequest r, HttpContext http, CourierAppService s, CancellationToken ct) =>
            TransitionAsync(id, "Failed", r, http, s, ct));

        group.MapPost("/location", async (CourierAppLocationRequest r, HttpContext http, CourierAppService s, CancellationToken ct) =>
            ToHttp(await s.RecordLocationAsync(Identity(http), r, ct)));

        return app;
    }

    // Yönetim tarafında üretilen eşleşme kodu; bulut adresi çözülebilirse uygulama adresiyle birlikte döner.
    private static async Task<IResult> CreatePairingCodeAsync(string id, ClaimsPrincipal user,
        CourierAppService service, BridgeRemoteResolver remote, CancellationToken ct)
    {
        var result = await service.CreatePairingCodeAsync(id, AuthenticatedScope.From(user), ct);
        // Any non-200 status or unexpected body is passed straight through. Only a successful
        // pairing code is enriched with the app address.
        if (result.StatusCode != 200 || result.Body is not CourierAppPairingCode code) return ToHttp(result);

        string? appUrl = null;
        // Any exception from route resolution is swallowed, so the pairing code is still returned,
        // with appUrl left null.
        try
        {
            var routes = await remote.ResolveRoutesAsync(ct);
            // Trimming trailing slashes before appending the prefix makes a base with or without a
            // trailing "/" both end in exactly one "/kurye/".
            appUrl = routes.CloudBaseUrl is null ? null : routes.CloudBaseUrl.TrimEnd('/') + CourierAppSurface.RemotePathPrefix + "/";
        }
        catch (Exception) { /* rota çözülemezse kod yine de döner (url yok) */ }
        return Results.Ok(new { code = code.Code, expiresAt = code.ExpiresAt, courierName = code.CourierName, appUrl });
    }

    // Bulut canlı takip linki: bulut tabanı + RemotePathPrefix + takip jetonu.
    private static async Task<IResult> CreateTrackingLinkAsync(string id, ClaimsPrincipal user,
        CourierAppService service, BridgeRemoteResolver remote, CancellationToken ct)
    {
        var result = await service.CreateTrackingLinkAsync(id, AuthenticatedScope.From(user), ct);
        if (result.StatusCode != 200 || result.Body is not CourierTrackingLink link)
            return ToHttp(result);

        // Bulut adresi çözülemezse url boş döner.
        string? url = null;
        try
        {
            var routes = await remote.ResolveRoutesAsync(ct);
            // The token is placed after "#/takip/", in the URL fragment of the app path. A null
            // cloud base or a resolution failure leaves url null while expiresAt is still
            // returned.
            url = routes.CloudBaseUrl is null
                ? null
                : routes.CloudBaseUrl.TrimEnd('/') + CourierAppSurface.RemotePathPrefix + "/#/takip/" + link.Token;
        }
        catch (Exception) { /* rota çözülemedi → url yok */ }

        return Results.Ok(new { url, expiresAt = link.ExpiresAt });
    }

    private static async Task<IResult> ListDevicesAsync(ClaimsPrincipal user,
        CourierAppService service, CancellationToken ct)
    {
        var devices = await service.ListDevicesAsync(AuthenticatedScope.From(user), ct);
        return Results.Ok(new { devices });
    }

    private static async Task<IResult> RevokeDeviceAsync(string id, ClaimsPrincipal user,
        CourierAppService service, CancellationToken ct)
    {
        var revoked = await service.RevokeDeviceAsync(id, AuthenticatedScope.From(user), ct);
        // A false result is reported as 404 NOT_FOUND rather than an error, so revoking an unknown
        // id and revoking nothing look the same.
        return revoked
            ? Results.NoContent()
            : Results.NotFound(new { message = "Telefon bulunamadı.", code = "NOT_FOUND" });
    }

    private static async Task<IResult> PairAsync(CourierAppPairRequest request,
        CourierAppService service, CancellationToken ct)
    {
        var result = await service.PairAsync(request, ct);
        return ToHttp(result);
    }

    private static async Task<IResult> UnlockAsync(CourierAppUnlockRequest request, HttpContext http,
        CourierAppService service, CancellationToken ct)
    {
        var credential = ReadCredential(http);
        // Unlock uses only the first two header parts. ElementAtOrDefault yields null when
        // ReadCredential returned an empty array, and the service decides how to answer that.
        var result = await service.UnlockAsync(credential.ElementAtOrDefault(0), credential.ElementAtOrDefault(1), request.Pin, ct);
        return ToHttp(result);
    }

    // Grup-düzeyi oturum doğrulama: her kurye uygulaması ucu bunu çalıştırır. Kimlik HttpContext.Items'e konur.
    private static async ValueTask<object?> RequireSessionAsync(EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var cred = ReadCredential(http);
        var service = http.RequestServices.GetRequiredService<CourierAppService>();
        // Only a three-part credential is sent for authentication. A two-part header, the form
        // unlock uses, gets a 401 here without calling the service.
        var identity = cred.Length == 3
            ? await service.AuthenticateAsync(cred[0], cred[1], cred[2], http.RequestAborted)
            : null;
        if (identity is null)
            return Results.Json(new { message = "Oturum geçersiz. PIN ile yeniden açın.", code = "SESSION_INVALID" }, statusCode: StatusCodes.Status401Unauthorized);

        // The identity is stored before next runs, so the handler's Identity call finds it.
        http.Items[IdentityItemKey] = identity;
        return await next(context);
    }

    private static async Task<IResult> ListMyDispatchesAsync(HttpContext http, CourierAppService service, CancellationToken ct)
        => Results.Ok(await service.ListMyDispatchesAsync(Identity(http), ct));

    private static async Task<IResult> TransitionAsync(string id, string target, CourierAppTransitionRequest request,
        HttpContext http, CourierAppService service, CancellationToken ct)
    {
        // Reason is kept only for "Failed", and the cash and card amounts only for "Delivered".
        // Any of them sent for another target is dropped as null.
        var transition = new CourierDispatchTransitionRequest(
            request.ClientRequestId,
            target == "Failed" ? request.Reason : null,
            target == "Delivered" ? request.CollectedCash : null,
            target == "Delivered" ? request.CollectedCard : null);
        // Null amounts count as 0. A negative cash or card value is rejected with 400 before the
        // service is called.
        if ((transition.CollectedCash ?? 0) < 0 || (transition.CollectedCard ?? 0) < 0)
            return Results.BadRequest(new { message = "Tahsilat tutarı negatif olamaz.", code = "AMOUNT_INVALID" });

        var result = await service.TransitionAsync(Identity(http), id, target, transition, ct);
        return ToHttp(result);
    }

    /// <summary>
    /// Only valid inside the session group, where RequireSessionAsync has already stored the
    /// identity for this request.
    /// </summary>
    private static CourierAppIdentity Identity(HttpContext http) => (CourierAppIdentity)http.Items[IdentityItemKey]!;

    // `Courier <pairingCode>:<deviceSecret>:<jwt>` — uzunluk sınırı ayrıştırmadan ÖNCE (savunma).
    private static string[] ReadCredential(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        // Headers longer than 400 characters, or without the case-sensitive "Courier " prefix,
        // return an empty array before any splitting work.
        if (header.Length > 400 || !header.StartsWith(AuthScheme + " ", StringComparison.Ordinal))
            return Array.Empty<string>();
        var parts = header[(AuthScheme.Length + 1)..].Trim().Split(':');
        // Example: "Courier ABC:s1:tok" gives three parts, while "ABC::tok" has an empty part and
        // four colon-separated segments are too many. Both of those yield an empty array.
        return parts.Length is 2 or 3 && parts.All(p => p.Length > 0) ? parts : Array.Empty<string>();
    }

    /// <summary>
    /// The service-chosen status code and body are passed through unchanged as JSON.
    /// </summary>
    private static IResult ToHttp(CourierDispatchResult result) =>
        Results.Json(result.Body, statusCode: result.StatusCode);
}
