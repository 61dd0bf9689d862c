/*
 * Defines the catalog's module keys as constants. Every value is lowercase with underscores and no
 * surrounding spaces, so `Normalize` maps input such as " QR_Menu " to a stored key. The resolver
 * keeps only registered keys, compared ordinally.
 */
namespace Drabeno.LocalCore.Licensing.Modules;

/// <summary>
/// Katalog anahtarları; yeni modüller bilinçle eklenir. Bu dosya yalnız sözleşme tanımlar.
/// </summary>
public static class ModuleKeys
{
    // Operasyon / servis
    public const string Garson = "garson";
    public const string Kds = "kds";
    public const string Rezervasyon = "rezervasyon";
    public const string ReceteStok = "recete_stok";
    public const string QrMenu = "qr_menu";
    public const string Sadakat = "sadakat";

    // Ofis / muhasebe
    public const string Cari = "cari";
    public const string KasaYonetimi = "kasa_yonetimi";
    public const string Gider = "gider";
    public const string PerakendePaket = "perakende_paket";
    public const string FaturaStok = "fatura_stok";
    public const string DepoPremium = "depo_premium";
    public const string LotTakip = "lot_takip";
    public const string SatinAlma = "satin_alma";
    public const string StokSayim = "stok_sayim";
    /// <summary>
    /// This is the only key in `ReadableWhenLocked`, so it is the only module that can stay enabled
    /// when the evaluation is not operational, provided the document grants it.
    /// </summary>
    public const string RaporGelismis = "rapor_gelismis";

    // Premium kabin
    public const string Patron = "patron";
    /// <summary>
    /// This key and `PremiumBackoffice` are the two that `ApplySalesOnlyRestriction` removes from
    /// Restricted, operational snapshots. `Patron` is kept.
    /// </summary>
    public const string PatronPremium = "patron_premium";
    public const string PremiumBackoffice = "premium_backoffice";

    // Module / fiziksel donanım (expansion yüzeyi)
    public const string Pdks = "pdks";
    public const string ArayanKimligi = "arayan_kimligi";
    public const string FieldSales = "field_sales";
    public const string MuhasebeEbelge = "muhasebe_ebelge";
    public const string OnlinePazar = "online_pazar";
    public const string WhatsappSiparis = "whatsapp_siparis";
    public const string BarkodluTerazi = "barkodlu_terazi";
    public const string MusteriEkrani = "musteri_ekrani";
    public const string EtiketYazici = "etiket_yazici";
    /// <summary>
    /// Further keys must be lowercase and trimmed, or normalized input will never equal them.
    /// </summary>
    public const string Kiosk = "kiosk";

    /// <summary>Anahtar karşılaştırması için normalize: trim + lowercase; boşsa boş string.</summary>
    public static string Normalize(string? key)
        => string.IsNullOrWhiteSpace(key) ? string.Empty : key.Trim().ToLowerInvariant();
}
