namespace Drabeno.LocalCore.Catalog.Campaigns;

/// <summary>Campaign pricing flag of the tenant plus the count of campaigns that block turning it off.</summary>
public sealed record PriceCampaignSettingsResponse(bool Enabled, int BlockingCount);
