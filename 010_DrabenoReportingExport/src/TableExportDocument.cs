/*
 * Generic table export input: a title, label/value meta fields, sections of column headings and
 * string rows, the generation time, the covered range and a terminal name.
 */
namespace Drabeno.Reporting.Export;

public sealed record TableExportMetaField(string Label, string Value);

public sealed record TableExportSection(string Heading, IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows);

public sealed record TableExportDocument(
    string Title,
    IReadOnlyList<TableExportMetaField> Meta,
    IReadOnlyList<TableExportSection> Sections,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    string TerminalName)
{
    /// <summary>
    /// Defaults to ReportTime.Istanbul unless set with an init.
    /// </summary>
    public TimeZoneInfo TimeZone { get; init; } = ReportTime.Istanbul;
    public TableExportLabels Labels { get; init; } = TableExportLabels.Turkish;
}

public sealed record TableExportLabels(string NoRecords, string Page, string GeneratedAt, string SheetName)
{
    /// <summary>
    /// Shared default label set, used whenever Labels is not overridden.
    /// </summary>
    public static readonly TableExportLabels Turkish = new("Kayıt bulunmuyor.", "Sayfa", "Oluşturulma", "Rapor");
}
