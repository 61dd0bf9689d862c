/*
 * One suggested ingredient product, with how many recipes use it.
 */
namespace Drabeno.LocalCore.Restaurant.Recipes;

public sealed record IngredientSuggestionRow(
    string ProductId,
    string Name,
    string Unit,
    int UsedInRecipeCount);
