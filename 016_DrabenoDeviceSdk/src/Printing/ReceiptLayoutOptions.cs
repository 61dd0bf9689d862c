namespace Drabeno.DeviceSdk.Printing;

/// <summary>Fiş metninde hangi alanlar dahil edilsin sorusuna cevap.</summary>
/// <param name="ShowBranch">Şube</param>
/// <param name="ShowTerminal">Terminal</param>
/// <param name="ShowCashier">Kasiyer</param>
/// <param name="ShowDateTime">Tarih & saat</param>
/// <param name="ShowVatBreakdown">KDV toplamlarının ayrı ayrı gösterilmesi</param>
/// <param name="ShowLineDiscount">Satır indirimi</param>
/// <param name="ShowTotalInWords">Toplamın yazıyla fişte görünmesi</param>
/// <param name="ShowUnitPrice">Birim fiyat</param>
/// <param name="ShowLineTotal">Satır toplamı</param>
/// <param name="ShowLineNote">Satır notu</param>
/// <param name="ShowLogo">Logoyu bas</param>
/// <param name="ShowLineUnit">Birim (adet, kg, lt)</param>
/// <param name="ShowLineVatRate">Öge başına kdv oranı</param>
/// <param name="ShowLineBarcode">Öge barkodu</param>
/// <param name="BoldText">Kalın yazı</param>
public sealed record ReceiptLayoutOptions(
    bool ShowBranch        = true,
    bool ShowTerminal      = true,
    bool ShowCashier       = true,
    bool ShowDateTime      = true,
    bool ShowVatBreakdown  = true,
    bool ShowLineDiscount  = true,
    bool ShowTotalInWords  = false,
    bool ShowUnitPrice     = true,
    bool ShowLineTotal     = true,
    bool ShowLineNote      = true,
    bool ShowLogo          = true,
    bool ShowLineUnit      = true,
    bool ShowLineVatRate   = false,
    bool ShowLineBarcode   = false,
    bool BoldText          = false)
{
    /// <summary>
    /// Shared instance built from the parameter defaults, so every line detail prints except total
    /// in words, per-line VAT rate and barcode, and text is not bold. Changing a default above
    /// changes this instance and every caller that constructs options without naming that flag;
    /// adjust one setting with a with-expression on Default instead.
    /// </summary>
    public static readonly ReceiptLayoutOptions Default = new();
}
