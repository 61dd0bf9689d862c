using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Fiscal.CloudLink;

/// <summary>
/// Cloud Link uç noktaları için kimlik doğrulama. Cihaz, <c>X-ApiKey</c> başlığındaki
/// API anahtarıyla çözülür. Eşleşen cihaz satırı
/// filtre → aksiyon arasında <see cref="HttpContext.Items"/> ile taşınır.
/// </summary>
public sealed class CloudLinkApiKeyFilter : IEndpointFilter
{
    private readonly CloudLinkDeviceResolver _resolver;
    private readonly TimeProvider _clock;

    public CloudLinkApiKeyFilter(CloudLinkDeviceResolver resolver, TimeProvider clock)
    {
        _resolver = resolver;
        _clock = clock;
    }

    /// <summary>
    /// Runs before every Cloud Link handler except activation. Returning early here means the
    /// handler never runs.
    /// </summary>
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var now = _clock.GetUtcNow();
        // Unlike activation, the device is found by the key alone, with no deviceId to match.
        var apiKey = http.Request.Headers["X-ApiKey"].ToString();

        var profile = await _resolver.ResolveByApiKeyAsync(apiKey, http.RequestAborted);
        if (profile is null)
            return CloudLinkEnvelope.Error("UNAUTHORIZED", "Yetkisiz cihaz", "Cihaz tanınmadı veya API anahtarı geçersiz.", now, http.Request.Path);

        // Handlers cast this item back to FiscalDeviceProfileRow, so it must be set before next is
        // called.
        http.Items[FiscalCloudLinkEndpointRouteBuilderExtensions.ProfileItemKey] = profile;
        return await next(context);
    }
}
