namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>Bir fatura kaynağından (XML, PDF, fotoğraf) satırları çıkaran katman.</summary>
public interface IInvoiceExtractionProvider
{
    Task<InvoiceExtractionProviderResult> ExtractAsync(InvoiceSource source, CancellationToken ct);
}
