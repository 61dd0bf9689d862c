/*
 * Immutable data for one receipt line item, with an optional variant name and note.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

public sealed record ReceiptLine(
    string ProductName,
    string? Barcode,
    QuantityScaled Quantity,
    string Unit,
    MoneyMinor UnitPrice,
    MoneyMinor DiscountAmount,
    VatRateBp VatRate,
    MoneyMinor LineTotal,
    string? VariantName = null,
    string? Note = null);
