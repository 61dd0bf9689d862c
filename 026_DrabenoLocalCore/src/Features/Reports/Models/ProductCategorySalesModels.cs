/*
 * Declares immutable record rows for product, category and hourly sales reports, and keeps every
 * amount and quantity as a long integer.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record ProductSalesItem(string ProductId,
    string ProductName,
    string CategoryId,
    string CategoryName,
    string UnitCode,
    long QuantityMinor,
    long QuantityScale,
    long GrossAmountMinor,
    long DiscountAmountMinor,
    long IkramAmountMinor,
    long ReturnAmountMinor,
    long NetAmountMinor,
    long VatAmountMinor);

/// <summary>
/// Quantity and scale are nullable here, unlike ProductSalesItem, so a category row can carry no
/// quantity.
/// </summary>
public sealed record CategorySalesItem(string CategoryId,
    string CategoryName,
    string UnitCode,
    long? QuantityMinor,
    long? QuantityScale,
    long GrossAmountMinor,
    long DiscountAmountMinor,
    long IkramAmountMinor,
    long ReturnAmountMinor,
    long NetAmountMinor,
    long VatAmountMinor);

public sealed record HourlySalesItem(long LocalHour,
    long ReceiptCount,
    long NetSalesMinor);
