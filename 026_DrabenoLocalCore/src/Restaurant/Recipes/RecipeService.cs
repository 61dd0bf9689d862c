/*
 * Defines immutable record shapes for a recipe save request and for one displayed recipe component
 * line with its costs.
 */
namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Yield, portion, loss and notes are nullable and may be omitted, while Name and Items are
/// declared non-nullable.
/// </summary>
public sealed record SaveRecipeRequest(
    string Name, long? YieldQty, string? YieldUnit,
    int? PortionCount, int? PrepLossBp, int? CookLossBp,
    string? Notes, IReadOnlyList<RecipeItemInput> Items);

/// <summary>
/// As a record, two views are equal when all ten fields are equal.
/// </summary>
public sealed record RecipeItemView(
    string ComponentProductId, string ComponentName, string ComponentStockUnit,
    long Quantity, string Unit, int WasteBp, bool IsSemiFinished,
    long UnitCostMinor, long LineCostMinor, bool Convertible);
