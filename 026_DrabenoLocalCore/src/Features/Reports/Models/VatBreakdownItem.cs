/*
 * One VAT rate's taxable, VAT and gross totals in minor units.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record VatBreakdownItem(
    long VatRateBasisPoints,
    long TaxableAmountMinor,
    long VatAmountMinor,
    long GrossAmountMinor
);
