/*
 * Carries the optional inputs of a price campaign preview, including a campaign id to leave out.
 */
namespace Drabeno.LocalCore.Catalog.Campaigns;

public sealed record PriceCampaignPreviewRequest(
    string? BranchId,
    string? Kind,
    long? Value,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    IReadOnlyList<PriceCampaignItemRequest>? Items,
    string? ExcludeCampaignId);
