using Drabeno.DeviceSdk.Printing.Blocks;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Hazırlık fişi için özelleştirilebilir bölüm. Garson notu,
/// "Acil" banner'ı gibi tek-satırlık görsel uyarılar.
/// </summary>
public sealed record PreparationCustomSection(
    string Title,
    string Body,
    PrepSectionPosition Position);

/// <summary>
/// Bir hazırlık fişi / hazırlık etiketi için layout konfigürasyonu.
/// Drabeno App tarafında Fiş Düzeni > Hazırlık Fişi ve Hazırlık Etiketi
/// ayarlarından gelir.
/// </summary>
public sealed record PreparationTicketConfig(
    PrepFontSize ProductFontSize,
    bool ShowFisNo,
    bool ShowTarihSaat,
    bool ShowKasa,
    bool ShowKasiyer,
    bool ShowMasa,
    bool ShowNotes,
    bool ShowModifiers,
    string? FooterText,
    string? FooterText2,
    IReadOnlyList<PreparationCustomSection> CustomSections,
    // Mobile-driven opsiyonel header/footer overrides.
    // Title: backend "preparation_ticket_header" key'ini buraya geçirir;
    // null/empty ise DeviceReceiptRenderer 'KITCHEN' default'una düşer.
    // BoldText: true iken title + meta + body satırları bold.
    string? Title = null,
    bool BoldText = false,
    // Mobile parity (RUNTIME-PRECHECK 3.0 / 3.1):
    // Adisyon'la aynı blok pattern'i — mobil ReceiptConfig'i yansıtır.
    // Default null/false → eski call-site'lar etkilenmez (back-compat).
    ReceiptCompanyInfo? Company = null,
    ReceiptCompanyVisibility? CompanyVisibility = null,
    bool ShowLogo = false,
    // Optional explicit blok dizisi — sıra ve içerik mobilde tanımlanan
    // ReceiptComposer çıktısıyla BİREBİR aynı yansıtılır. null/empty ise
    // mevcut section-pile davranışı (geriye uyumluluk).
    IReadOnlyList<ReceiptBlock>? Blocks = null
)
{
    /// <summary>Tüm özellikler açık, otomatik bölüm yok.</summary>
    public static PreparationTicketConfig Default { get; } = new(
        PrepFontSize.Normal,
        ShowFisNo: true,
        ShowTarihSaat: true,
        ShowKasa: true,
        ShowKasiyer: true,
        ShowMasa: true,
        ShowNotes: true,
        ShowModifiers: true,
        FooterText: null,
        FooterText2: null,
        CustomSections: Array.Empty<PreparationCustomSection>());
}
