namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>Fatura metnini veya görüntüsünü yapılandırılmış JSON'a çeviren yerel dil modeli.</summary>
public interface IInvoiceExtractionLlm
{
    bool Enabled { get; }
    Task<string?> StructureTextAsync(string rawText, CancellationToken ct);
    Task<string?> StructureImageAsync(byte[] imageBytes, CancellationToken ct);
}
