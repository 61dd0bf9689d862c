/*
 * Recipe component input: product id, quantity, unit, and WasteBp defaulting to 0.
 */
namespace Drabeno.LocalCore.Restaurant.Recipes;

public sealed record RecipeItemInput(string ComponentProductId, long Quantity, string Unit, int WasteBp = 0);
