namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Request for unit conversion.
/// </summary>
/// <param name="ProductId">The target product ID for conversion.</param>
/// <param name="FromUnit">The source unit to convert from.</param>
/// <param name="FromQty">The source quantity in source unit.</param>
/// <param name="ToUnit">The target unit to convert to.</param>
/// <param name="ToQty">The target quantity in target unit.</param>
public sealed record UnitConversionRequest(
    string ProductId,
    string FromUnit,
    long FromQty,
    string ToUnit,
    long ToQty
);
