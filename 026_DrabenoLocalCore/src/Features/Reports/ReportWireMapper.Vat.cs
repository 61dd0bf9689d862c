using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports;

internal static partial class ReportWireMapper
{
    // ---- vat_summary ("KDV Özeti") ------------------------------------------

    /// <summary>
    /// Reuses the end-of-day <c>vat_breakdown</c> row shape of <c>VatBreakdownItem</c> —
    /// no VAT math is added here.
    /// </summary>
    public static object MapVat(EndOfDayReadModel e) =>
        new
        {
            vat_breakdown = e.VatBreakdown.Select(v => new
            {
                vat_rate_basis_points = Money(v.VatRateBasisPoints),
                taxable_amount_minor = Money(v.TaxableAmountMinor),
                vat_amount_minor = Money(v.VatAmountMinor),
                gross_amount_minor = Money(v.GrossAmountMinor)
            }).ToArray()
        };
}
