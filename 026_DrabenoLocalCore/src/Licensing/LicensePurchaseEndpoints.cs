/*
 * Exposes device-side routes under /license/purchase and forwards each one to the license server's
 * device purchase API through LicenseServerProxy, using the shared purchase profile. The offers
 * and history routes pass through without checks. The start route first validates and normalises
 * the body and requires the manager.approve policy. The status route forwards the poll, and when
 * the server reports fulfilled it refreshes the local lease and clears the policy cache. That
 * refresh is capped per payment by a process-wide counter.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Device-side purchase proxy. The cashier UI never talks to the license
/// server directly: it calls these endpoints, which forward the
/// device-key–authenticated calls to <c>/api/v1/device/purchase</c>.
/// </summary>
public static class LicensePurchaseEndpoints
{
    /// <summary>
    /// The profile handed to every forwarded call from this class, carrying the logger category,
    /// log label and error codes the proxy uses.
    /// </summary>
    private static readonly LicenseProxyProfile Proxy = new(
        LoggerCategory: "LicensePurchase",
        LogLabel: "Satın alma",
        UnavailableCode: "PURCHASE_UNAVAILABLE",
        BadResponseCode: "PURCHASE_BAD_RESPONSE",
        NotFoundMessage: null);

    // Bound on lease refreshes a fulfilled status poll may trigger per
    // paymentId over this process's lifetime.
    internal const int MaxRefreshesPerPayment = 3;
    /// <summary>
    /// Coupon length limit, counted after trimming. The start route rejects a longer coupon with a
    /// 400, while OffersPath silently drops it, so a 65-character coupon on /offers yields the
    /// plain offers path.
    /// </summary>
    internal const int MaxCouponForwardLength = 64;

    /// <summary>
    /// Request body bound from JSON. The two expected-value fields are forwarded unchanged and stay
    /// null when the client omits them.
    /// </summary>
    private sealed record PurchaseStartBody(
        string OfferCode,
        string Email,
        string Phone,
        string? CouponCode = null,
        long? ExpectedAmountMinorUnits = null,
        int? ExpectedBonusDays = null);

    public static void MapLicensePurchaseEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/license/purchase");

        // couponCode comes from the query string and may be absent.
        group.MapGet("/offers", (HttpContext ctx, string? couponCode, CancellationToken ct) =>
            ProxyAsync(ctx, HttpMethod.Get, OffersPath(couponCode), null, ct));

        group.MapGet("/history", (HttpContext ctx, CancellationToken ct) =>
            ProxyAsync(ctx, HttpMethod.Get, "/api/v1/device/purchase/history", null, ct));

        group.MapPost("/start", async (HttpContext ctx, PurchaseStartBody body, CancellationToken ct) =>
        {
            // Only the offer code is mandatory here; blank email or phone values are forwarded as
            // null rather than rejected.
            if (string.IsNullOrWhiteSpace(body.OfferCode))
                return Results.Json(new { error = "OFFER_REQUIRED", message = "Ürün kodu gerekli." },
                    statusCode: 400);
            // The coupon is trimmed before the length check, so "  ABC  " counts as 3 characters.
            var coupon = Blank(body.CouponCode);
            if (coupon is not null && coupon.Length > MaxCouponForwardLength)
                return Results.Json(new { error = "COUPON_INVALID", message = "Kupon kodu geçersiz." },
                    statusCode: 400);

            // The forwarded payload carries trimmed values, with blank optional strings replaced
            // by null.
            var forwarded = new
            {
                offerCode = body.OfferCode.Trim(),
                email = Blank(body.Email),
                phone = Blank(body.Phone),
                couponCode = Blank(body.CouponCode),
                expectedAmountMinorUnits = body.ExpectedAmountMinorUnits,
                expectedBonusDays = body.ExpectedBonusDays
            };
            return await ProxyAsync(ctx, HttpMethod.Post, "/api/v1/device/purchase/start", forwarded, ct);
        }).RequireAuthorization("manager.approve");

        // The guid route constraint means a non-GUID segment does not match this route.
        group.MapGet("/{paymentId:guid}", async (
            Guid paymentId, HttpContext ctx,
            ILicenseRefreshService refreshService, ILicensePolicyService policy,
            CancellationToken ct) =>
        {
            var result = await ProxyAsync(ctx, HttpMethod.Get,
                $"/api/v1/device/purchase/{paymentId}", null, ct);

            // Activate ASAP: when the status poll sees `fulfilled`, refresh
            // once. The count is incremented before the call, so concurrent
            // polls for the same paymentId cannot exceed the cap.
            if (result is JsonProxyResult { StatusCode: 200 } ok
                && ok.Body.TryGetProperty("fulfilled", out var fp)
                && fp.ValueKind == JsonValueKind.True
                && RefreshedPayments.AddOrUpdate(paymentId.ToString(), 1, (_, n) => n + 1)
                   <= MaxRefreshesPerPayment)
            {
                // A refresh failure is logged and swallowed so the poll still returns the server's
                // answer. Cancellation is not caught and propagates.
                try
                {
                    await refreshService.RefreshOnceAsync(ct);
                    // Runs only after a successful refresh, so later policy checks are computed
                    // again instead of coming from the cache.
                    policy.InvalidateCache();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The logger is resolved from request services only on this failure path.
                    ctx.RequestServices.GetRequiredService<ILoggerFactory>()
                        .CreateLogger("LicensePurchase")
                        .LogWarning(ex,
                            "Satın alma sonrası lisans yenileme başarısız; heartbeat tamamlayacak.");
                }
            }
            // The proxied result is returned unchanged whether or not a refresh ran or succeeded.
            return result;
        });
    }

    /// <summary>
    /// Per-payment refresh counter keyed by the payment id string. Entries are never removed. For
    /// example, three fulfilled polls get counts 1, 2 and 3 and each one refreshes; the fourth gets
    /// 4, which exceeds MaxRefreshesPerPayment, so it is skipped.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int>
        RefreshedPayments = new();

    /// <summary>
    /// Builds the upstream offers path, adding the trimmed coupon as an escaped query value only
    /// when the coupon is present and within the limit. For example, "A B" becomes
    /// couponCode=A%20B.
    /// </summary>
    internal static string OffersPath(string? couponCode)
    {
        var coupon = Blank(couponCode);
        return coupon is not null && coupon.Length <= MaxCouponForwardLength
            ? "/api/v1/device/purchase/offers?couponCode=" + Uri.EscapeDataString(coupon)
            : "/api/v1/device/purchase/offers";
    }

    /// <summary>
    /// Maps null, empty or whitespace-only text to null and trims everything else.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Binds this class's proxy profile so each route only supplies the method, path and body.
    /// </summary>
    private static Task<IResult> ProxyAsync(
        HttpContext ctx, HttpMethod method, string path, object? body, CancellationToken ct)
        => LicenseServerProxy.SendAsync(ctx, Proxy, method, path, body, ct);
}
