namespace Drabeno.LocalCore.Catalog.Campaigns;

/// <summary>
/// Bir fiyat kampanyası çalıştırmasında yapılan işlemlerin sayıları.
/// </summary>
public sealed record PriceCampaignTickResult(
    int Activated,
    int Ended,
    int Applied,
    int Reverted,
    int Conflicts)
{
    /// <summary>
    /// Sayaçlardan en az biri sıfırdan büyükse <c>true</c>.
    /// </summary>
    public bool Any => Activated + Ended + Applied + Reverted + Conflicts > 0;

    /// <summary>
    /// Shared all-zero result whose Any is false. Records compare by value, so any new all-zero
    /// result equals this one.
    /// </summary>
    public static readonly PriceCampaignTickResult Empty = new(0, 0, 0, 0, 0);
}
