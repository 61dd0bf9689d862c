/*
 * Contract for rendering a detailed report model into a PDF export file.
 */
namespace Drabeno.Reporting.Export;

public interface IReportPdfRenderer
{
    Task<ReportExportFile> RenderAsync(DetailedReportExportModel report, CancellationToken ct);
}
