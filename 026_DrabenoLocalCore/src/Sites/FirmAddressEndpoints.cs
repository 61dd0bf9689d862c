/*
 * Maps three endpoints under /technical/firm-address that send firm-address calls to the license
 * server through LicenseServerProxy, all using the shared Proxy profile. The plain GET reads the
 * address, GET /check asks whether a slug is available, and PUT assigns a slug. Every route needs
 * the "tenant.manage" policy plus a filter that allows only daily super-admin sessions. Results
 * from the GET and PUT calls go through WithLocalStateAsync, which adds the local SiteAddressStore
 * slug and the BridgeRemoteResolver tunnel state to a successful object body.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Drabeno.LocalCore.Bridge;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.Sites;

/// <summary>
/// Tanılama / Firma adresi: firma adresi lisans sunucusu üzerinden okunur, kullanılabilirliği
/// sorgulanır ve atanır. Başarılı yanıtlara yerel slug ile tünel durumu eklenir.
/// </summary>
public static class FirmAddressEndpoints
{
    private const string LicenseSitePath = "/api/v1/device/site";
    /// <summary>
    /// Passed only on the PUT call. The other calls pass no timeout, so they get whatever SendAsync
    /// uses by default.
    /// </summary>
    private static readonly TimeSpan AssignTimeout = TimeSpan.FromSeconds(30);

    private static readonly LicenseProxyProfile Proxy = new(
        "FirmAddress",
        "Firma adresi",
        "FIRM_ADDRESS_UNAVAILABLE",
        "FIRM_ADDRESS_BAD_RESPONSE",
        "Lisans sunucusu kasadan firma adresi atamayı henüz desteklemiyor.");

    public static IEndpointRouteBuilder MapFirmAddressEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/technical/firm-address").RequireAuthorization("tenant.manage");

        // Runs before each handler in the group. A session that is not a daily super-admin gets
        // the 403 from DailySuperAdminRequired, and neither the handler nor the license server is
        // reached.
        group.AddEndpointFilter(async (context, next) =>
            LicenseOperationalGateMiddleware.IsDailySuperAdmin(context.HttpContext.User)
                ? await next(context)
                : DailySuperAdminRequired());

        group.MapGet("", async (
            HttpContext ctx,
            SiteAddressStore sites,
            BridgeRemoteResolver remote,
            CancellationToken ct) =>
        {
            var result = await LicenseServerProxy.SendAsync(ctx, Proxy, HttpMethod.Get, LicenseSitePath, null, ct);
            return await WithLocalStateAsync(result, sites, remote, ct);
        }).Produces<FirmAddressResponse>();

        group.MapGet("/check", (
                string slug,
                HttpContext ctx,
                CancellationToken ct)
            => LicenseServerProxy.SendAsync(
                ctx,
                Proxy,
                HttpMethod.Get,
                $"/api/v1/device/site/check?slug={Uri.EscapeDataString(slug ?? string.Empty)}",
                null,
                ct)).Produces<FirmAddressCheckResponse>();

        group.MapPut("", async (
            FirmAddressAssignRequest body,
            HttpContext ctx,
            SiteAddressStore sites,
            BridgeRemoteResolver remote,
            CancellationToken ct) =>
        {
            // A missing body still sends an object whose slug is null, so the license server
            // decides how to reject it.
            var result = await LicenseServerProxy.SendAsync(ctx, Proxy, HttpMethod.Put, LicenseSitePath,
                new { slug = body?.Slug }, ct, AssignTimeout);
            return await WithLocalStateAsync(result, sites, remote, ct);
        }).Produces<FirmAddressResponse>();

        return app;
    }

    /// <summary>
    /// Başarılı (200, nesne gövdeli) yanıta yerel slug'ı ve tünel durumunu ekler; diğer yanıtlar
    /// olduğu gibi döner.
    /// </summary>
    private static async Task<IResult> WithLocalStateAsync(
        IResult result,
        SiteAddressStore sites,
        BridgeRemoteResolver remote,
        CancellationToken ct)
    {
        // Only a JsonProxyResult with status 200 and a JSON object body gets merged. Error
        // statuses, arrays, scalars and any other IResult are returned unchanged.
        if (result is not JsonProxyResult ok || ok.StatusCode != StatusCodes.Status200OK
            || ok.Body.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        // The guard above ensures Body is an object, so Create does not return null here. Any
        // "localSlug" or "tunnelActive" the server sent is overwritten below.
        var merged = JsonObject.Create(ok.Body)!;
        // Null when no address is stored, so the client can compare the local slug with the
        // server's.
        merged["localSlug"] = sites.Current?.Slug;
        merged["tunnelActive"] = await remote.IsTunnelActiveAsync(ct);
        // Turns the merged object back into an element and keeps the original 200 status.
        return new JsonProxyResult(ok.StatusCode, JsonSerializer.SerializeToElement(merged));
    }

    private static IResult DailySuperAdminRequired() => Results.Json(
        new { error = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
              code = "DAILY_SUPER_ADMIN_REQUIRED" },
        statusCode: StatusCodes.Status403Forbidden);
}
