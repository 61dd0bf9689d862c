/*
 * Carries the single optional flag used to update price campaign settings.
 */
namespace Drabeno.LocalCore.Catalog.Campaigns;

public sealed record UpdatePriceCampaignSettingsRequest(bool? Enabled);
