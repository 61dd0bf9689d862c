/*
 * Holds the input bytes of an invoice and the fields read from it: header values kept as nullable
 * strings, the KDV total as a long, and a list of item lines with long amounts.
 */
namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>Ayrıştırılacak fatura içeriği (dosya baytları, içerik türü, dosya adı).</summary>
public sealed record InvoiceSource(byte[] Content, string? ContentType, string? FileName);

public sealed class InvoiceExtractionResult
{
    public string? SupplierName { get; set; }
    public string? SupplierTaxId { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? InvoiceDate { get; set; }
    public string? CurrencyCode { get; set; }
    public long TotalKdvMinor { get; set; }
    /// <summary>
    /// Starts as an empty list, so a result with no extracted lines can be enumerated without a
    /// null check.
    /// </summary>
    public List<ExtractedLine> Lines { get; set; } = [];
}

public sealed class ExtractedLine
{
    public string RawName { get; set; } = "";
    public long QuantityScaled { get; set; }
    public string? UnitRaw { get; set; }
    public long UnitPriceMinor { get; set; }
    public long LineTotalMinor { get; set; }
    public int KdvRate { get; set; }
}
