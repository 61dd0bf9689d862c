/*
 * Builds an A4 PDF account statement from a CariStatementDocument with QuestPDF and returns it as
 * bytes, with a file name and the application/pdf content type. Render sets up the page, header
 * and footer, then stacks the parties box, the four summary boxes, the movements table and the
 * closing block. Each of these is drawn by a static helper that reads only the document and its
 * Labels. Amounts arrive as long minor units and are formatted by CariStatementFormat, and
 * timestamps go through ReportTime with the document's time zone.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Drabeno.Reporting.Export;

/// <summary>
/// QuestPDF ile cari hesap ekstresi.
/// </summary>
public sealed class QuestPdfCariStatementRenderer : ICariStatementPdfRenderer
{
    /// <summary>
    /// These colours are shared by every helper, and BalanceColor picks DebtRed or CreditGreen from
    /// the sign of a balance.
    /// </summary>
    private static readonly string Navy = "#0B2545";
    private static readonly string Muted = Colors.Grey.Darken1;
    private static readonly string DebtRed = "#B42318";
    private static readonly string CreditGreen = "#067647";

    /// <summary>
    /// The static constructor sets QuestPDF's global license setting once, before this type is
    /// first used, so it is in place before any document is generated.
    /// </summary>
    static QuestPdfCariStatementRenderer() => QuestPDF.Settings.License = LicenseType.Professional;

    public ReportExportFile Render(CariStatementDocument document, CancellationToken ct)
    {
        // Checked up front so a request that is already cancelled skips layout and PDF generation
        // entirely.
        ct.ThrowIfCancellationRequested();
        var labels = document.Labels;
        // Formatted once and passed to both the header and the footer, so the two printed
        // timestamps always match.
        var generated = ReportTime.FormatDateTime(document.GeneratedAtUtc, document.TimeZone);

        var pdf = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(32);
                page.DefaultTextStyle(x => x.FontFamily("Lato").FontSize(9).FontColor(Colors.Grey.Darken4));

                page.Header().Element(header => RenderHeader(header, document, generated));

                page.Content().PaddingVertical(10).Column(column =>
                {
                    column.Spacing(12);
                    column.Item().Element(c => RenderParties(c, document));
                    column.Item().Element(c => RenderSummary(c, document));
                    column.Item().Element(c => RenderMovements(c, document, ct));
                    column.Item().Element(c => RenderClosing(c, document));
                });

                // The footer repeats on every page, with the generation time on the left and a
                // page counter on the right that QuestPDF fills in during generation.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text(labels.GeneratedAt + ": " + generated)
                        .FontSize(8).FontColor(Colors.Grey.Medium);
                    row.RelativeItem().AlignRight().Text(text =>
                    {
                        text.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Grey.Medium));
                        text.Span(labels.Page + " ");
                        text.CurrentPageNumber();
                        text.Span(" / ");
                        text.TotalPages();
                    });
                });
            });
        });

        // GeneratePdf runs the layout lambdas above, so the per-row cancellation checks in
        // RenderMovements fire during this call; the bytes are copied out with ToArray before the
        // stream is disposed.
        using var stream = new MemoryStream();
        pdf.GeneratePdf(stream);
        return new ReportExportFile(stream.ToArray(), CariStatementFormat.FileName(document, "pdf"), "application/pdf");
    }

    private static void RenderHeader(IContainer container, CariStatementDocument document, string generated)
    {
        var labels = document.Labels;
        var business = document.Business;
        container.Column(column =>
        {
            column.Item().Row(row =>
            {
                row.RelativeItem().Column(left =>
                {
                    left.Item().Text(business.Name).FontSize(15).Bold().FontColor(Navy);
                    // The branch line is shown only when it is non-blank and differs from the
                    // business name, so the same name is not printed twice.
                    if (!string.IsNullOrWhiteSpace(document.BranchName) && document.BranchName != business.Name)
                    {
                        left.Item().Text(document.BranchName).FontColor(Muted);
                    }
                    // The business block passes includeCode false, so its Code is never printed;
                    // the customer box passes true.
                    foreach (var line in PartyLines(business, document.Labels, includeCode: false))
                    {
                        left.Item().Text(line).FontSize(8).FontColor(Muted);
                    }
                });
                // The fixed 200-point right column keeps the title and period right-aligned
                // however long the business name is.
                row.ConstantItem(200).AlignRight().Column(right =>
                {
                    right.Item().AlignRight().Text(labels.Title).FontSize(14).Bold().FontColor(Navy);
                    right.Item().AlignRight().Text(labels.Period + ": " + document.PeriodText).FontColor(Muted);
                    right.Item().AlignRight().Text(labels.GeneratedAt + ": " + generated)
                        .FontSize(8).FontColor(Muted);
                });
            });
            column.Item().PaddingTop(8).LineHorizontal(1.2f).LineColor(Navy);
        });
    }

    private static void RenderParties(IContainer container, CariStatementDocument document)
    {
        var labels = document.Labels;
        var customer = document.Customer;
        container.Border(1).BorderColor(Colors.Grey.Lighten1).Padding(8).Column(column =>
        {
            column.Item().Text(labels.CustomerHeading).FontSize(8).FontColor(Muted);
            column.Item().Text(customer.Name).FontSize(11).SemiBold();
            foreach (var line in PartyLines(customer, labels, includeCode: true))
            {
                column.Item().Text(line).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
            }
        });
    }

    /// <summary>
    /// Yields optional detail lines in a fixed order: code, tax info, phone, then address, skipping
    /// any that are null or whitespace. Only the address has no label prefix. For example, a party
    /// with only Phone "555" and includeCode false yields the single line labels.Phone + ": 555".
    /// </summary>
    private static IEnumerable<string> PartyLines(CariStatementParty party, CariStatementLabels labels, bool includeCode)
    {
        if (includeCode && !string.IsNullOrWhiteSpace(party.Code)) yield return labels.Code + ": " + party.Code;
        if (!string.IsNullOrWhiteSpace(party.TaxInfo)) yield return labels.TaxInfo + ": " + party.TaxInfo;
        if (!string.IsNullOrWhiteSpace(party.Phone)) yield return labels.Phone + ": " + party.Phone;
        if (!string.IsNullOrWhiteSpace(party.Address)) yield return party.Address;
    }

    private static void RenderSummary(IContainer container, CariStatementDocument document)
    {
        var labels = document.Labels;
        container.Row(row =>
        {
            row.Spacing(8);
            // Opening and closing use Balance and a colour chosen by sign, while the two period
            // totals use Money and stay neutral dark grey.
            SummaryBox(row.RelativeItem(), labels.Opening, CariStatementFormat.Balance(document.OpeningMinor, labels), BalanceColor(document.OpeningMinor));
            SummaryBox(row.RelativeItem(), labels.PeriodBorc, CariStatementFormat.Money(document.TotalBorcMinor), Colors.Grey.Darken4);
            SummaryBox(row.RelativeItem(), labels.PeriodAlacak, CariStatementFormat.Money(document.TotalAlacakMinor), Colors.Grey.Darken4);
            SummaryBox(row.RelativeItem(), labels.Closing, CariStatementFormat.Balance(document.ClosingMinor, labels), BalanceColor(document.ClosingMinor));
        });
    }

    private static void SummaryBox(IContainer container, string label, string value, string color)
    {
        container.Background(Colors.Grey.Lighten4).Padding(7).Column(column =>
        {
            column.Item().Text(label.ToUpper(CultureInfo.GetCultureInfo("tr-TR"))).FontSize(7).FontColor(Muted).SemiBold();
            column.Item().PaddingTop(2).Text(value).FontSize(11).Bold().FontColor(color);
        });
    }

    /// <summary>
    /// A positive balance gives DebtRed, a negative one gives CreditGreen, and zero gives grey. For
    /// example, 1500 is red and -1500 is green. The cast gives all three branches the same string
    /// type.
    /// </summary>
    private static string BalanceColor(long minor) => minor > 0 ? DebtRed : minor < 0 ? CreditGreen : (string)Colors.Grey.Darken1;

    private static void RenderMovements(IContainer container, CariStatementDocument document, CancellationToken ct)
    {
        var labels = document.Labels;
        container.Column(column =>
        {
            if (document.OmittedRowCount > 0)
            {
                // The notice appears only when rows were left out, and the count is passed as
                // format argument 0 using invariant culture.
                column.Item().PaddingBottom(4).Text(string.Format(CultureInfo.InvariantCulture, labels.OmittedFormat, document.OmittedRowCount))
                    .FontSize(8).Italic().FontColor(Muted);
            }

            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Five columns: a fixed 82-point date column, a description column four parts
                    // wide, borc and alacak at 1.4 parts each, and a running balance at 1.7.
                    columns.ConstantColumn(82);
                    columns.RelativeColumn(4);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(1.7f);
                });

                // QuestPDF repeats a table header on each page the table spans.
                table.Header(header =>
                {
                    header.Cell().Element(HeaderCell).Text(labels.Date).SemiBold();
                    header.Cell().Element(HeaderCell).Text(labels.Description).SemiBold();
                    header.Cell().Element(HeaderCell).AlignRight().Text(labels.Borc).SemiBold();
                    header.Cell().Element(HeaderCell).AlignRight().Text(labels.Alacak).SemiBold();
                    header.Cell().Element(HeaderCell).AlignRight().Text(labels.Balance).SemiBold();
                });

                // The opening row spans the first four columns and puts its balance in the fifth,
                // so it fills exactly one table row.
                table.Cell().ColumnSpan(4).Element(c => BodyCell(c, false)).Text(labels.Opening).Italic().FontColor(Muted);
                table.Cell().Element(c => BodyCell(c, false)).AlignRight().Text(CariStatementFormat.Balance(document.OpeningMinor, labels)).FontColor(Muted);

                var index = 0;
                foreach (var row in document.Rows)
                {
                    ct.ThrowIfCancellationRequested();
                    // The post-increment shades every second movement row: index 0 is white and
                    // index 1 is striped. The opening row is always unshaded.
                    var zebra = index++ % 2 == 1;
                    var at = ReportTime.FormatDateTime(row.At, document.TimeZone);
                    // Cancelled rows keep their amounts but are greyed and get labels.Cancelled
                    // appended in parentheses.
                    var description = row.Cancelled ? row.Description + " (" + labels.Cancelled + ")" : row.Description;
                    var muted = row.Cancelled ? Colors.Grey.Medium : Colors.Grey.Darken4;

                    table.Cell().Element(c => BodyCell(c, zebra)).Text(at).FontColor(muted);
                    table.Cell().Element(c => BodyCell(c, zebra)).Text(description).FontColor(muted);
                    // A zero amount prints as an empty cell, so each row shows only the side that
                    // carries a value.
                    table.Cell().Element(c => BodyCell(c, zebra)).AlignRight().Text(row.BorcMinor == 0 ? "" : CariStatementFormat.Money(row.BorcMinor)).FontColor(muted);
                    table.Cell().Element(c => BodyCell(c, zebra)).AlignRight().Text(row.AlacakMinor == 0 ? "" : CariStatementFormat.Money(row.AlacakMinor)).FontColor(muted);
                    // The running balance comes from each row's BalanceMinor as supplied; nothing
                    // is summed here.
                    table.Cell().Element(c => BodyCell(c, zebra)).AlignRight().Text(CariStatementFormat.Balance(row.BalanceMinor, labels)).SemiBold().FontColor(muted);
                }
            });

            // The table with its header and opening row is still drawn when there are no rows, and
            // NoRecords is added beneath it.
            if (document.Rows.Count == 0)
            {
                column.Item().PaddingTop(6).Text(labels.NoRecords).Italic().FontColor(Muted);
            }
        });
    }

    private static void RenderClosing(IContainer container, CariStatementDocument document)
    {
        var labels = document.Labels;
        // ShowEntire keeps the closing total, note and signatures together, moving the block to
        // the next page instead of splitting it.
        container.ShowEntire().Column(column =>
        {
            column.Item().AlignRight().Background(Colors.Grey.Lighten4).Padding(8).Row(row =>
            {
                row.AutoItem().Text(labels.Closing + ":  ").SemiBold();
                // Uses the same sign-based colour as the closing summary box, but formats the
                // value with BalanceWithState.
                row.AutoItem().Text(CariStatementFormat.BalanceWithState(document.ClosingMinor, labels)).Bold().FontColor(BalanceColor(document.ClosingMinor));
            });

            column.Item().PaddingTop(10).Text(labels.Note).FontSize(8).FontColor(Muted);

            column.Item().PaddingTop(28).Row(row =>
            {
                row.Spacing(40);
                SignatureBox(row.RelativeItem(), labels.BusinessSignature);
                SignatureBox(row.RelativeItem(), labels.CustomerSignature);
            });
        });
    }

    private static void SignatureBox(IContainer container, string label)
    {
        container.Column(column =>
        {
            // A blank 36-point space sits above the line to leave room for a handwritten
            // signature.
            column.Item().Height(36);
            column.Item().LineHorizontal(0.8f).LineColor(Colors.Grey.Medium);
            column.Item().PaddingTop(3).AlignCenter().Text(label).FontSize(8).FontColor(Muted);
        });
    }

    /// <summary>
    /// Header cells get a darker grey background and a medium-grey bottom border, while BodyCell
    /// alternates a very light grey with white for zebra rows.
    /// </summary>
    private static IContainer HeaderCell(IContainer container) =>
        container.Background(Colors.Grey.Lighten3).BorderBottom(1).BorderColor(Colors.Grey.Medium)
            .PaddingVertical(4).PaddingHorizontal(5);

    private static IContainer BodyCell(IContainer container, bool zebra) =>
        container.Background(zebra ? Colors.Grey.Lighten5 : Colors.White).BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
            .PaddingVertical(3).PaddingHorizontal(5);
}
