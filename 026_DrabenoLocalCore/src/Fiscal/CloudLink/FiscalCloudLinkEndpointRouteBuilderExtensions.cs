/*
 * Maps the Cloud Link HTTP API under the configured path base, and every response is wrapped in a
 * CloudLinkEnvelope whose instance is the request path. Activation authenticates itself: it
 * resolves the device from the route deviceId plus the X-ApiKey header, optionally checks the VKN,
 * then marks the profile row CloudActivated in the database. Every other route runs behind
 * CloudLinkApiKeyFilter, which resolves the device and stores its row under ProfileItemKey.
 * Handlers read that row from HttpContext.Items and pass it to the order or sale services, so the
 * filter must run before each handler.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Fiscal.CloudLink;

/// <summary>
/// Fiskal Cloud Link API uç noktalarını bağlar.
/// </summary>
public static class FiscalCloudLinkEndpointRouteBuilderExtensions
{
    /// <summary>Cihaz satırını filtre → aksiyon arasında taşıyan HttpContext.Items anahtarı.</summary>
    public const string ProfileItemKey = "CloudLink.Profile";

    public static IEndpointRouteBuilder MapFiscalCloudLinkEndpoints(this IEndpointRouteBuilder app, CloudLinkOptions options)
    {
        // AllowAnonymous skips ASP.NET authorization for the whole group, so device checks rest
        // only on the endpoint filter or on ActivateAsync's own resolution.
        var group = app.MapGroup(options.PathBase).AllowAnonymous();

        // /devices/{deviceId} aktivasyon kullanır; filtresiz, X-ApiKey aksiyon içinde deviceId ile ayrı doğrulanır.
        group.MapPost("/devices/{deviceId}", ActivateAsync);

        // The filter returns an UNAUTHORIZED envelope, without calling the handler, when no device
        // matches the X-ApiKey header.
        group.MapGet("/orders", ListOrdersAsync).AddEndpointFilter<CloudLinkApiKeyFilter>();
        group.MapGet("/orders/{orderId}", GetOrderAsync).AddEndpointFilter<CloudLinkApiKeyFilter>();
        group.MapPost("/sales", RecordSaleAsync).AddEndpointFilter<CloudLinkApiKeyFilter>();
        group.MapPost("/orders/{orderId}/result", OrderResultAsync).AddEndpointFilter<CloudLinkApiKeyFilter>();
        group.MapPost("/reports/dailyZ", DailyZAsync).AddEndpointFilter<CloudLinkApiKeyFilter>();
        group.MapPost("/discount", DiscountAsync).AddEndpointFilter<CloudLinkApiKeyFilter>();

        return app;
    }

    private static async Task<IResult> RecordSaleAsync(
        CloudLinkSaleRequest body, HttpContext http, CloudLinkSaleService sales, TimeProvider clock, CancellationToken ct)
    {
        // This lookup works only because the route was mapped with CloudLinkApiKeyFilter, which
        // puts the resolved row into Items before the handler runs.
        var profile = (FiscalDeviceProfileRow)http.Items[ProfileItemKey]!;
        var now = clock.GetUtcNow();

        // Missing bodies and empty order ids are rejected here, before the sale service sees them.
        if (body is null || string.IsNullOrEmpty(body.OrderId))
            return CloudLinkEnvelope.Error("BAD_REQUEST", "Geçersiz istek", "Satış gövdesi veya orderId eksik.", now, "/sales");

        var result = await sales.RecordSaleAsync(profile, body.OrderId, body, now, ct);

        // Recorded, AlreadyRecorded and Cancelled all produce the same success shape with a
        // confirmation code, so a repeated submission is not reported as an error. Any outcome not
        // listed falls to INTERNAL_SERVER_ERROR. A non-null Detail replaces the default message.
        return result.Outcome switch
        {
            CloudLinkSaleService.Outcome.Recorded or CloudLinkSaleService.Outcome.AlreadyRecorded or CloudLinkSaleService.Outcome.Cancelled =>
                CloudLinkEnvelope.Success(new { confirmationCode = result.ConfirmationCode }, now, "/sales"),
            CloudLinkSaleService.Outcome.OrderNotFound =>
                CloudLinkEnvelope.Error("ERR_NO_ORDER", "Sipariş yok", "Sipariş numarasına ait açık sipariş bulunamadı.", now, "/sales"),
            CloudLinkSaleService.Outcome.AmountMismatch =>
                CloudLinkEnvelope.Error("AMOUNT_MISMATCH", "Tutar uyuşmuyor", result.Detail ?? "Belge toplamı sipariş toplamıyla uyuşmuyor.", now, "/sales"),
            _ =>
                CloudLinkEnvelope.Error("INTERNAL_SERVER_ERROR", "Belge kaydedilemedi", result.Detail ?? "Satış kaydedilemedi.", now, "/sales"),
        };
    }

    private static IResult OrderResultAsync(string orderId, HttpContext http, TimeProvider clock)
        => CloudLinkEnvelope.Success(null, clock.GetUtcNow(), $"/orders/{orderId}/result");

    private static IResult DailyZAsync(HttpContext http, TimeProvider clock)
        => CloudLinkEnvelope.Success(null, clock.GetUtcNow(), "/reports/dailyZ");

    /// <summary>
    /// Always answers with an empty discounts array, whatever the device.
    /// </summary>
    private static IResult DiscountAsync(HttpContext http, TimeProvider clock)
        => CloudLinkEnvelope.Success(new
        {
            discounts = Array.Empty<object>(),
        }, clock.GetUtcNow(), "/discount");

    private static async Task<IResult> ListOrdersAsync(
        HttpContext http, CloudLinkOrderService orders, TimeProvider clock, CancellationToken ct)
    {
        var profile = (FiscalDeviceProfileRow)http.Items[ProfileItemKey]!;
        var data = await orders.ListOpenOrdersAsync(profile, ct);
        return CloudLinkEnvelope.Success(data, clock.GetUtcNow(), "/orders");
    }

    private static async Task<IResult> GetOrderAsync(
        string orderId, HttpContext http, CloudLinkOrderService orders, TimeProvider clock, CancellationToken ct)
    {
        var profile = (FiscalDeviceProfileRow)http.Items[ProfileItemKey]!;
        var now = clock.GetUtcNow();
        // A null detail means no order matched for this device, which becomes ERR_NO_ORDER with
        // the orderId in the instance path.
        var data = await orders.GetOrderDetailAsync(profile, orderId, ct);
        return data is null
            ? CloudLinkEnvelope.Error("ERR_NO_ORDER", "Sipariş yok", "Sipariş numarasına ait sipariş bulunamadı.", now, $"/orders/{orderId}")
            : CloudLinkEnvelope.Success(data, now, $"/orders/{orderId}");
    }

    /// <summary>
    /// Aktivasyon: POST /devices/{deviceId}. Kimlik doğrulama ve VKN doğrulaması gövdede yapılır
    /// (<see cref="CloudLinkApiKeyFilter"/> uygulanmaz). Başarıda cihaz <c>CloudActivated</c> durumuna alınır.
    /// Cihaz, cihaz anahtarına bağlıysa (SoftwareId doluysa) gövdedeki VKN aynısı olmalıdır.
    /// </summary>
    private static async Task<IResult> ActivateAsync(
        string deviceId,
        CloudLinkActivationRequest? body,
        HttpRequest httpRequest,
        CloudLinkDeviceResolver resolver,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        var instance = $"/devices/{deviceId}";

        var apiKey = httpRequest.Headers["X-ApiKey"].ToString();
        // Any outcome other than Ok, or an Ok without a profile, gives the same Fail envelope, so
        // the caller cannot tell an unknown device from a wrong key.
        var resolution = await resolver.ResolveAsync(deviceId, apiKey, ct);
        if (resolution.Outcome != CloudLinkDeviceResolver.Outcome.Ok || resolution.Profile is null)
            return CloudLinkEnvelope.Fail(now, instance);

        var profile = resolution.Profile;
        // A missing body yields a null VKN. Both sides are trimmed before the ordinal comparison,
        // so SoftwareId " 123" matches CustomerVKN "123 ". With SoftwareId set and no body, the
        // check fails. With SoftwareId empty, any VKN passes.
        var vkn = body?.CustomerVKN?.Trim();

        // Cihaz bir cihaz anahtarına bağlıysa istek aynı VKN'i taşımalı (cihaz/VKN uyuşmazlığı).
        if (!string.IsNullOrEmpty(profile.SoftwareId) &&
            !string.Equals(profile.SoftwareId.Trim(), vkn, StringComparison.Ordinal))
            return CloudLinkEnvelope.Fail(now, instance);

        // The row is written only after both checks pass. Pass is returned after the update
        // completes.
        await MarkActivatedAsync(factory, profile.Id, now, ct);
        return CloudLinkEnvelope.Pass(now, instance);
    }

    private static async Task MarkActivatedAsync(IDbConnectionFactory factory, string profileId, DateTimeOffset now, CancellationToken ct)
    {
        // The using declaration disposes the connection when the method returns.
        using var conn = factory.Create();
        conn.Open();
        const string sql = """
            UPDATE fiscal_device_profiles
               SET last_health_status='CloudActivated', last_health_check_at=@Now, last_error_masked=NULL, updated_at=@Now
             WHERE id=@Id
            """;
        // now comes from GetUtcNow, so its offset is zero and the literal Z suffix is accurate.
        // The same @Now value fills both last_health_check_at and updated_at.
        await conn.ExecuteAsync(new CommandDefinition(sql, new { Id = profileId, Now = now.ToString("yyyy-MM-ddTHH:mm:ssZ") }, cancellationToken: ct));
    }
}
