/*
 * Immutable record for one sale line, holding its prices, VAT and tax group along with its
 * returned and still returnable quantity and amount.
 */
namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

public sealed record PavoReturnableItem(long Id, string Name, decimal ItemQuantity, decimal UnitPriceAmount, decimal GrossPriceAmount, decimal TotalPriceAmount, decimal VATAmount, decimal VATRate, string UnitName, int TaxGroupId, bool IsGeneric, decimal ConvertedTotal, decimal ReturnedQuantity, decimal ReturnedAmount, decimal ReturnableQuantity, decimal ReturnableAmount);
