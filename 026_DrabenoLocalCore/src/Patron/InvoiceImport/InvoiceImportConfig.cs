/*
 * Carries a master import switch and separate XML, PDF and photo switches.
 */
namespace Drabeno.LocalCore.Patron.InvoiceImport;

public sealed record InvoiceImportConfig(
    bool Enabled,
    bool XmlEnabled,
    bool PdfEnabled,
    bool PhotoEnabled);
