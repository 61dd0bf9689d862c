/*
 * Declares four immutable positional records for recipe headers, recipe lines, stock item data and
 * resolved component costs; they only carry data and compare by value.
 */
namespace Drabeno.LocalCore.Restaurant.Recipes;

public sealed record RecipeHeader(
    string Id, string ProductId, string Name, int Version, bool IsActive,
    long YieldQty, string YieldUnit, int PortionCount, int PrepLossBp, int CookLossBp);

public sealed record RecipeItem(
    string Id, string RecipeId, string ComponentProductId, long Quantity,
    string Unit, int WasteBp, int SortOrder);

/// <summary>
/// Bridges is typed as read-only, but the record keeps the reference it is given, so it shares the
/// caller's list.
/// </summary>
public sealed record StockItemInfo(
    string ProductId, string Name, string Unit, long PurchasePrice,
    bool IsSemiFinished, bool TrackStock,
    IReadOnlyList<UnitBridge> Bridges);

public sealed record ResolvedComponent(
    string ComponentProductId, string ComponentName, long BaseQtyScaled,
    string Unit, long UnitCostMinor, long CostMinor);
