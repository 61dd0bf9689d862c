/*
 * Holds a fixed catalog of permission codes and their Turkish display labels, arranged as groups
 * of rows, where each row is one card and ticking it grants every entry code in that row. It also
 * holds a Hidden list of entries that get labels but no card. When the type first initializes, the
 * entries of every group and every Hidden entry are merged into a code-to-label dictionary, and
 * LabelOf looks labels up in it. Static field initializers run in the order they are written, so
 * Groups and Hidden must stay above that dictionary. An entry may carry an optional module tag;
 * nothing in this type reads that tag.
 */
namespace Drabeno.LocalCore.Auth;

/// <summary>
/// Yetki kataloğu: her rol ekranının "Yetkiler" sekmesinde gösterilen kartların tek kaynağı.
/// Yetkiler grup > satır > yetki sırasıyla listelenir; işaretleyince satırdaki tüm yetkiler
/// birlikte verilir.
/// </summary>
public static class PermissionCatalog
{
    /// <summary>
    /// LabelOf returns this text for the wildcard code "*". No group or Hidden entry has the code
    /// "*", so LabelOf tests for it before the dictionary lookup; if that test were removed, "*"
    /// would fall through as an unknown code and come back as "*". Because the constant is public,
    /// other code can show exactly the same wording.
    /// </summary>
    public const string AllPermissionsLabel = "Tüm yetkiler";

    // Tek yetkili kart: satırın yetkisi de kartın kendi yetkisidir.
    private static Row One(string code, string label, string? module = null) =>
        new(label, [new Entry(code, label, module)]);

    // Çoklu yetkili kart: satırın yetkisi, tanımdaki tüm yetkilerin birleşimidir.
    private static Row Many(string label, params Entry[] entries) => new(label, entries);

    /// <summary>Yetki kodunun kullanıcıya gösterilen adı. Bilinmiyorsa kodun kendisi döner.</summary>
    public static string LabelOf(string code) =>
        code == "*" ? AllPermissionsLabel
        : LabelsByCode.TryGetValue(code, out var label) ? label
        : code;

    /// <summary>
    /// Rows are built with two helpers. One(code, label, module) makes a card with a single entry
    /// that shares the card's label. Many(label, entries) takes its card label from its first
    /// argument, while each entry keeps its own label. LabelOf only ever returns entry labels. For
    /// example, the card "Nakit ve kartla ödeme alma" grants payment.cash and payment.card, yet
    /// LabelOf("payment.card") gives "Kartla ödeme alma". Module is stored per entry, so entries
    /// inside one Many row can differ, as in the kiosk and menu screen row. Nothing here sorts, so
    /// array order is the order that groups, rows and entries keep.
    /// </summary>
    public static readonly Group[] Groups =
    [
        new("sales", "Satış ve iade",
        [
            One("sale.create", "Satış yapma"),
            One("sale.park", "Satışı beklemeye alma"),
            One("sale.cancel", "Ödeme almadan sepeti iptal etme"),
            One("discount.apply", "İndirim yapma"),
            One("loyalty.redeem", "Super APP puanı kullandırma", "sadakat"),
            Many("İade alma (fişi bulup fişe bağlı)",
                new Entry("sale.refund", "İade alma"),
                new Entry("sale.refund.receipt_lookup", "Fişi bulup fişe bağlı iade alma")),
            One("sale.refund.receiptless", "Fişsiz iade alma"),
            One("sale.fiscal.recover", "Yazarkasada yarım kalan satışı kurtarma"),
            Many("Yönetici onayı verme (iade, limit üstü indirim, stoksuz satış, kredi limiti aşımı)",
                new Entry("manager.approve", "Yönetici onayı verme (iade, limit üstü indirim, hesap ayırma)"),
                new Entry("stock.negative.exceed_approve", "Stokta olmayan ürünün satışına onay verme"),
                new Entry("cari.credit_limit.exceed_approve", "Kredi limitini aşan veresiyeye onay verme")),
        ]),
        new("payment", "Ödeme alma",
        [
            Many("Nakit ve kartla ödeme alma",
                new Entry("payment.cash", "Nakit ödeme alma"),
                new Entry("payment.card", "Kartla ödeme alma")),
            One("payment.credit", "Veresiye satış yapma"),
            Many("Hediye çeki ve yemek kartıyla ödeme alma",
                new Entry("payment.gift", "Hediye çekiyle ödeme alma"),
                new Entry("payment.meal_card", "Yemek kartıyla ödeme alma")),
            One("payment.ikram", "İkram olarak kapatma (ücret almadan)"),
            One("odenmez.kisi.manage", "Ödenmez kişi ekleme ve düzenleme"),
            One("payment.split_payment.advanced", "Hesabı ürün ürün veya çok parçaya bölerek ödeme alma"),
        ]),
        new("cash", "Kasa ve çekmece",
        [
            One("drawer.open", "Para çekmecesini açma"),
            One("day_end.close", "Gün sonu alma (kasa sayımı ve Z raporu)"),
            One("kasa.view", "Kasa hareketlerini görme", "kasa_yonetimi"),
            One("kasa.hareket.create", "Kasaya para girişi / çıkışı yapma", "kasa_yonetimi"),
            One("kasa.manage", "Kasaları tanımlama ve düzenleme"),
        ]),
        new("products", "Ürün ve fiyat",
        [
            One("product.view", "Ürünleri görme"),
            One("product.manage", "Ürün ekleme ve düzenleme"),
            One("product.price.change", "Satış fiyatını değiştirme"),
            One("product.sold_out", "Ürünü tükendi işaretleme (online platformlarda da kapanır)"),
            One("cost.view", "Alış fiyatını ve maliyeti görme"),
        ]),
        new("stock", "Stok ve depo",
        [
            One("stock.adjust", "Stok düzeltme (giriş, çıkış, sayım)"),
            Many("Stok sayımı yapma ve görme",
                new Entry("stock.count.view", "Stok sayımlarını görme", Module: "depo_premium"),
                new Entry("stock.count.manage", "Stok sayımı yapma", Module: "depo_premium")),
            One("stock.count.approve", "Stok sayımını onaylayıp stoğa işleme", "depo_premium"),
            One("warehouse.manage", "Depo tanımlama ve düzenleme", "depo_premium"),
            Many("Depolar arası transfer oluşturma, gönderme ve görme",
                new Entry("stock.transfer.view", "Depolar arası transferleri görme", Module: "depo_premium"),
                new Entry("stock.transfer.manage", "Transfer oluşturma ve gönderme", Module: "depo_premium")),
            One("stock.transfer.receive", "Gelen transferi teslim alma", "depo_premium"),
            Many("Parti ve son kullanma tarihlerini görme ve girme",
                new Entry("stock.lot.view", "Parti ve son kullanma tarihlerini görme", Module: "lot_takip"),
                new Entry("stock.lot.manage", "Parti ve son kullanma tarihi girme", Module: "lot_takip")),
        ]),
        new("purchasing", "Satın alma ve mal kabul",
        [
            Many("Tedarikçi siparişlerini görme ve gelen malı teslim alma",
                new Entry("purchase.order.view", "Tedarikçi siparişlerini görme", Module: "satin_alma"),
                new Entry("purchase.order.receive", "Siparişle gelen malı teslim alma", Module: "satin_alma")),
            One("purchase.order.manage", "Tedarikçiye sipariş oluşturma ve gönderme", "satin_alma"),
        ]),
        new("restaurant", "Restoran: adisyon, masa ve mutfak",
        [
            One("restaurant.check.manage", "Adisyon açma, ürün ekleme, mutfağa gönderme"),
            One("restaurant.check.close", "Adisyonu kapatıp hesap alma"),
            One("restaurant.check.void_sent_line", "Mutfağa gönderilmiş ürünü iptal etme"),
            One("restaurant.check.line_price", "Masada ürün fiyatını değiştirme (Fiyat Gir)"),
            One("restaurant.check.reopen", "Kapanmış adisyonu geri açma"),
            One("restaurant.kitchen.operate", "Mutfak ekranını kullanma"),
            Many("Salon, masa ve ürün seçeneklerini düzenleme",
                new Entry("restaurant.table.manage", "Salon ve masaları düzenleme"),
                new Entry("restaurant.menu.manage", "Ürün seçeneklerini düzenleme (sos, pişirme, ekstra)")),
        ]),
        new("recipe", "Reçete, üretim ve fire",
        [
            Many("Reçeteleri ve maliyetlerini görme, düzenleme",
                new Entry("recipe.view", "Reçeteleri ve maliyetlerini görme", Module: "recete_stok"),
                new Entry("recipe.manage", "Reçete ekleme ve düzenleme", Module: "recete_stok")),
            One("production.create", "Ara ürün üretimi girme (sos, hamur vb.)", "recete_stok"),
            Many("Fire kaydı girme ve görme",
                new Entry("stock.waste.view", "Fire kayıtlarını görme"),
                new Entry("stock.waste.create", "Fire kaydı girme")),
        ]),
        new("online", "Online siparişler",
        [
            Many("Online siparişleri görme, mağazayı açma / kapatma",
                new Entry("online.order.view", "Online siparişleri görme"),
                new Entry("online.store.status.change", "Online mağazayı açma / kapatma ve hazırlık süresini değiştirme")),
            Many("Online siparişi onaylama, reddetme ve iptal etme",
                new Entry("online.order.accept", "Online siparişi onaylama"),
                new Entry("online.order.reject", "Online siparişi reddetme"),
                new Entry("online.order.cancel", "Onaylanmış online siparişi iptal etme")),
            Many("Online platform bağlantısını ayarlama ve ürün eşleştirme",
                new Entry("online.provider.config", "Online platform bağlantısını ayarlama"),
                new Entry("online.product.mapping", "Ürünleri online platformla eşleştirme")),
            Many("Online sipariş raporlarını, komisyon ve hakedişleri görme",
                new Entry("online.report.view", "Online sipariş raporlarını görme"),
                new Entry("online.settlement.view", "Platform komisyon ve hakedişlerini görme")),
        ]),
        new("courier", "Kurye ve paket servis",
        [
            Many("Paket dağıtımı: kuryeye verme ve teslim işaretleme",
                new Entry("courier.dispatch.view", "Kuryeleri ve yoldaki siparişleri görme"),
                new Entry("courier.dispatch.assign", "Siparişi kuryeye verip yola çıkarma"),
                new Entry("courier.dispatch.complete", "Teslim edildi / edilemedi olarak işaretleme")),
            One("courier.dispatch.reassign", "Siparişin kuryesini değiştirme veya geri alma"),
            Many("Kurye hesabı: parayı görme, teslim alma ve hesabı kapatma",
                new Entry("courier.settlement.view", "Kuryenin üzerindeki parayı görme"),
                new Entry("courier.settlement.receive", "Kuryeden para teslim alma"),
                new Entry("courier.settlement.close", "Kurye hesabını kapatıp kasaya işleme")),
            One("courier.adjustment.create", "Kurye hesabına düzeltme veya avans girme"),
            One("courier.shortage.writeoff", "Kurye açığını silme"),
            One("courier.manage", "Kurye tanımlama ve paket servis ayarları"),
        ]),
        new("field_sales", "Plasiyer (saha satış)",
        [
            Many("Saha siparişi alma, düzenleme ve iptal etme",
                new Entry("field_sales.order.view", "Kendi saha siparişlerini görme"),
                new Entry("field_sales.order.create", "Saha siparişi alma"),
                new Entry("field_sales.order.edit", "Gönderilmemiş saha siparişini düzenleme"),
                new Entry("field_sales.order.cancel", "Saha siparişini iptal etme")),
            Many("Sahada müşteri, bakiye, fiyat, stok ve rotayı görme",
                new Entry("field_sales.customer.read", "Müşteri listesini görme"),
                new Entry("field_sales.customer.balance_read", "Müşteri bakiyesini ve kredi limitini görme"),
                new Entry("field_sales.price.read", "Ürün fiyatlarını görme"),
                new Entry("field_sales.stock.read", "Stok miktarlarını görme"),
                new Entry("field_sales.route.read", "Ziyaret rotasını görme")),
            Many("Sahada tahsilat ve iade talebi alma",
                new Entry("field_sales.collection.read", "Tahsilatları görme"),
                new Entry("field_sales.collection.create", "Sahada tahsilat yapma"),
                new Entry("field_sales.return.create", "Sahada iade talebi alma")),
            One("field_sales.discount", "Saha siparişinde indirim yapma"),
            Many("Tüm saha siparişlerini görme, kabul edip hazırlama",
                new Entry("field_sales.order.view_all", "Tüm plasiyerlerin siparişlerini görme"),
                new Entry("field_sales.order.manage", "Gelen saha siparişlerini kabul edip hazırlama")),
            Many("Plasiyer indirim sınırını aşma ve birim fiyatı değiştirme",
                new Entry("field_sales.discount.override", "Plasiyer indirim sınırını aşma"),
                new Entry("field_sales.price.override", "Saha siparişinde birim fiyatı değiştirme")),
            Many("Plasiyer rotalarını, ayarlarını ve cihazlarını yönetme",
                new Entry("field_sales.route.manage", "Rota ve müşteri ataması yapma"),
                new Entry("field_sales.admin", "Plasiyer ayarlarını ve cihazlarını yönetme")),
        ]),
        new("cari", "Cari hesaplar (veresiye)",
        [
            One("cari.view", "Cari hesapları görme", "cari"),
            Many("Cari hesap açma, düzenleme ve tahsilat / ödeme girme",
                new Entry("cari.manage", "Cari hesap açma ve düzenleme", Module: "cari"),
                new Entry("cari.hareket.create", "Cariye tahsilat veya ödeme girme", Module: "cari")),
        ]),
        new("pro_cari", "Pro Cari (müşteri indirimi)",
        [
            One("pro_cari.view", "Pro Cari bilgisini ve indirimini görme", "cari"),
            Many("Pro Cari yönetimi: atama, kurallar, düzeltme ve raporlar",
                new Entry("pro_cari.assign", "Cariyi Pro yapma, Pro'dan çıkarma, kuralını değiştirme", Module: "cari"),
                new Entry("pro_cari.rule_manage", "Pro Cari kurallarını oluşturma ve düzenleme", Module: "cari"),
                new Entry("pro_cari.progress_adjust", "Pro Cari sipariş sayısı ve harcamasını düzeltme", Module: "cari"),
                new Entry("pro_cari.report", "Pro Cari raporlarını görme", Module: "cari")),
            One("pro_cari.override_discount", "Satışta Pro Cari indirimini kaldırma veya değiştirme"),
        ]),
        new("expense", "Giderler",
        [
            Many("Gider girme, düzenleme ve görme",
                new Entry("gider.view", "Giderleri görme", Module: "gider"),
                new Entry("gider.manage", "Gider girme ve düzenleme", Module: "gider")),
        ]),
        new("reports", "Raporlar",
        [
            One("report.view", "Raporları görme"),
            One("report.export", "Raporları Excel / PDF olarak indirme", "rapor_gelismis"),
            One("report.branch.view", "Şubedeki tüm kasaların raporlarını görme"),
        ]),
        new("attendance", "Personel takibi (giriş-çıkış)",
        [
            One("attendance.kiosk.use", "Personel giriş-çıkış ekranını kullanma", "pdks"),
            Many("Personelin anlık durumunu ve puantaj raporlarını görme",
                new Entry("attendance.view", "Personelin anlık durumunu görme", Module: "pdks"),
                new Entry("attendance.report.view", "Puantaj raporlarını görme", Module: "pdks")),
            Many("Personel takibini yönetme: kart, vardiya, düzeltme, izin, ayar, indirme",
                new Entry("attendance.manage", "Personel kartlarını yönetme", Module: "pdks"),
                new Entry("attendance.shift.manage", "Vardiya planlama", Module: "pdks"),
                new Entry("attendance.adjust", "Giriş-çıkış kayıtlarını düzeltme", Module: "pdks"),
                new Entry("attendance.leave.manage", "İzin kayıtlarını yönetme", Module: "pdks"),
                new Entry("attendance.settings", "Personel takip ayarlarını değiştirme", Module: "pdks"),
                new Entry("attendance.export", "Puantaj raporunu indirme", Module: "pdks")),
            One("attendance.salary.view", "Personel ücret bilgilerini görme", "pdks"),
        ]),
        new("devices", "Yazıcı ve yazarkasa",
        [
            Many("Fiş ve mutfak yazıcılarını ayarlama, test etme",
                new Entry("printer.manage", "Fiş ve mutfak yazıcılarını ayarlama"),
                new Entry("printer.test", "Yazıcıyı test etme")),
            One("fiscal_device.test", "Yazarkasa bağlantısını test etme"),
            One("fiscal_device.manage", "Yazarkasa bağlantısını ayarlama"),
        ]),
        new("settings", "Fiş, ödeme yöntemi, müşteri ekranı ve kiosk",
        [
            Many("Fiş tasarımlarını görme ve düzenleme",
                new Entry("receipt.template.view", "Fiş tasarımlarını görme"),
                new Entry("receipt.template.manage", "Fiş tasarımını düzenleme")),
            Many("Ödeme yöntemlerini görme ve düzenleme",
                new Entry("payment_method.view", "Ödeme yöntemlerini görme"),
                new Entry("payment_method.manage", "Ödeme yöntemlerini düzenleme")),
            One("customer_display.manage", "Müşteri ekranı ayarlarını yapma", "musteri_ekrani"),
            Many("Kiosk ve menü ekranı ayarlarını düzenleme",
                new Entry("kiosk.config.manage", "Kiosk ayarlarını ve terminal tanımını düzenleme", Module: "kiosk"),
                new Entry("menu_screen.config.manage", "Menü ekranı ayarlarını ve terminal tanımını düzenleme")),
        ]),
        new("admin", "Kullanıcılar, roller ve işletme",
        [
            One("user.view", "Kullanıcıları görme"),
            One("user.manage", "Kullanıcı ekleme ve düzenleme"),
            One("role.view", "Rolleri ve yetkileri görme"),
            One("role.manage", "Rol ekleme ve yetki düzenleme"),
            One("audit.view", "Oturum açma kayıtlarını görme"),
            One("branch.view", "Şubeleri görme"),
            One("branch.manage", "Şube ekleme ve düzenleme"),
            One("tenant.manage", "İşletme bilgilerini ve genel ayarları yönetme"),
            One("system.diagnostics.view", "Teknik ayarlar: sistem durumu, garson telefonu ve arayan numara cihazı"),
        ]),
    ];

    // Kartlarda gösterilmeyen, cihazlara özel ya da herkese açık yetkiler; adları LabelOf için tutulur.
    public static readonly Entry[] Hidden =
    [
        new("kiosk.catalog.read", "Kiosk ekranında menüyü ve fiyatları gösterme (kiosk cihazı)"),
        new("kiosk.session.manage", "Kioskta müşteri siparişi alma (kiosk cihazı)"),
        new("kiosk.checkout", "Kiosk siparişini ödemeye geçirme (kiosk cihazı)"),
        new("kiosk.payment", "Kioskta kartla ödeme alma (kiosk cihazı)"),
        new("menu_screen.catalog.read", "Menü ekranında menüyü ve fiyatları gösterme (menü ekranı cihazı)"),
        new("sync.status.view", "Merkezle veri eşitleme durumunu görme (herkese açık)"),
    ];

    /// <summary>
    /// Groups and Hidden are declared above this field on purpose. If it moved above them, both
    /// would still be null when this initializer runs, SelectMany would throw, and every later use
    /// of the class would fail with TypeInitializationException. ToDictionary also throws on a
    /// repeated key, so every code must be unique across all groups and Hidden, including codes
    /// that sit in different groups. The Ordinal comparer matches exactly and is case-sensitive, so
    /// LabelOf("Sale.Create") misses "sale.create" and returns "Sale.Create" unchanged. A null code
    /// passes the "*" test and then reaches TryGetValue, which throws for a null key.
    /// </summary>
    private static readonly Dictionary<string, string> LabelsByCode =
        Groups.SelectMany(g => g.Entries).Concat(Hidden).ToDictionary(e => e.Code, e => e.Label, StringComparer.Ordinal);

    /// <summary>
    /// One permission. Code is the key in LabelsByCode and Label is the text returned for it.
    /// Module is null unless a module tag is given. One sets it as its third positional argument;
    /// inside Many, entries set it with the named Module argument. All three members are strings,
    /// so two entries are equal exactly when their code, label and module are all equal.
    /// </summary>
    public sealed record Entry(string Code, string Label, string? Module = null);
    /// <summary>
    /// One card on the roles screen. Label is the card text and Entries are all the codes that
    /// ticking the card grants together. A row made by One holds exactly one entry whose label
    /// matches the card; a row made by Many holds the listed entries in the order written. Record
    /// equality compares Entries by array reference, so two rows with identical contents in
    /// separate arrays are not equal.
    /// </summary>
    public sealed record Row(string Label, Entry[] Entries);
    /// <summary>
    /// One section of cards. Key is a short identifier such as "sales" or "cari", and Title is the
    /// heading text. Rows keeps the cards in the order given. Like Row, equality compares the Rows
    /// array by reference, not by its contents.
    /// </summary>
    public sealed record Group(string Key, string Title, Row[] Rows)
    {
        /// <summary>
        /// Computed once when the group is built, by flattening Rows in order from the
        /// constructor's Rows argument. For example, the "payment" group has six rows but yields
        /// eight entries, because two of its Many rows hold two entries each. LabelsByCode reads
        /// this property for every group. The value is a snapshot: replacing an element of the Rows
        /// array later does not change it. A with expression that supplies new Rows also carries
        /// over the old Entries instead of recomputing them.
        /// </summary>
        public Entry[] Entries { get; } = Rows.SelectMany(r => r.Entries).ToArray();
    }
}
