/*
 * Receipt VAT summary row for one rate: its net and VAT amounts.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

public sealed record ReceiptVatBucket(
    VatRateBp Rate,
    MoneyMinor Net,
    MoneyMinor Vat);
