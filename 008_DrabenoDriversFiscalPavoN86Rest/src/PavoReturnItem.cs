namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Represents a line item returned from a sales transaction.
/// </summary>
/// <param name="RelatedSaleItemId">Related sale item identifier.</param>
/// <param name="ReturnAmount">Returned amount.</param>
/// <param name="Name">Item name.</param>
/// <param name="ItemQuantity">Quantity.</param>
/// <param name="UnitPriceAmount">Unit price.</param>
/// <param name="GrossPriceAmount">Gross price.</param>
/// <param name="TotalPriceAmount">Total price.</param>
/// <param name="VATAmount">VAT amount.</param>
/// <param name="VATRate">VAT rate.</param>
/// <param name="UnitName">Unit name.</param>
/// <param name="TaxGroupId">Tax group identifier.</param>
/// <param name="IsGeneric">Generic item flag.</param>
public sealed record PavoReturnItem(
    long RelatedSaleItemId,
    decimal ReturnAmount,
    string Name,
    decimal ItemQuantity,
    decimal UnitPriceAmount,
    decimal GrossPriceAmount,
    decimal TotalPriceAmount,
    decimal VATAmount,
    decimal VATRate,
    string UnitName,
    int TaxGroupId,
    bool IsGeneric);
