using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Receipts;

/// <summary>
/// Fiş yapılandırması.
///
/// Blocks (v1.6.6): opsiyonel, esnek bölüm dizilimi. `null` ise varsayılan layout
/// aynen çizilir (geri uyum). Blok dizilimi ham JsonElement olarak tutulur ki
/// gelecekte schema değişikliği DTO'ya dokunmadan yapılabilsin.
/// </summary>
public sealed record ReceiptTemplateConfigDto(
    string? Baslik,
    string? AltBilgi,
    string? AltBilgi2,
    bool ShowLogo,
    int LogoWidthPx,
    bool ShowKasiyer,
    bool ShowSube,
    bool ShowKasa,
    bool ShowTarihSaat,
    bool ShowCari,
    bool ShowCariBakiye,
    int PaperWidth,
    string? FontDensity,
    bool ShowKdvDokumu,
    bool ShowSatirIndirimi,
    bool ShowSatirBarkod,
    bool ShowSatirNot,
    bool ShowQr,
    string? QrContent,
    bool ShowToplamYaziyla,
    ReceiptLineColumnsDto LineColumns,
    IReadOnlyList<ReceiptCustomSectionDto> CustomSections,
    string? PrepFontSize = null,
    bool ShowMasa = true,
    bool ShowFisNo = true,
    bool ShowModifiers = true,
    bool ShowFirmaAdi = true,
    bool ShowFirmaAdres = true,
    bool ShowFirmaTelefon = true,
    bool ShowFirmaVergiNo = true,
    bool ShowSatirAciklama = true,
    bool ShowSiparisNotu = true,
    /// <summary>
    /// v1.6.6 — esnek blok dizilimi. Cashier'ın dokunmatik UI'dan kurduğu
    /// JSON dizi, her eleman `{"id":"...","config":{...}}`. Null ise legacy
    /// sabit-dizilim + opsiyonel `LineColumns` kullanılır.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonElement? Blocks = null);
