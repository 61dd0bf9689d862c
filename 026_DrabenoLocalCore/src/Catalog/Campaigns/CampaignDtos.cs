
namespace Drabeno.LocalCore.Catalog.Campaigns;

/// <summary>
/// A price campaign plus its materialized target items (joined with product/branch names) for the
/// staff action screens (detail / apply / revert). Conflicted targets are included with their
/// conflict note so OPS can see why an item is skipped.
/// </summary>
public sealed record PriceCampaignDetailResponse(
    PriceCampaignSummary Campaign,
    IReadOnlyList<PriceCampaignItemResponse> Items);

/// <summary>One materialized target of a price campaign, with join-resolved product/branch names for the OPS view. <c>VariantId</c>/<c>VariantName</c> are nullable; null => the campaign row targets the whole product.</summary>
public sealed record PriceCampaignItemResponse(
    string Id,
    string ProductId,
    string? ProductName,
    string BranchId,
    string? BranchName,
    long? FixedPrice,
    long? CurrentPrice,
    long? PreCampaignPrice,
    long? AppliedPrice,
    DateTimeOffset? AppliedAt,
    DateTimeOffset? RevertedAt,
    DateTimeOffset? ConflictAt,
    string? ConflictNote,
    string? VariantId = null,
    string? VariantName = null);

/// <summary>"What is this device currently doing" indicator - the single active, in-window, not-location-wide campaign, if any.</summary>
public sealed record ActivePriceCampaignInfo(
    string CampaignId,
    string Name,
    string ProductId,
    string BranchId,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    long? PreCampaignPrice,
    long? AppliedPrice);
