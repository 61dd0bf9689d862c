/*
 * Immutable sale line record whose name, generic flag, unit and tax group codes, quantity and
 * three price amounts are all required, with equality by value.
 */
namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

public sealed record PavoSaleItem(
    string Name,
    bool IsGeneric,
    string UnitCode,
    string TaxGroupCode,
    decimal ItemQuantity,
    decimal UnitPriceAmount,
    decimal GrossPriceAmount,
    decimal TotalPriceAmount);
