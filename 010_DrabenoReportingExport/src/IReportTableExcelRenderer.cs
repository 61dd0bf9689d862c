/*
 * Three parallel contracts that render the same generic table document to Excel, PDF or Word, each
 * asynchronously and cancellable, so callers can pick a format without changing the input.
 */
namespace Drabeno.Reporting.Export;

public interface IReportTableExcelRenderer { Task<ReportExportFile> RenderAsync(TableExportDocument document, CancellationToken ct); }
public interface IReportTablePdfRenderer { Task<ReportExportFile> RenderAsync(TableExportDocument document, CancellationToken ct); }
public interface IReportTableWordRenderer { Task<ReportExportFile> RenderAsync(TableExportDocument document, CancellationToken ct); }
