/*
 * Immutable record for one product row. Its prices, scaled stock quantity and row version are long
 * integers, and its barcode, category name, unit and last price change text may be null.
 */
namespace Drabeno.LocalCore.Patron;

public sealed record PatronProductListItem(
    string ProductId,
    string Name,
    string? PrimaryBarcode,
    string? CategoryName,
    long SalePriceMinor,
    long PurchasePriceMinor,
    long StockQuantityScaled,
    string? Unit,
    string? LastPriceChangeAt,
    long RowVersion);
