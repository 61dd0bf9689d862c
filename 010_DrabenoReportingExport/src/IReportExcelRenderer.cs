/*
 * Contract for rendering a detailed report model into an Excel export file.
 */
namespace Drabeno.Reporting.Export;

public interface IReportExcelRenderer
{
    Task<ReportExportFile> RenderAsync(DetailedReportExportModel report, CancellationToken ct);
}
