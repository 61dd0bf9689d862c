using System;

namespace Drabeno.LocalCore.Printing;

/// <summary>Kapatılmış bir belge yazdırma işlemi istendiğinde fırlatılır; engellenen belge türünü
/// <see cref="DocumentCode"/> taşır.</summary>
public sealed class DocumentPrintDisabledException : InvalidOperationException
{
    /// <summary>
    /// DisabledResult puts this same code in its PrinterError, so both refusal paths share one
    /// identifier.
    /// </summary>
    public const string ErrorCode = "DOCUMENT_PRINT_DISABLED";

    public DocumentPrintDisabledException(string documentCode)
        : base(DocumentPrintCatalog.DisabledMessage(documentCode)) => DocumentCode = documentCode;

    public string DocumentCode { get; }
}
