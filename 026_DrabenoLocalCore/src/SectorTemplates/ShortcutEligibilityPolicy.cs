namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Sektör Paketi import/önizleme kuralı: barkodu ve PLU numarası olmayan ürün
/// hazır MENU kısayolu adayıdır. Boş veya yalnız boşluktan oluşan değerler de
/// "yok" sayılır.
/// </summary>
public static class ShortcutEligibilityPolicy
{
    /// <summary>True → ürünün ne barkodu ne PLU numarası var; kısayol adayı.
    /// False → ürün barkod veya PLU ile satılabildiği için kısayol adayı değil.</summary>
    public static bool IsEligible(string? barcode, string? pluNumber)
    {
        // Boş/whitespace da "barkodsuz" sayılır.
        var hasBarcode = !string.IsNullOrWhiteSpace(barcode);
        var hasPlu = !string.IsNullOrWhiteSpace(pluNumber);
        // Eligible only when both values are absent. For example, barcode "  " with PLU null gives
        // true, and barcode set with PLU "" gives false.
        return !hasBarcode && !hasPlu;
    }
}
