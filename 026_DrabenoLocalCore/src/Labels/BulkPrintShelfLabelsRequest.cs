namespace Drabeno.LocalCore.Labels;

/// <summary>Toplu raf yazdırma isteği — POST /backoffice/shelf-label-status/bulk-print body'si.</summary>
public sealed record BulkPrintShelfLabelsRequest(
    IReadOnlyList<string> ProductIds,
    string TemplateId,
    string PrinterProfileId,
    string PrinterKind = "LABEL");
