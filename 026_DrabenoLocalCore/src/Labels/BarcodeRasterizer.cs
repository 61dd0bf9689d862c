using ZXing.OneD;

namespace Drabeno.LocalCore.Labels;

/// <summary>Etiket tasarımında seçilebilen tek boyutlu barkod türleri.</summary>
public enum LabelBarcodeSymbology
{
    Ean13,
    Ean8,
    Upca,
    Code128,
    Code39,
    Itf14,
}

/// <summary>
/// Barkod içeriğini modül dizisine çevirir (true = çubuk); sessiz bölge eklenmez. Geçersiz içerik
/// (yanlış uzunluk, kontrol hanesi, desteklenmeyen karakter) <see cref="ArgumentException"/> fırlatır.
/// </summary>
public static class BarcodeRasterizer
{
    public static bool[] Encode(LabelBarcodeSymbology symbology, string content)
    {
        OneDimensionalCodeWriter writer = symbology switch
        {
            LabelBarcodeSymbology.Ean13 => new EAN13Writer(),
            LabelBarcodeSymbology.Ean8 => new EAN8Writer(),
            // UPC-A, başına 0 eklenmiş EAN-13 ile aynı çubuk dizisidir.
            LabelBarcodeSymbology.Upca => new EAN13Writer(),
            LabelBarcodeSymbology.Code128 => new Code128Writer(),
            LabelBarcodeSymbology.Code39 => new Code39Writer(),
            LabelBarcodeSymbology.Itf14 => new ITFWriter(),
            _ => throw new ArgumentOutOfRangeException(nameof(symbology)),
        };
        if (string.IsNullOrEmpty(content))
            throw new ArgumentException("Barkod içeriği boş.", nameof(content));
        // ITF-14 her zaman 14 hanedir; ITFWriter yalnız çift uzunluk ister.
        if (symbology == LabelBarcodeSymbology.Itf14 && content.Length != 14)
            throw new ArgumentException("ITF-14 barkodu 14 haneli olmalıdır.", nameof(content));
        return writer.encode(symbology == LabelBarcodeSymbology.Upca ? "0" + content : content);
    }
}
