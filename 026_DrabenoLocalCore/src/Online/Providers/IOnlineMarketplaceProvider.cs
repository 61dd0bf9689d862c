namespace Drabeno.LocalCore.Online.Providers;

/// <summary>Pazaryeri sağlayıcı adaptörü: ham siparişi normalize eder, giden komutları kurar.</summary>
public interface IOnlineMarketplaceProvider
{
    string ProviderCode { get; }
    ProviderCapabilities GetCapabilities();
    NormalizedOnlineOrder Normalize(RawProviderOrder raw);
    ProviderCommand BuildAccept(OnlineOrderRow order, int prepMinutes);
    ProviderCommand BuildReject(OnlineOrderRow order, string reasonCode);
    ProviderCommand BuildCancel(OnlineOrderRow order, string reasonCode);
    ProviderCommand BuildStatusUpdate(OnlineOrderRow order, string normalizedStatus);
    ProviderCommand BuildPrepTime(OnlineOrderRow order, int minutes);
    ProviderCommand BuildItemAvailability(IReadOnlyList<string> providerItemIds, bool available, DateTimeOffset? until, string? posProductId);
    ProviderCommand BuildStoreStatus(string status, int? pauseMinutes);
}

/// <summary>Hub olay zarfını okuyabilen sağlayıcı.</summary>
public interface IHubEventProvider
{
    bool TryReadEvent(string rawJson, out HubOrderEvent? ev);
}
