namespace Drabeno.LocalCore.Catalog.Campaigns;

/// <summary>One selected product; FixedPrice is the optional per-item campaign price.</summary>
public sealed record PriceCampaignItemRequest(string? ProductId, long? FixedPrice);
