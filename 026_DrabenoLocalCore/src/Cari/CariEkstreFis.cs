/*
 * Turns a customer statement document into the parts of a printable report ticket: a title,
 * key–value meta lines, three sections and footer labels. Meta holds the customer name, then the
 * code and phone only when they are not blank, then the period. The sections always come in a
 * fixed order: opening totals, one row per movement, and the closing balance.
 */
using Drabeno.DeviceSdk.Printing;
using Drabeno.Reporting.Export;

namespace Drabeno.LocalCore.Cari;

internal static class CariEkstreFis
{
    public static (string Title,
        IReadOnlyList<ReportTicketMeta>? Meta,
        IReadOnlyList<ReportTicketSection>? Sections,
        ReportTicketLabels Labels) Build(CariStatementDocument document)
    {
        CariStatementLabels l = document.Labels;
        CariStatementParty party = document.Customer;

        var meta = new List<ReportTicketMeta>
        {
            new(l.CustomerHeading, party.Name),
        };
        if (!string.IsNullOrWhiteSpace(party.Code)) meta.Add(new(l.Code, party.Code!));
        if (!string.IsNullOrWhiteSpace(party.Phone)) meta.Add(new(l.Phone, party.Phone!));
        // The en dash in the period text is replaced with a plain hyphen before printing.
        meta.Add(new(l.Period, document.PeriodText.Replace('–', '-')));

        // Two columns with no headings: the opening balance, then the period's debit and credit
        // totals.
        var opening = new ReportTicketSection(
            null,
            new[] { "", "" },
            new IReadOnlyList<string>[]
            {
                new[] { l.Opening, CariStatementFormat.Balance(document.OpeningMinor, l) },
                new[] { l.PeriodBorc, CariStatementFormat.Money(document.TotalBorcMinor) },
                new[] { l.PeriodAlacak, CariStatementFormat.Money(document.TotalAlacakMinor) },
            });

        var movements = document.Rows
            .Select(row =>
            {
                // Each timestamp is shifted into the document's time zone and formatted with the
                // invariant culture, so the output does not depend on the machine's locale.
                var at = ReportTime.ToLocal(row.At, document.TimeZone)
                    .ToString("dd.MM.yy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                // Cancelled rows are still printed, with the cancelled label added in parentheses.
                var description = row.Cancelled ? $"{row.Description} ({l.Cancelled})" : row.Description;
                return (IReadOnlyList<string>)new[]
                {
                    $"{at} {description}",
                    CariStatementFormat.Movement(row, l),
                    CariStatementFormat.Balance(row.BalanceMinor, l),
                };
            })
            .ToList();
        // When rows were left out, their count fills the placeholder in the format label, e.g. 3
        // goes into {0}. With a count of zero the section gets no note.
        string? omitted = document.OmittedRowCount > 0
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                l.OmittedFormat, document.OmittedRowCount)
            : null;
        var section = new ReportTicketSection(
            omitted,
            new[] { "", l.Amount, l.Balance },
            movements);

        var closing = new ReportTicketSection(
            null,
            new[] { "", "" },
            new IReadOnlyList<string>[]
            {
                new[] { l.Closing, CariStatementFormat.BalanceWithState(document.ClosingMinor, l) },
            });

        var labels = new ReportTicketLabels(l.GeneratedAt, l.NoRecords, l.Cashier);
        return (l.Title, meta, new[] { opening, section, closing }, labels);
    }
}
