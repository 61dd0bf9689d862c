
namespace Drabeno.LocalCore.Services.Catalog;

/// <summary>
/// Bir ürüne barkod eklerken/güncellerken gönderilen istek: barkod, birincil olup olmadığı,
/// paket adedi ve kaynağı.
/// </summary>
public sealed record AddProductBarcodeRequest(
    string Barcode,
    bool? IsPrimary = null,
    long? PackSize = null,
    string? Origin = null);

/// <summary>
/// Katalogda bir ürüne (veya varyantına) bağlı barkod satırı.
/// </summary>
internal sealed class CatalogBarcodeRow
{
    /// <summary>
    /// These columns start as an empty string, so an unfilled row never holds null here.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    /// <summary>
    /// Null when the barcode belongs to the product itself rather than to one of its variants.
    /// </summary>
    public string? VariantId { get; set; }
    public string Barcode { get; set; } = string.Empty;
}

/// <summary>
/// Kataloğa yazılacak ham barkod bilgisi: barkod, paket adedi ve isteğe bağlı kaynak.
/// </summary>
public readonly record struct CatalogBarcodeInput(string Barcode, long? PackSizeUnits, string? Origin = null);

/// <summary>
/// Toplu fiyat güncellemesi yarıda kaldığında fırlatılır: seçili ürünlerin bir bölümü
/// güncellendi, kalanı eski fiyatında kaldı.
/// </summary>
public sealed class BulkPricePartialException : InvalidOperationException
{
    /// <summary>
    /// The remaining count appears only in the message, so callers can read back just Updated. The
    /// inner error's message is copied into this message, and the error itself is kept as
    /// InnerException.
    /// </summary>
    public BulkPricePartialException(int updated, int remaining, Exception inner)
        : base($"Toplu fiyat yarıda kaldı: {updated} ürün güncellendi, kalan {remaining} ürün eski fiyatında. Hata: {inner.Message}", inner)
    {
        Updated = updated;
    }

    /// <summary>Hata anına kadar güncellenen ürün sayısı.</summary>
    public int Updated { get; }
}
