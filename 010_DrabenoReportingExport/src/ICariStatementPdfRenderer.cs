/*
 * Contract for turning a cari statement document into a downloadable export file, synchronously.
 */
namespace Drabeno.Reporting.Export;

public interface ICariStatementPdfRenderer
{
    ReportExportFile Render(CariStatementDocument document, CancellationToken ct);
}
