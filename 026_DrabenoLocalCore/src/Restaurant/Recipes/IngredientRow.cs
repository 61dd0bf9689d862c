namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// A catalog product a recipe line may reference as an ingredient, with its
/// primary barcode and the number of recipe lines that use it.
/// </summary>
public sealed record IngredientRow(
    string ProductId,
    string Name,
    string Unit,
    string ProductRole,
    bool IsSemiFinished,
    long? PurchasePriceMinor,
    int VatRateBp,
    long CriticalStock,
    long StockQuantity,
    string? PrimaryBarcode,
    int UsedInRecipeCount);
