/*
 * Contract for rendering a detailed report model into a Word export file.
 */
namespace Drabeno.Reporting.Export;

public interface IReportWordRenderer
{
    Task<ReportExportFile> RenderAsync(DetailedReportExportModel report, CancellationToken ct);
}
