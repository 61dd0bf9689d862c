/*
 * Immutable input for creating an ingredient, with both stock amounts defaulting to zero and the
 * barcode to null.
 */
namespace Drabeno.LocalCore.Restaurant.Recipes;

public sealed record CreateIngredientRequest(
    string Name,
    string Unit,
    long PurchasePrice,
    int VatRateBp,
    long CriticalStock = 0,
    long OpeningStock = 0,
    string? Barcode = null);
