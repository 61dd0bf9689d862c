/*
 * Exposes /license/referral routes that forward to the license server's device referral API
 * through LicenseServerProxy. The summary route passes through unchanged. The claim route requires
 * manager.approve and accepts only a trimmed code of 1 to 32 characters, which it forwards as a
 * single code field.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Cashier referral UI proxy. The summary and the claim are
/// forwarded to the license server's device referral API; no referral math is
/// stored or computed locally.
/// </summary>
public static class LicenseReferralEndpoints
{
    private static readonly LicenseProxyProfile Proxy = new(
        LoggerCategory: "LicenseReferral",
        LogLabel: "Referans",
        UnavailableCode: "REFERRAL_UNAVAILABLE",
        BadResponseCode: "REFERRAL_BAD_RESPONSE",
        NotFoundMessage: "Referans programı lisans sunucusunda henüz yok.");

    private sealed record ReferralClaimBody(string Code);

    public static void MapLicenseReferralEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/license/referral");

        group.MapGet("/summary", (HttpContext ctx, CancellationToken ct) =>
            LicenseServerProxy.SendAsync(
                ctx, Proxy, HttpMethod.Get, "/api/v1/device/referral/summary", null, ct));

        group.MapPost("/claim", async (HttpContext ctx, ReferralClaimBody body, CancellationToken ct) =>
        {
            var code = body.Code?.Trim();
            // A missing code trims to null and is rejected. "  ab  " becomes "ab" and passes. A
            // 33-character code is rejected with a 400 before any upstream call is made.
            if (string.IsNullOrEmpty(code) || code.Length > 32)
                return Results.Json(new { error = "REFERRAL_INVALID", message = "Referans kodu geçersiz." },
                    statusCode: 400);

            // Only the trimmed code is forwarded, never the raw body.
            return await LicenseServerProxy.SendAsync(
                ctx, Proxy, HttpMethod.Post, "/api/v1/device/referral/claim",
                new { code }, ct);
        }).RequireAuthorization("manager.approve");
    }
}
