/*
 * Result records from the sold-out service, giving the product's new state, optional end time,
 * unmapped platforms and per-provider outcomes.
 */
namespace Drabeno.LocalCore.Catalog;

public sealed record SoldOutResult(
    string ProductId,
    bool SoldOut,
    DateTimeOffset? Until,
    IReadOnlyList<string> Platforms,
    IReadOnlyList<string> UnmappedPlatforms,
    IReadOnlyList<SoldOutPlatformResult> PlatformResults);

public sealed record SoldOutPlatformResult(string ProviderCode, string Status, string? Message = null);
