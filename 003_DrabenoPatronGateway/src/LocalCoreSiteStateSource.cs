/*
 * Reads LocalCore's site-state endpoint and maps its JSON into SiteState. Any status other than
 * 200, or a missing body, yields a state with no base URL and every flag false.
 */
using System.Text.Json;

namespace Drabeno.PatronGateway;

/// <summary>
/// Site durumunu LocalCore'un imzalı <c>/internal/patron/site-state</c> ucundan okur. LocalCore'a
/// ulaşılamazsa ya da yanıt başarısızsa hiçbir yönlendirme yapılmayan boş durum döner.
/// </summary>
public sealed class LocalCoreSiteStateSource(LocalCoreClient localCore) : ISiteStateSource
{
    public async Task<SiteState> GetAsync(CancellationToken ct)
    {
        var result = await localCore.SendAsync(HttpMethod.Get, "/internal/patron/site-state", ct: ct);
        if (result.StatusCode != 200 || result.Body is null)
            return new SiteState(null, false, false, false, false);

        var root = result.Body.RootElement;
        // A flag counts only when the property is the JSON literal true, so "true" as a string or
        // 1 reads as false. The JSON names cloudReachable and waiterRemoteCloud map to
        // CloudOperational and WaiterCloudOnly.
        bool Flag(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        return new SiteState(
            root.TryGetProperty("baseUrl", out var url) && url.ValueKind == JsonValueKind.String ? url.GetString() : null,
            CloudOperational: Flag("cloudReachable"),
            LegacyRedirect: Flag("legacyRedirect"),
            WaiterCloudOnly: Flag("waiterRemoteCloud"),
            BridgeConnected: Flag("bridgeConnected"));
    }
}
