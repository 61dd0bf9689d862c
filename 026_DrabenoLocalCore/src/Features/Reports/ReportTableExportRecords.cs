/*
 * Immutable records that describe a report for table export or thermal printing: each request
 * carries a title, label/value metadata and sections of string cells, plus optional label text;
 * the table request also has format, date range and terminal, the print request a printer id.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Features.Reports
{
    public sealed record ReportTableExportRequest(
        string Title,
        string Format,
        string? From,
        string? To,
        string? TerminalName,
        IReadOnlyList<ReportTableExportMeta> Meta,
        IReadOnlyList<ReportTableExportSection> Sections,
        ReportTableExportLabels? Labels = null);

    public sealed record ReportTableExportLabels(
        string NoRecords,
        string Page,
        string GeneratedAt,
        string SheetName);

    public sealed record ReportTableExportMeta(string Label, string Value);

    /// <summary>
    /// Cells are plain strings, and nothing here checks that each row's length matches Columns.
    /// </summary>
    public sealed record ReportTableExportSection(
        string? Heading,
        IReadOnlyList<string> Columns,
        IReadOnlyList<IReadOnlyList<string>> Rows);

    public sealed record ReportThermalPrintRequest(
        string Title,
        string PrinterId,
        IReadOnlyList<ReportTableExportMeta> Meta,
        IReadOnlyList<ReportTableExportSection> Sections,
        ReportThermalPrintLabels? Labels = null);

    /// <summary>
    /// Cashier defaults to null, like Labels on both requests, so callers may leave them out.
    /// </summary>
    public sealed record ReportThermalPrintLabels(
        string PrintedAt,
        string NoRecords,
        string? Cashier = null);
}
