namespace Drabeno.LocalCore.Catalog.Campaigns;

/// <summary>Kampanyanın satır sonucu.</summary>
public enum PriceCampaignItemOutcome
{
    /// <summary>
    /// Explicit numbers pin the integer value of each outcome. Add new outcomes at the end rather
    /// than renumbering.
    /// </summary>
    Skipped = 0,
    /// <summary>Değer yazıldı.</summary>
    Applied = 1,
    /// <summary>İşletildi, sonradan eski değere döndü.</summary>
    Reverted = 2,
    Conflict = 3,
}
