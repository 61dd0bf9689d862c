namespace Drabeno.LocalCore.Online.Providers;

// Central resolver for the active online-marketplace provider. Mirrors the scale
// service's DriverRegistry shape: provider-code->adapter dictionary built from the injected
// IOnlineMarketplaceProvider instances. Duplicate codes keep the last registration, matching
// DriverRegistry's BuildRegistry convention (no startup guard). Unknown codes resolve to null — the
// credentials/orders services turn that into a clear 400, and the status/capabilities paths report no
// live capability. No singleton adapter: all state lives in the injected store, so each
// resolve is a cheap dictionary lookup.
public sealed class ProviderRegistry
{
    /// <summary>
    /// Built once in the constructor; lookups and key listing share its case-insensitive comparer.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IOnlineMarketplaceProvider> _byCode;

    public ProviderRegistry(IEnumerable<IOnlineMarketplaceProvider> providers)
    {
        // Codes differing only in case collapse into one entry. The later registration wins, and
        // the key keeps the casing of the first one seen.
        _byCode = providers
            .GroupBy(p => p.ProviderCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
    }

    // Case-insensitive resolve; null for an unknown/unregistered provider code.
    public IOnlineMarketplaceProvider? Resolve(string providerCode)
        => _byCode.TryGetValue(providerCode, out var provider) ? provider : null;

    // Reports whether a provider code has a registered adapter (used by settings validation).
    public bool IsKnown(string providerCode) => _byCode.ContainsKey(providerCode);

    /// <summary>
    /// The cast holds because the dictionary's key collection implements IReadOnlyCollection. The
    /// set never changes after construction.
    /// </summary>
    public IReadOnlyCollection<string> KnownCodes => (IReadOnlyCollection<string>)_byCode.Keys;

    // Capabilities of the resolved provider, or null when the code is unknown. The status/capabilities
    // endpoints fall back to the DB-persisted capability rows when this is null.
    public ProviderCapabilities? Capabilities(string providerCode)
        => Resolve(providerCode)?.GetCapabilities();
}
