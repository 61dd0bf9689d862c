/*
 * Holds a fixed, in-memory catalogue of licensable modules and the lookup sets derived from it,
 * all built once when the class is first used. Each entry is created through Def, which supplies
 * defaults for release, commercial, disable and offline settings and turns omitted arrays into
 * empty ones. All feeds a key-indexed dictionary, which IsKnown and TryGet search after passing
 * the incoming key through ModuleKeys.Normalize. All also feeds a key set, and the modules outside
 * the fixed legacy-default list are computed from that set. These static members initialize in
 * textual order, so each derived member must stay below the ones it reads.
 */
namespace Drabeno.LocalCore.Licensing.Modules;

/// <summary>M-044: production modül kataloğu. Sadece veri.</summary>
public static class ModuleRegistry
{
    /// <summary>
    /// Positional arguments after the category go to release state and then commercial state, so
    /// entries like fatura_stok pass both positionally and name the rest. Null array arguments
    /// become empty arrays, so every definition carries non-null requirement, route-group and
    /// frontend lists. For example, arayan_kimligi gives no frontendIds and ends up with an empty
    /// frontend list, Stable, Sellable, Block and offline allowed.
    /// </summary>
    private static ModuleDefinition Def(string key, string name, ModuleCategory cat,
        ModuleReleaseState release = ModuleReleaseState.Stable, ModuleCommercialState commercial = ModuleCommercialState.Sellable,
        ModuleDisableBehavior disable = ModuleDisableBehavior.Block, bool offlineAllowed = true,
        string? requiresSector = null, string[]? requiresModules = null, string[]? routeGroups = null, string[]? frontendIds = null)
        => new(key, name, cat, release, commercial, disable, offlineAllowed, requiresSector,
            requiresModules ?? Array.Empty<string>(), routeGroups ?? Array.Empty<string>(), frontendIds ?? Array.Empty<string>());

    /// <summary>
    /// The requiresModules values are other entries' keys stored as plain strings, and they can
    /// chain: lot_takip needs depo_premium, which needs stok_sayim. The array has 29 entries, and
    /// changing a key here changes what IsKnown, TryGet, Keys and NonGrandfatheredModules report.
    /// </summary>
    public static IReadOnlyList<ModuleDefinition> All { get; } = new[]
    {
        // ---- Restoran ----
        Def("garson","Garson",ModuleCategory.Restaurant, requiresSector:"restaurant", routeGroups:new[]{"MapRestaurantWaiterEndpoints"}, frontendIds:new[]{"Garson Tablet"}),
        Def("kds","Mutfak Ekranı",ModuleCategory.Restaurant, requiresSector:"restaurant", routeGroups:new[]{"MapRestaurantKdsEndpoints"}, frontendIds:new[]{"Mutfak Ekranı"}),
        Def("rezervasyon","Rezervasyon",ModuleCategory.Restaurant, requiresSector:"restaurant", routeGroups:new[]{"MapRestaurantReservationEndpoints"}, frontendIds:new[]{"Rezervasyon"}),
        Def("recete_stok","Reçete / Stok",ModuleCategory.Restaurant, requiresSector:"restaurant", routeGroups:new[]{"MapRecipeEndpoints"}, frontendIds:new[]{"Reçete Yönetimi"}),
        Def("qr_menu","QR Menü",ModuleCategory.Restaurant, requiresSector:"restaurant", routeGroups:new[]{"MapRestaurantQrEndpoints"}, frontendIds:new[]{"QR Menü"}),
        Def("sadakat","Sadakat",ModuleCategory.Restaurant, requiresSector:"restaurant", routeGroups:new[]{"MapRestaurantLoyaltyEndpoints"}, frontendIds:new[]{"Sadakat"}),
        // ---- Perakende ----
        Def("cari","Cari / Tahsilat",ModuleCategory.Retail, routeGroups:new[]{"MapCariEndpoints"}, frontendIds:new[]{"customers"}),
        Def("kasa_yonetimi","Kasa Yönetimi",ModuleCategory.Retail, routeGroups:new[]{"MapTreasuryEndpoints"}, frontendIds:new[]{"treasury"}),
        Def("gider","Gider Yönetimi",ModuleCategory.Retail, routeGroups:new[]{"MapGiderEndpoints"}, frontendIds:new[]{"expenses"}),
        Def("perakende_paket","Perakende Paket Servisi",ModuleCategory.Retail, routeGroups:new[]{"MapRetailPackageOrderEndpoints"}, frontendIds:new[]{"Perakende Paket Listesi"}),
        Def("fatura_stok","Faturadan Stok Girişi",ModuleCategory.Retail, ModuleReleaseState.Development, ModuleCommercialState.NotSellable, routeGroups:new[]{"MapInvoiceImportInternalEndpoints"}, frontendIds:new[]{"Faturadan Stok"}, requiresModules:new[]{"patron"}),
        Def("depo_premium","Premium Depo Yönetimi",ModuleCategory.Retail, ModuleReleaseState.Development, ModuleCommercialState.NotSellable, routeGroups:new[]{"MapWarehouseEndpoints","MapStockTransferEndpoints","MapStockCountSessionEndpoints","MapWarehouseReportEndpoints"}, frontendIds:new[]{"Depo Yönetimi"}, requiresModules:new[]{"stok_sayim"}),
        Def("lot_takip","Lot / SKT / Seri Takibi",ModuleCategory.Retail, ModuleReleaseState.Development, ModuleCommercialState.NotSellable, routeGroups:new[]{"MapStockLotEndpoints"}, frontendIds:new[]{"Lot ve SKT Takibi"}, requiresModules:new[]{"depo_premium"}),
        Def("satin_alma","Satın Alma / Sipariş Yönetimi",ModuleCategory.Retail, ModuleReleaseState.Development, ModuleCommercialState.NotSellable, routeGroups:new[]{"MapPurchaseOrderEndpoints"}, frontendIds:new[]{"Satın Alma"}, requiresModules:new[]{"depo_premium"}),
        // ---- Genel ----
        Def("stok_sayim","Stok Sayımı",ModuleCategory.Retail, frontendIds:new[]{"Sayım","Zayi Gir"}),
        Def("patron","Patron",ModuleCategory.General, routeGroups:new[]{"MapPatronInternalEndpoints"}, frontendIds:new[]{"Patron Uygulaması"}),
        Def("patron_premium","Patron Premium",ModuleCategory.General, ModuleReleaseState.Development, ModuleCommercialState.NotSellable, frontendIds:new[]{"Patron Premium"}, requiresModules:new[]{"patron"}),
        Def("premium_backoffice","Premium Backoffice",ModuleCategory.General, ModuleReleaseState.Beta, ModuleCommercialState.Sellable, disable:ModuleDisableBehavior.Hide, frontendIds:new[]{"premium"}),
        Def("rapor_gelismis","Gelişmiş Raporlar",ModuleCategory.General, frontendIds:new[]{"reports.advanced"}),
        Def("pdks","Personel Takip",ModuleCategory.General, routeGroups:new[]{"MapAttendanceKioskEndpoints","MapAttendanceManagementEndpoints","MapAttendanceReportEndpoints"}, frontendIds:new[]{"attendance"}),
        Def("arayan_kimligi","Arayan Kimliği",ModuleCategory.General, routeGroups:new[]{"MapCallerIdTechnicalEndpoints","MapCallerIdLanEndpoints"}),
        Def("field_sales","Saha Satış / Plasiyer",ModuleCategory.General, routeGroups:new[]{"MapFieldSalesEndpoints"}, frontendIds:new[]{"Saha Satış"}),
        Def("muhasebe_ebelge","Muhasebe & e-Belge",ModuleCategory.General, ModuleReleaseState.Development, ModuleCommercialState.NotSellable, frontendIds:new[]{"muhasebe"}, requiresModules:new[]{"premium_backoffice"}),
        // ---- Hibrit: entegrasyonda dursun ----
        Def("online_pazar","Online Pazar Yeri",ModuleCategory.Integration, ModuleReleaseState.Development, ModuleCommercialState.NotSellable, routeGroups:new[]{"MapOnlineMarketplaceEndpoints","MapRestaurantAggregatorEndpoints"}, frontendIds:new[]{"Yemek Platformları"}),
        Def("whatsapp_siparis","WhatsApp Sipariş",ModuleCategory.Integration, ModuleReleaseState.Development, ModuleCommercialState.NotSellable, requiresSector:"restaurant", routeGroups:new[]{"MapWhatsAppEndpoints"}, frontendIds:new[]{"WhatsApp"}, requiresModules:new[]{"online_pazar"}),
        // ---- Donanım ----
        Def("barkodlu_terazi","Barkodlu Terazi",ModuleCategory.Hardware, routeGroups:new[]{"MapPriceLabelScaleEndpoints"}, frontendIds:new[]{"Barkodlu Teraziler"}),
        Def("musteri_ekrani","Müşteri Ekranı",ModuleCategory.Hardware, routeGroups:new[]{"MapCustomerDisplayEndpoints"}, frontendIds:new[]{"Müşteri Ekranı"}),
        Def("etiket_yazici","Etiket Yazıcı",ModuleCategory.Hardware, routeGroups:new[]{"MapLabelTemplateEndpoints","MapLabelPrinterProfileEndpoints","MapA4LayoutEndpoints"}, frontendIds:new[]{"labels"}),
        Def("kiosk","Self-Servis Kiosk",ModuleCategory.Hardware, ModuleReleaseState.Beta, routeGroups:new[]{"MapKioskEndpoints"}, frontendIds:new[]{"kiosk"}),
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so two entries sharing a key make the class fail to
    /// initialize on first use. Matching against the stored keys is ordinal and case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ModuleDefinition> ByKey = All.ToDictionary(d => d.Key, d => d, StringComparer.Ordinal);
    /// <summary>
    /// Both lookups normalize the caller's key before the ordinal search. TryGet returns null for
    /// an unknown key instead of throwing.
    /// </summary>
    public static bool IsKnown(string key) => ByKey.ContainsKey(ModuleKeys.Normalize(key));
    public static ModuleDefinition? TryGet(string key) => ByKey.TryGetValue(ModuleKeys.Normalize(key), out var d) ? d : null;

    /// <summary>
    /// The hash set is exposed read-only and gives constant-time ordinal Contains checks. It
    /// mirrors ByKey's keys, but the set itself applies no normalization.
    /// </summary>
    public static IReadOnlyCollection<string> Keys { get; } = All.Select(d => d.Key).ToHashSet(StringComparer.Ordinal);
    /// <summary>Varsayılan olarak açık kabul edilen modüller.</summary>
    public static IReadOnlyCollection<string> LegacyDefaultModules { get; } = new HashSet<string>(
        new[] { "garson", "kds", "rezervasyon", "recete_stok", "qr_menu", "sadakat", "cari", "kasa_yonetimi", "gider", "perakende_paket", "fatura_stok", "stok_sayim", "patron", "patron_premium", "premium_backoffice", "pdks", "arayan_kimligi", "rapor_gelismis", "online_pazar", "barkodlu_terazi", "musteri_ekrani", "etiket_yazici" }, StringComparer.Ordinal);
    /// <summary>
    /// Only two keys, and both also appear in the legacy default list.
    /// </summary>
    public static IReadOnlyCollection<string> EditionModules { get; } = new HashSet<string>(new[]{ "stok_sayim", "rapor_gelismis" }, StringComparer.Ordinal);
    /// <summary>
    /// This set holds every catalogue key that is absent from the hand-written legacy list, so a
    /// module added to All lands here unless it is also added to that list. With the current data
    /// it yields seven keys: depo_premium, lot_takip, satin_alma, field_sales, muhasebe_ebelge,
    /// whatsapp_siparis and kiosk, which is 29 entries minus the 22 legacy keys.
    /// </summary>
    public static IReadOnlyCollection<string> NonGrandfatheredModules { get; } = Keys.Where(k => !LegacyDefaultModules.Contains(k)).ToHashSet(StringComparer.Ordinal);
}
