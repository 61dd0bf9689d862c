/*
 * Turns a table export document into a Word .docx built in memory and returns it with a generated
 * file name and the WordprocessingML content type. RenderAsync picks one page orientation for the
 * whole document. It writes the title, a meta line and the generation time, then a heading and
 * either a table or a no-records note for each section, and ends with the page size and margins.
 * BuildTable splits the printable width across columns by weight and asks Cell for shaded, bold or
 * right-aligned cells. Heading and Text build the plain paragraphs around the tables.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WpTable = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace Drabeno.Reporting.Export;

/// <summary>
/// WORD-Export auf Basis des OpenXML-SDKs mit folgender Formatierung:
/// Rahmenlinien um die Tabelle und zwischen den Zellen, auf jeder Seite wiederholte
/// Kopfzeile der Datenblöcke, keine Zeilenumbrüche innerhalb einer Zeile
/// (CantSplit) und rechtsbündige Formatierung numerischer Zellen.
/// </summary>
public sealed class OpenXmlTableWordRenderer : IReportTableWordRenderer
{
    //! A4, 850 DXA Seitenränder rundum (≈ 1,5 cm). Die Seitenbreite ist an den Inhalt
    //! angepasst: breite Sektionen (mehr als sechs Spalten) kippen die Seite ins Querformat.
    private const int A4ShortTwips = 11906;
    private const int A4LongTwips = 16838;
    /// <summary>
    /// Used on all four sides, so the table width is the page width minus twice this: 11906 - 1700
    /// = 10206 twips in portrait, 16838 - 1700 = 15138 in landscape.
    /// </summary>
    private const int MarginTwips = 850;

    /// <inheritdoc />
    public Task<ReportExportFile> RenderAsync(TableExportDocument document, CancellationToken ct)
    {
        // Cancellation is checked here and again for each section, but not after the package has
        // been built.
        ct.ThrowIfCancellationRequested();
        //! Die volle Breite des druckbaren Bereichs steht jeder Sektion zu.
        var portrait = !document.Sections.Any(s => s.Columns.Count > 6);
        var pageWidth = portrait ? A4ShortTwips : A4LongTwips;
        var tableWidth = pageWidth - (MarginTwips * 2);
        using var stream = new MemoryStream();
        // This block must close before stream.ToArray() so the package is fully written to the
        // stream.
        using (var word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var mainPart = word.AddMainDocumentPart();
            mainPart.Document = new Document();
            var body = new Body();
            mainPart.Document.Append(body);
            // Font sizes are in half-points: 28 gives 14 pt and "18" gives 9 pt.
            body.Append(Heading(document.Title, 28));
            if (document.Meta.Count > 0)
                body.Append(Text(string.Join("   ·   ", document.Meta.Select(m => m.Label + ": " + m.Value)), "18", "555555"));
            body.Append(Text($"{document.Labels.GeneratedAt}: {ReportTime.FormatDateTime(document.GeneratedAtUtc, document.TimeZone)}", "16", "888888"));
            foreach (var section in document.Sections)
            {
                ct.ThrowIfCancellationRequested();
                if (!string.IsNullOrEmpty(section.Heading))
                    body.Append(Heading(section.Heading!, 22));
                // A section without rows gets a grey note instead of a table that would show only
                // a header.
                if (section.Rows.Count == 0)
                {
                    body.Append(Text(document.Labels.NoRecords, "18", "888888"));
                    continue;
                }

                body.Append(BuildTable(section, tableWidth));
            }
            // As the last child of the body, these properties set the page size and margins for
            // the whole document.
            body.Append(new SectionProperties(
                new PageSize { Width = (uint)pageWidth, Height = (uint)(portrait ? A4LongTwips : A4ShortTwips), Orient = portrait ? PageOrientationValues.Portrait : PageOrientationValues.Landscape },
                new PageMargin { Top = MarginTwips, Bottom = MarginTwips, Left = MarginTwips, Right = MarginTwips }));
            mainPart.Document.Save();
        }
        var fileName = ReportExportFileNaming.BuildTableReportFileName(
            document.Title, document.FromUtc, document.ToUtc, document.TimeZone, document.TerminalName, "docx");
        // All work is synchronous, so the result is wrapped in an already completed task.
        return Task.FromResult(new ReportExportFile(
            stream.ToArray(),
            fileName,
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document"));
    }

    private static WpTable BuildTable(TableExportSection section, int tableWidth)
    {
        // At least one grid column is kept, so a section without columns still gets a single empty
        // header cell.
        var columns = Math.Max(1, section.Columns.Count);
        var weights = TableColumnWidths.Weights(section, columns, 200);
        var totalWeight = weights.Select(w => (double)w).ToArray();
        var total = totalWeight.Sum();
        // Each width is truncated to whole twips, so the columns can add up to a little less than
        // tableWidth. For example, seven equal weights on 15138 give 2162 each, 15134 in total,
        // which is 4 twips short.
        var widths = totalWeight
            .Select(w => (int)(tableWidth * w / total))
            .ToArray();
        var table = new WpTable(
            new TableProperties(
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }),
                new TableWidth { Width = tableWidth.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa }),
            new TableGrid(widths.Select(w => new GridColumn { Width = w.ToString(CultureInfo.InvariantCulture) })));
        // TableHeader makes Word repeat this row at the top of every page the table spans.
        var header = new TableRow(
            new TableRowProperties(new TableHeader()));
        for (var i = 0; i < columns; i++)
        {
            // Header slots with no column name become empty cells.
            header.Append(Cell(i < section.Columns.Count ? section.Columns[i] : string.Empty,
                widths[i], bold: true, right: false, shade: true));
        }
        table.Append(header);
        foreach (var row in section.Rows)
        {
            // CantSplit keeps each data row on a single page.
            var tableRow = new TableRow(new TableRowProperties(new CantSplit()));
            for (var i = 0; i < columns; i++)
            {
                // Short rows are padded with empty cells, and values past the column count are
                // dropped.
                var cell = i < row.Count ? row[i] : string.Empty;
                var kind = TableCellClassifier.Classify(cell).Kind;
                // Every classified kind except Text, Status and Empty, such as numbers, is
                // right-aligned.
                var right = kind is not (TableCellKind.Text or TableCellKind.Status or TableCellKind.Empty);
                tableRow.Append(Cell(cell, widths[i], false, right, false));
            }
            table.Append(tableRow);
        }
        return table;
    }

    private static TableCell Cell(string text, int width, bool bold, bool right, bool shade)
    {
        // The cell width repeats the grid column width in DXA.
        var props = new TableCellProperties(new TableCellWidth { Width = width.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa });
        if (shade)
            props.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = "EDEDED" });
        var runProps = new RunProperties(new FontSize { Val = "18" });
        if (bold)
            runProps.Append(new Bold());
        var paragraphProps = new ParagraphProperties(
            new SpacingBetweenLines { Before = "20", After = "20" });
        if (right)
            paragraphProps.Append(new Justification { Val = JustificationValues.Right });
        return new TableCell(props, new Paragraph(
            paragraphProps,
            new Run(runProps, new Text(text) { Space = SpaceProcessingModeValues.Preserve })));
    }

    /// <summary>
    /// Headings are bold at the given half-point size, with 10 pt of space before and 5 pt after.
    /// </summary>
    private static Paragraph Heading(string text, int halfPoints) => new(
        new ParagraphProperties(new SpacingBetweenLines { Before = "200", After = "100" }),
        new Run(new RunProperties(new Bold(), new FontSize { Val = halfPoints.ToString(CultureInfo.InvariantCulture) }), new Text(text)));

    /// <summary>
    /// Size is a half-point string and color is a hex RGB value.
    /// </summary>
    private static Paragraph Text(string text, string size, string color) => new(
        new Run(new RunProperties(new FontSize { Val = size }, new Color { Val = color }), new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
}
