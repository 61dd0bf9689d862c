namespace Drabeno.LocalCore.Catalog.Campaigns;

/// <summary>Create/update body; RowVersion is checked on update when given.</summary>
public sealed record PriceCampaignUpsertRequest(
    string? Name,
    string? BranchId,
    string? Kind,
    long? Value,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    string? Status,
    IReadOnlyList<PriceCampaignItemRequest>? Items,
    long? RowVersion);
