/*
 * Registers the bridge services in the DI container and adds BridgeClient as a hosted service. The
 * TryAdd calls leave any earlier registration of the same service type in place. The HTTP client
 * and the hosted service are added unconditionally. The named local client is the one
 * BridgeRequestForwarder creates for each forwarded call. HttpWaiterCloudProbe checks a cloud
 * live-health endpoint.
 */
using Drabeno.LocalCore.Patron;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Drabeno.LocalCore.Bridge;

/// <summary>DI kaydı: seçenekler, durum, yönlendirici, çözümleyici, yoklama, bağlayıcılar ve köprü istemcisi.</summary>
public static class BridgeServiceRegistration
{
    public static IServiceCollection AddDrabenoBridge(this IServiceCollection services)
    {
        // Options are read from IConfiguration once, when the singleton is first resolved.
        services.TryAddSingleton(sp => BridgeOptions.From(sp.GetRequiredService<IConfiguration>()));
        services.TryAddSingleton<BridgeState>();
        services.TryAddSingleton<BridgeRequestForwarder>();
        services.TryAddSingleton<BridgeRemoteResolver>();
        services.TryAddSingleton<IWaiterCloudProbe, HttpWaiterCloudProbe>();
        services.TryAddSingleton<IBridgePrimaryRegister, DatabaseHostPrimaryRegister>();
        services.TryAddSingleton<IBridgeSocketConnector, ClientWebSocketConnector>();
        // No cookies, redirects, decompression or proxy, so local responses, including redirects
        // and compressed bodies, pass through as the local endpoint produced them. Pooled
        // connections are recycled every five minutes.
        services.AddHttpClient("DrabenoBridgeLocal").ConfigurePrimaryHttpMessageHandler(static () => new SocketsHttpHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            UseProxy = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });
        services.AddHostedService<BridgeClient>();
        return services;
    }
}

/// <summary>Garson hedef yoklaması: bulut tabanında <c>/garson/api/health/live</c> ucunu dener.</summary>
public sealed class HttpWaiterCloudProbe(IHttpClientFactory factory) : IWaiterCloudProbe
{
    public Task<(bool Ok, string Detail)> ProbeAsync(string cloudBaseUrl, CancellationToken ct)
    {
        // Uses the default unnamed client with its own 15-second timeout.
        var client = factory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(15);
        return PatronInternalEndpointRouteBuilderExtensions.ProbeAsync(client,
            cloudBaseUrl.TrimEnd('/') + "/garson/api/health/live",
            ct);
    }
}
