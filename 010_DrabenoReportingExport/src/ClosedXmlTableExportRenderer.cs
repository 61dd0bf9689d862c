/*
 * Builds a single-sheet XLSX from a table export document and returns its bytes with a generated
 * file name and the spreadsheet MIME type. RenderAsync writes the title, then meta label/value
 * pairs, then each section's heading, header row and data rows, all placed by one running row
 * index. Data cells go through WriteCell, which writes classified numbers and dates as typed
 * values with a display format and everything else as formula-guarded text. Once content is
 * written, columns are sized, freeze and filter are applied only for a lone table section, and A4
 * print settings are set before saving.
 */
using ClosedXML.Excel;

namespace Drabeno.Reporting.Export;

/// <summary>
/// ClosedXML üzerinden genel amaçlı (frozen, auto-filter, typed numeric, print-ready)
/// XLSX üretimi. Tüm rapor tablolarını ortaklaştırır: başlık + meta satırları,
/// bölümler, sayısal tipleme ve sayfa düzeni (A4, repeat-rows, sayfa numarası footer).
/// </summary>
public sealed class ClosedXmlTableExportRenderer : IReportTableExcelRenderer
{
    /// <summary>
    /// The work is synchronous and a completed task is returned; cancellation is checked only here
    /// and once per section.
    /// </summary>
    public Task<ReportExportFile> RenderAsync(TableExportDocument document, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add(SafeSheetName(document.Labels.SheetName));

        // -----------------------------------------------------------------
        // Title + meta block
        // -----------------------------------------------------------------
        var rowIndex = 1;
        var titleCell = ws.Cell(rowIndex, 1);
        titleCell.Value = document.Title;
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 14;
        // Skipping two rows leaves a blank line under the title, so meta rows start at row 3.
        rowIndex += 2;

        foreach (var meta in document.Meta)
        {
            ws.Cell(rowIndex, 1).Value = meta.Label;
            ws.Cell(rowIndex, 1).Style.Font.Bold = true;
            ws.Cell(rowIndex, 2).Value = ExcelFormulaGuard.SanitizeText(meta.Value);
            rowIndex++;
        }
        // The blank separator after meta is added only when meta rows exist.
        if (document.Meta.Count > 0) rowIndex++;

        // -----------------------------------------------------------------
        // Sections
        // -----------------------------------------------------------------
        var maxColumnCount = 1;
        int? firstHeaderRow = null;
        int? lastHeaderRow = null;

        // Counts sections with both rows and columns; with two or more such sections no header row
        // is recorded, so the sheet is neither frozen nor filtered.
        var containsTableSections = document.Sections.Count(s => s.Rows.Count > 0 && s.Columns.Count > 0);

        foreach (var section in document.Sections)
        {
            ct.ThrowIfCancellationRequested();
            // Forced to at least 1 so a section without columns still writes the first value of
            // each row.
            var colCount = Math.Max(1, section.Columns.Count);
            maxColumnCount = Math.Max(maxColumnCount, colCount);

            if (!string.IsNullOrEmpty(section.Heading))
            {
                var h = ws.Cell(rowIndex, 1);
                h.Value = section.Heading;
                h.Style.Font.Bold = true;
                h.Style.Font.FontSize = 11;
                rowIndex++;
            }

            var sectionHeaderRow = rowIndex;
            for (var c = 0; c < section.Columns.Count; c++)
            {
                var cell = ws.Cell(rowIndex, c + 1);
                cell.Value = ExcelFormulaGuard.SanitizeText(section.Columns[c]);
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(230, 230, 230);
            }
            rowIndex++;

            // An empty section keeps its header row, gets the no-records label beneath it, then
            // one blank row, and never records freeze rows.
            if (section.Rows.Count == 0)
            {
                ws.Cell(rowIndex, 1).Value = document.Labels.NoRecords;
                rowIndex += 2;
                continue;
            }

            foreach (var row in section.Rows)
            {
                for (var c = 0; c < colCount; c++)
                {
                    // Rows shorter than the column count are padded with empty cells; values
                    // beyond it are dropped.
                    var raw = c < row.Count ? row[c] : string.Empty;
                    WriteCell(ws.Cell(rowIndex, c + 1), raw);
                }
                rowIndex++;
            }

            if (containsTableSections == 1 && section.Columns.Count > 0)
            {
                firstHeaderRow = sectionHeaderRow;
                // Despite its name this holds the table's last data row: a header at row 6 with 3
                // rows gives 6 to 9.
                lastHeaderRow = rowIndex - 1;
            }

            rowIndex++; // boş ayraç
        }

        // -----------------------------------------------------------------
        // Width / freeze / filter / print setup
        // -----------------------------------------------------------------
        ws.Columns(1, Math.Max(2, maxColumnCount)).AdjustToContents();
        foreach (var col in ws.Columns(1, Math.Max(2, maxColumnCount)))
        {
            // 60 cap
            if (col.Width > 60) col.Width = 60;
        }

        if (firstHeaderRow.HasValue && lastHeaderRow.HasValue)
        {
            var headerRow = firstHeaderRow.Value;
            var lastRow = lastHeaderRow.Value;
            // Freeze, filter and repeat-row need at least one data row under the header.
            if (lastRow > headerRow)
            {
                ws.SheetView.FreezeRows(headerRow);
                // The filter spans the widest section's column count, which can be wider than this
                // table.
                ws.Range(headerRow, 1, lastRow, maxColumnCount).SetAutoFilter();
                ws.PageSetup.SetRowsToRepeatAtTop(headerRow, headerRow);
            }
        }

        ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
        // More than 6 columns switches to landscape; FitToPages(1, 0) fits one page wide with any
        // number of pages tall.
        ws.PageSetup.PageOrientation = maxColumnCount > 6 ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
        ws.PageSetup.FitToPages(1, 0);
        // Excel footer codes for the current page number and the total page count.
        ws.PageSetup.Footer.Center.AddText("&P / &N");

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);

        var fileName = ReportExportFileNaming.BuildTableReportFileName(
            document.Title, document.FromUtc, document.ToUtc, document.TimeZone,
            document.TerminalName, "xlsx");

        return Task.FromResult(new ReportExportFile(
            stream.ToArray(),
            fileName,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
    }

    private static string SafeSheetName(string name)
    {
        // Strips characters Excel forbids in sheet names, falls back to "Rapor" when nothing is
        // left, and truncates to Excel's 31-character limit.
        var trimmed = new string((name ?? string.Empty).Where(ch => ch is not ('*' or '/' or ':' or '?' or '[' or ']' or '\\')).ToArray()).Trim();
        if (trimmed.Length == 0) return "Rapor";
        return trimmed.Length > 31 ? trimmed[..31] : trimmed;
    }

    /// <summary>
    /// Hücre metnini sınıflandırır; sayı/tarih türlerini tipli değer + format ile,
    /// diğerlerini formül korumalı metin olarak yazar.
    /// </summary>
    private static void WriteCell(IXLCell cell, string text)
    {
        var classified = TableCellClassifier.Classify(text);
        switch (classified.Kind)
        {
            case TableCellKind.Money:
                cell.Value = classified.Number;
                // A value of 1234.5 shows as 1,234.50 TL.
                cell.Style.NumberFormat.Format = "#,##0.00\" TL\"";
                break;
            case TableCellKind.Percent:
                cell.Value = classified.Number;
                // The quoted % is a literal prefix, so Excel does not scale by 100: 12.5 shows as
                // %12.5.
                cell.Style.NumberFormat.Format = "\"%\"0.##";
                break;
            case TableCellKind.Quantity:
                cell.Value = classified.Number;
                // Quotes are removed from the unit so it cannot close the quoted literal early;
                // unit kg yields 0.###" kg".
                cell.Style.NumberFormat.Format = "0.###\" " + classified.Unit.Replace("\"", string.Empty, StringComparison.Ordinal) + "\"";
                break;
            case TableCellKind.Integer:
                cell.Value = classified.Number;
                cell.Style.NumberFormat.Format = "0";
                break;
            case TableCellKind.DateTime:
                cell.Value = classified.Date;
                cell.Style.NumberFormat.Format = "dd.mm.yyyy hh:mm";
                break;
            case TableCellKind.Date:
                cell.Value = classified.Date;
                cell.Style.NumberFormat.Format = "dd.mm.yyyy";
                break;
            default:
                cell.Value = ExcelFormulaGuard.SanitizeText(text);
                break;
        }
    }
}
