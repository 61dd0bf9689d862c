using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Online;

public static class OnlineHubGatewayResolver
{
    public const string DefaultBaseUrl = "https://hub.storelink.example";

    /// <summary>İzinli Hub etki alanı; alt etki alanları da kabul edilir.</summary>
    private const string AllowedDomain = "storelink.example";

    /// <summary>
    /// Kayıtlı bağlantı varsa ondan (<c>TECHNICAL</c>), yoksa yapılandırmadan (<c>CONFIG</c>/<c>NONE</c>)
    /// gateway ayarlarını ve boot durumunu üretir.
    /// </summary>
    public static (OnlineGatewayOptions Options, OnlineHubBootState BootState) Resolve(
        IConfiguration config, OnlineHubConnection? stored, IReadOnlyList<OnlineHubBrand>? brands = null)
    {
        // Applies to both sources. It falls back to 10 when unset.
        var pollSeconds = config.GetValue("OnlineMarketplace:Gateway:PollSeconds", 10);
        // A stored connection always takes precedence over configuration and is always enabled,
        // whatever the Enabled setting says.
        if (stored != null)
        {
            // Yalnız kayıtlı bağlantının tenant/şubesine ait markalar alınır.
            brands ??= Array.Empty<OnlineHubBrand>();
            var tenantBrands = brands
                .Where(b => b.TenantId == stored.TenantId && b.BranchId == stored.BranchId)
                .ToList();
            // A stored key is sent only to an allowed address. A configured BaseUrl outside the
            // domain falls back to DefaultBaseUrl.
            var opts = new OnlineGatewayOptions(
                Enabled: true,
                BaseUrl: StoredKeyBaseUrl(config),
                StoreKey: stored.StoreKey,
                TenantId: stored.TenantId,
                BranchId: stored.BranchId,
                PollSeconds: pollSeconds,
                ExtraBrands: tenantBrands.Select(b => new OnlineHubBrandKey(b.Id, b.Name, b.StoreKey)).ToList());
            return (opts, new OnlineHubBootState(OnlineHubBootState.SourceTechnical,
                OnlineHubConnectionStore.Fingerprint(stored.StoreKey),
                OnlineHubBrandStore.Fingerprint(tenantBrands)));
        }
        // Missing settings become empty strings, never null.
        var env = new OnlineGatewayOptions(
            Enabled: config.GetValue("OnlineMarketplace:Gateway:Enabled", false),
            BaseUrl: config["OnlineMarketplace:Gateway:BaseUrl"] ?? "",
            StoreKey: config["OnlineMarketplace:Gateway:StoreKey"] ?? "",
            TenantId: config["OnlineMarketplace:Gateway:TenantId"] ?? "",
            BranchId: config["OnlineMarketplace:Gateway:BranchId"] ?? "",
            PollSeconds: pollSeconds,
            ExtraBrands: null);
        // The key is not matched against the store key pattern here; any non-blank key with
        // Enabled set counts as CONFIG.
        var active = env.Enabled && !string.IsNullOrWhiteSpace(env.StoreKey);
        return (env, active
            ? new OnlineHubBootState(OnlineHubBootState.SourceConfig, OnlineHubConnectionStore.Fingerprint(env.StoreKey), null)
            : new OnlineHubBootState(OnlineHubBootState.SourceNone, null, null));
    }

    /// <summary>Kayıtlı anahtar için Hub adresi: yapılandırmadaki BaseUrl izinliyse o (sondaki '/' atılır), değilse varsayılan.</summary>
    public static string StoredKeyBaseUrl(IConfiguration config)
    {
        var raw = config["OnlineMarketplace:Gateway:BaseUrl"];
        return IsAllowedHubBaseUrl(raw) ? raw!.TrimEnd('/') : DefaultBaseUrl;
    }

    /// <summary>
    /// Yalnız HTTPS, varsayılan port, URL'de kullanıcı bilgisi yok ve host izinli etki alanı ya da alt etki alanı.
    /// </summary>
    public static bool IsAllowedHubBaseUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo)) return false;
        if (!u.IsDefaultPort) return false; // yalnızca :443
        // Case and a trailing dot are normalised, so "HUB.storelink.example." matches. The leading
        // "." keeps "xstorelink.example" from matching.
        var host = u.IdnHost.TrimEnd('.').ToLowerInvariant();
        return host == AllowedDomain || host.EndsWith("." + AllowedDomain, StringComparison.Ordinal);
    }
}
