/*
 * Declares immutable records for sale pricing: ProductRow carries a product's stored price, VAT
 * rate and tax mode as raw column values, ComputedLine holds one priced line with its discount,
 * net, VAT and total amounts, and ComputedSale groups those lines with sale-level totals.
 */
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

public sealed record ProductRow(
    string id,
    string name,
    string unit,
    long sale_price,
    long vat_rate_bp,
    string tax_mode,
    long is_active,
    long effective_price,
    string? category_name,   // joined from sales_categories.name; null when no cat
    string? category_id = null)  // joined from sales_categories.id; null when no cat
{
    /// <summary>
    /// Defaults give empty strings, zero amounts and no category, so IsActive is false.
    /// </summary>
    public ProductRow() : this("", "", "", 0L, 0L, "", 0L, 0L, null, null) { }

    /// <summary>
    /// Any nonzero value counts as active, not only 1.
    /// </summary>
    public bool IsActive => is_active != 0L;
}

public sealed record ComputedLine(
    string ProductId, string ProductName, QuantityScaled Quantity, string Unit,
    MoneyMinor UnitPrice, VatRateBp VatRate, string TaxMode,
    MoneyMinor DiscountAmount, MoneyMinor LineNet, MoneyMinor VatAmount, MoneyMinor LineTotal,
    string? SourceBarcode,
    string? CategoryName,
    string? CategoryId = null);   // joined from sales_categories.id

public sealed record ComputedSale(
    IReadOnlyList<ComputedLine> Lines,
    MoneyMinor SubtotalNet, MoneyMinor TotalVat, MoneyMinor TotalDiscount, MoneyMinor GrandTotal);
