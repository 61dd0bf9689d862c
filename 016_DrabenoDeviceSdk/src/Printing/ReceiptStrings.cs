using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>Fiş çıktısındaki fiş-yerel dizgeler.</summary>
public sealed class ReceiptStrings
{
    /// <summary>Türkçe (şimdiki metinler).</summary>
    public static ReceiptStrings Turkish { get; } = new();

    /// <summary>İngilizce.</summary>
    public static ReceiptStrings English { get; } = new()
    {
        Locale = "en", ReturnTitle = "RETURN RECEIPT", CopyStamp = "RECEIPT COPY", ReprintedAt = "Reprinted",
        ColumnItem = "ITEM", ColumnAmount = "AMOUNT", InWords = "In words", FiscalReceiptNo = "Fiscal Receipt No",
        Phone = "Tel", DocumentNo = "Receipt", Terminal = "Till", Cashier = "Cashier",
        Branch = "Branch", Customer = "Customer", Address = "Address", Balance = "Balance", Note = "Note", NoteUpper = "NOTE",
        RoundNoteUpper = "ORDER NOTE", LineDiscount = "Discount", Subtotal = "Subtotal", TotalDiscount = "Total Discount",
        ProCariNextPurchase = "On your next purchase", Vat = "VAT", GrandTotal = "TOTAL", OrderTotal = "ORDER TOTAL",
        PaymentUpper = "PAYMENT", Change = "Change", QueueNo = "QUEUE NO", DeletedProduct = "(deleted product)",
        Supplier = "Supplier", CollectedAmount = "AMOUNT RECEIVED",
        NonFiscalTitle = "NO FISCAL VALUE", NonFiscalNotice = "This is not a fiscal document.",
        EDocumentedEArsiv = "This sale is documented by e-Archive invoice.",
        EDocumentedEFatura = "This sale is documented by e-Invoice.",
        EDocumentedUnknown = "This sale is documented by e-Archive/e-Invoice.",
        ReprintStamp = "REPRINT", Date = "Date", Table = "Table", Order = "Order", Payment = "Payment",
        PackageOrder = "DELIVERY ORDER", PickupOrder = "PICKUP ORDER", InfoOnly = "FOR INFORMATION ONLY",
        CheckNotClosed = "BILL NOT CLOSED YET", ParkedScanHint = "Scan at the till to recall",
        ReturnScanHint = "Scan this barcode for returns", Cancelled = "CANCELLED", CancelPrefix = "VOID",
        NoteUpdatedStamp = "NOTE UPDATED", NoteRemoved = "Note removed",
        InfoSectionTitle = "INFO - NOT PREPARED HERE", FiscalSharesTitle = "PAYMENTS WITH FISCAL RECEIPT",
        FiscalSharesRemaining = "REMAINING", AccountPaid = "PAID", AccountOtherPayments = "Other payments",
        AdjustmentDiscount = "Discount", AdjustmentComplimentary = "Complimentary",
        AdjustmentServiceCharge = "Service charge", AdjustmentCoverCharge = "Cover charge",
        AdjustmentDeliveryFee = "Delivery fee",
        InfoNoPreparation = "NO PREPARATION", InfoCancelledStamp = "INFO: CANCELLED",
        PickupCode = "PICKUP CODE", ScheduledOrder = "SCHEDULED", PaidOnline = "PAID (ONLINE)",
        CashOnDelivery = "CASH ON DELIVERY", CardOnDelivery = "CARD ON DELIVERY - BRING POS", CourierNote = "COURIER NOTE",
        TestTitle = "80 MM THERMAL PRINTER TEST", TestConnection = "Connection Type", TestPrinter = "Printer",
        TestPaperWidth = "Paper Width", TestCharset = "Character Set", TestTurkishChars = "Turkish Character Test",
        TestProductA = "Test Product A", TestProductB = "Test Product B (Kg)", TestPassed = "TEST PASSED",
        ConnectionSpooler = "Windows Print Queue", ConnectionUsbDirect = "Direct USB",
        PaymentLabels = new Dictionary<string, string>
        {
            ["CASH"] = "Cash", ["CARD"] = "Credit Card", ["CREDIT"] = "On Account",
            ["GIFT"] = "Gift Voucher", ["MEAL_CARD"] = "Meal Card", ["IKRAM"] = "Unpaid",
        },
        OrderTypeLabels = new Dictionary<string, string>
        {
            ["Delivery"] = "Delivery", ["Takeaway"] = "Takeaway", ["Parked"] = "Held Sale",
            ["Info"] = "Info Slip", ["Account"] = "Bill",
            // Turkish-form keys.
            ["Bekletilen Satış"] = "Held Sale", ["Bilgi Fişi"] = "Info Slip", ["Hesap Fişi"] = "Bill",
        },
        CollectionLabels = new Dictionary<string, string>
        {
            ["CASH"] = "Cash", ["CARD"] = "Card", ["CREDIT"] = "On Account",
            // Turkish-form keys.
            ["Nakit"] = "Cash", ["Kart"] = "Card", ["Veresiye"] = "On Account",
        },
        UnitLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ADET"] = "PCS", ["AD"] = "PCS", ["PAKET"] = "PACK", ["KOLİ"] = "CASE",
            ["KOLI"] = "CASE", ["KUTU"] = "BOX", ["ŞİŞE"] = "BTL", ["PORSİYON"] = "PORTION",
            ["PORSIYON"] = "PORTION", ["LT"] = "L", ["GR"] = "G", ["METRE"] = "M",
        },
        DefaultTexts = new Dictionary<string, string>
        {
            ["SATIŞ FİŞİ"] = "SALES RECEIPT", ["İADE FİŞİ"] = "RETURN RECEIPT", ["ALIŞ FİŞİ"] = "PURCHASE RECEIPT",
            ["VERESİYE MAKBUZU"] = "CREDIT RECEIPT", ["TAHSİLAT MAKBUZU"] = "PAYMENT RECEIPT", ["HEDİYE FİŞİ"] = "GIFT RECEIPT",
            ["BEKLETİLEN SATIŞ"] = "HELD SALE", ["Bizi tercih ettiğiniz için teşekkürler"] = "Thank you for choosing us",
            ["İade edilen ürünler için teşekkürler"] = "Thank you for your return",
            ["Bu fiş bir satış belgesi değildir."] = "This slip is not a sales document.",
            ["Değişim için lütfen bu fişi saklayınız."] = "Please keep this receipt for exchanges.",
            ["Ödemeniz için teşekkürler"] = "Thank you for your payment",
            ["AFİYET OLSUN"] = "ENJOY YOUR MEAL", ["(silinmiş ürün)"] = "(deleted product)",
        },
        UpperFn = static text => text.ToUpperInvariant(),
        MoneyWordsFn = EnglishMoneyWords.ToWords,
    };

    /// <summary>Kaynak dil (TR).</summary>
    public string Locale { get; private init; } = "tr";

    /// <summary>Dil Türkçe mi.</summary>
    public bool IsTurkish => Locale == "tr";

    /// <summary>İade fişinin başlığı.</summary>
    public string ReturnTitle { get; private init; } = "İADE FİŞİ";

    /// <summary>Fiş kopyası damgası.</summary>
    public string CopyStamp { get; private init; } = "FİŞ KOPYASIDIR";

    /// <summary>Yeniden-baskı satırının öneki.</summary>
    public string ReprintedAt { get; private init; } = "Tekrar Basım";

    /// <summary>Ürün tablosunun başlık satırı.</summary>
    public string ColumnItem { get; private init; } = "ÜRÜN";

    /// <summary>Sağ sütun başlığı.</summary>
    public string ColumnAmount { get; private init; } = "TUTAR";

    /// <summary>Tutarın yazıyla çevirisinden önceki etiket ("Yalnız" → "In words").</summary>
    public string InWords { get; private init; } = "Yalnız";

    /// <summary>Mali fiş numarası etiketi.</summary>
    public string FiscalReceiptNo { get; private init; } = "Mali Fiş No";

    /// <summary>Telefon etiketi.</summary>
    public string Phone { get; private init; } = "Tel";

    /// <summary>Belge numarası etiketi.</summary>
    public string DocumentNo { get; private init; } = "Fiş No";

    /// <summary>Kasa etiketi.</summary>
    public string Terminal { get; private init; } = "Kasa";

    /// <summary>Kasiyer etiketi.</summary>
    public string Cashier { get; private init; } = "Kasiyer";

    /// <summary>Şube etiketi.</summary>
    public string Branch { get; private init; } = "Şube";

    /// <summary>Müşteri etiketi.</summary>
    public string Customer { get; private init; } = "Müşteri";

    /// <summary>Adres etiketi.</summary>
    public string Address { get; private init; } = "Adres";

    /// <summary>Bakiye etiketi.</summary>
    public string Balance { get; private init; } = "Bakiye";

    /// <summary>Not etiketi.</summary>
    public string Note { get; private init; } = "Not";

    /// <summary>Büyük harfli not başlığı.</summary>
    public string NoteUpper { get; private init; } = "NOT";

    /// <summary>Sipariş notu başlığı.</summary>
    public string RoundNoteUpper { get; private init; } = "SİPARİŞ NOTU";

    /// <summary>Kalem indirimi etiketi.</summary>
    public string LineDiscount { get; private init; } = "İndirim";

    /// <summary>Ara toplam etiketi.</summary>
    public string Subtotal { get; private init; } = "Ara Toplam";

    /// <summary>Toplam indirim etiketi.</summary>
    public string TotalDiscount { get; private init; } = "Toplam İndirim";

    /// <summary>Pro cari kalemi öneki; yerelleşmez.</summary>
    public string ProCariPrefix { get; private init; } = "PRO";

    /// <summary>Sonraki alışveriş satırı.</summary>
    public string ProCariNextPurchase { get; private init; } = "Sonraki alışverişinizde";

    /// <summary>KDV etiketi (+ oran).</summary>
    public string Vat { get; private init; } = "KDV";

    /// <summary>Genel toplam etiketi.</summary>
    public string GrandTotal { get; private init; } = "TOPLAM";

    /// <summary>Sipariş tutarı başlığı.</summary>
    public string OrderTotal { get; private init; } = "SİPARİŞ TUTARI";

    /// <summary>Ödeme başlığı.</summary>
    public string PaymentUpper { get; private init; } = "ÖDEME";

    /// <summary>Para üstü etiketi.</summary>
    public string Change { get; private init; } = "Para Üstü";

    /// <summary>Sıra no etiketi.</summary>
    public string QueueNo { get; private init; } = "SIRA NO";

    /// <summary>Satırı silinmiş ürün.</summary>
    public string DeletedProduct { get; private init; } = "(silinmiş ürün)";

    /// <summary>Tedarikçi etiketi.</summary>
    public string Supplier { get; private init; } = "Tedarikçi";

    /// <summary>Tahsilat makbuzunun alınan para satırı.</summary>
    public string CollectedAmount { get; private init; } = "TAHSİL EDİLEN";

    /// <summary>Mali değer taşımayan belgenin birinci satırı.</summary>
    public string NonFiscalTitle { get; private init; } = "MALİ DEĞERİ YOKTUR";

    /// <summary>Mali değer taşımayan belgenin ikinci satırı.</summary>
    public string NonFiscalNotice { get; private init; } = "Bu belge mali belge değildir.";

    /// <summary>e-Arşiv faturayla belgelenen satış satırı.</summary>
    public string EDocumentedEArsiv { get; private init; } = "Bu satış e-Arşiv Fatura ile belgelendirilmiştir.";

    /// <summary>e-Faturayla belgelenen satış satırı.</summary>
    public string EDocumentedEFatura { get; private init; } = "Bu satış e-Fatura ile belgelendirilmiştir.";

    /// <summary>Belge türü bilinmeyen satış satırı.</summary>
    public string EDocumentedUnknown { get; private init; } = "Bu satış e-Arşiv/e-Fatura ile belgelendirilmiştir.";

    /// <summary>Yeniden-baskı damgası.</summary>
    public string ReprintStamp { get; private init; } = "TEKRAR BASKI";

    /// <summary>Tarih etiketi.</summary>
    public string Date { get; private init; } = "Tarih";

    /// <summary>Masa etiketi.</summary>
    public string Table { get; private init; } = "Masa";

    /// <summary>Sipariş etiketi (sipariş no).</summary>
    public string Order { get; private init; } = "Sipariş";

    /// <summary>Ödeme etiketi.</summary>
    public string Payment { get; private init; } = "Ödeme";

    /// <summary>Paket siparişi başlığı.</summary>
    public string PackageOrder { get; private init; } = "PAKET SİPARİŞİ";

    /// <summary>Gel-al siparişi başlığı.</summary>
    public string PickupOrder { get; private init; } = "GEL-AL SİPARİŞİ";

    /// <summary>Bilgi amaçlı fiş bandı.</summary>
    public string InfoOnly { get; private init; } = "BU FİŞ BİLGİ AMAÇLIDIR";

    /// <summary>Hesap fişi bandı.</summary>
    public string CheckNotClosed { get; private init; } = "HESAP HENÜZ KAPANMADI";

    /// <summary>Bekletilen satış barkodu ipucu.</summary>
    public string ParkedScanHint { get; private init; } = "Kasada okutarak çağırın";

    /// <summary>İade barkodu ipucu.</summary>
    public string ReturnScanHint { get; private init; } = "İadede bu barkodu okutun";

    /// <summary>İptal damgası.</summary>
    public string Cancelled { get; private init; } = "İPTAL EDİLDİ";

    /// <summary>İptal öneki.</summary>
    public string CancelPrefix { get; private init; } = "İPTAL";

    /// <summary>Açıklama güncelleme damgası.</summary>
    public string NoteUpdatedStamp { get; private init; } = "AÇIKLAMA GÜNCELLENDİ";

    /// <summary>Açıklamanın kaldırıldığı satırı.</summary>
    public string NoteRemoved { get; private init; } = "Açıklama kaldırıldı";

    /// <summary>Bilgi bölümü başlığı.</summary>
    public string InfoSectionTitle { get; private init; } = "BİLGİ - BU İSTASYONDA HAZIRLANMAZ";

    /// <summary>Mali fişi kesilen ödemeler başlığı.</summary>
    public string FiscalSharesTitle { get; private init; } = "MALİ FİŞİ KESİLEN ÖDEMELER";

    /// <summary>Mali fişi kesilen ödemelerden kalan.</summary>
    public string FiscalSharesRemaining { get; private init; } = "KALAN";

    /// <summary>Hesap fişindeki ödenen etiketi.</summary>
    public string AccountPaid { get; private init; } = "ÖDENEN";

    /// <summary>Hesap fişindeki diğer ödemeler etiketi.</summary>
    public string AccountOtherPayments { get; private init; } = "Diğer ödemeler";

    /// <summary>"İndirim" ayarlama etiketi.</summary>
    public string AdjustmentDiscount { get; private init; } = "İndirim";

    /// <summary>"İkram" ayarlama etiketi.</summary>
    public string AdjustmentComplimentary { get; private init; } = "İkram";

    /// <summary>"Servis ücreti" ayarlama etiketi.</summary>
    public string AdjustmentServiceCharge { get; private init; } = "Servis ücreti";

    /// <summary>"Kuver" ayarlama etiketi.</summary>
    public string AdjustmentCoverCharge { get; private init; } = "Kuver";

    /// <summary>"Paket ücreti" ayarlama etiketi.</summary>
    public string AdjustmentDeliveryFee { get; private init; } = "Paket ücreti";

    /// <summary>Bilgi fişinde hazırlama yok bandı.</summary>
    public string InfoNoPreparation { get; private init; } = "HAZIRLAMA YOK";

    /// <summary>Bilgi fişi iptal damgası.</summary>
    public string InfoCancelledStamp { get; private init; } = "BİLGİ: İPTAL";

    /// <summary>Gel-al kodu etiketi.</summary>
    public string PickupCode { get; private init; } = "GEL-AL KODU";

    /// <summary>İleri tarihli sipariş etiketi.</summary>
    public string ScheduledOrder { get; private init; } = "İLERİ TARİHLİ";

    /// <summary>Çevrim içi ödenmiş sipariş etiketi.</summary>
    public string PaidOnline { get; private init; } = "ÖDENDİ (ONLINE)";

    /// <summary>Kapıda nakit ödeme etiketi.</summary>
    public string CashOnDelivery { get; private init; } = "KAPIDA NAKİT";

    /// <summary>Kapıda kartla ödeme etiketi.</summary>
    public string CardOnDelivery { get; private init; } = "KAPIDA KART - POS GÖTÜR";

    /// <summary>Kurye notu başlığı.</summary>
    public string CourierNote { get; private init; } = "KURYE NOTU";

    /// <summary>Yazıcı test fişinin başlığı.</summary>
    public string TestTitle { get; private init; } = "80 MM TERMAL YAZICI TESTİ";

    /// <summary>Test fişindeki bağlantı türü etiketi.</summary>
    public string TestConnection { get; private init; } = "Bağlantı Türü";

    /// <summary>Test fişindeki yazıcı etiketi.</summary>
    public string TestPrinter { get; private init; } = "Yazıcı";

    /// <summary>Test fişindeki kağıt genişliği etiketi.</summary>
    public string TestPaperWidth { get; private init; } = "Kağıt Genişliği";

    /// <summary>Test fişindeki karakter seti etiketi.</summary>
    public string TestCharset { get; private init; } = "Karakter Seti";

    /// <summary>Test fişindeki Türkçe karakter satırı.</summary>
    public string TestTurkishChars { get; private init; } = "Türkçe Karakter Testi";

    /// <summary>Test fişindeki birinci ürün.</summary>
    public string TestProductA { get; private init; } = "Test Ürünü A";

    /// <summary>Test fişindeki ikinci ürün.</summary>
    public string TestProductB { get; private init; } = "Test Ürünü B (Kg)";

    /// <summary>Test fişinin son satırı.</summary>
    public string TestPassed { get; private init; } = "TEST BAŞARILI";

    /// <summary>Yazıcı kuyruğu bağlantı türü.</summary>
    public string ConnectionSpooler { get; private init; } = "Windows Yazıcı Kuyruğu";

    /// <summary>Doğrudan USB bağlantı türü.</summary>
    public string ConnectionUsbDirect { get; private init; } = "Doğrudan USB";

    /// <summary>Listede olmayan ödeme türü olduğu gibi gösterilir.</summary>
    public string PaymentMethod(string method)
        => PaymentLabels.GetValueOrDefault(method, method);

    /// <summary>Hesap dökümündeki ayarlama etiketi; bilinmeyen tür olduğu gibi gösterilir.</summary>
    public string AdjustmentLabel(string type) => type switch
    {
        "Discount" => AdjustmentDiscount,
        "Complimentary" => AdjustmentComplimentary,
        "ServiceCharge" => AdjustmentServiceCharge,
        "CoverCharge" => AdjustmentCoverCharge,
        "DeliveryFee" => AdjustmentDeliveryFee,
        _ => type,
    };

    /// <summary>Ödeme kendi etiketini taşıyorsa onu basar.</summary>
    public string PaymentMethod(ReceiptPayment payment)
        => string.IsNullOrWhiteSpace(payment.Label) ? PaymentMethod(payment.Method) : payment.Label.Trim();

    /// <summary>Sipariş türü etiketi; boş türde ve masa siparişinde null.</summary>
    public string OrderType(string orderType)
        => orderType is null or "" or "Table" or "DineIn"
            ? null
            : OrderTypeLabels.TryGetValue(orderType, out var label) ? label : orderType;

    /// <summary>Fiş/e-belge üzerindeki ödeme karşılıkları.</summary>
    public string CollectionMethod(string method)
        => CollectionLabels.TryGetValue(method, out var label) ? label : method;

    /// <summary>Ürün birimi; tabloda bulunmazsa metnin kendisi geçerlidir.</summary>
    public string Unit(string unit)
        => UnitLabels.TryGetValue(unit, out var label) ? label : unit;

    /// <summary>Fiş-yerel sabit metni; tabloda bulunmazsa metnin kendisi geçerlidir.</summary>
    public string LocalizeDefault(string text)
        => text is not null && DefaultTexts.TryGetValue(text.Trim(), out var label) ? label : text;

    /// <summary>Bir e-belge türünün damga satırı.</summary>
    public string EDocumented(ReceiptEDocumentKind kind) => kind switch
    {
        ReceiptEDocumentKind.EArsiv => EDocumentedEArsiv,
        ReceiptEDocumentKind.EFatura => EDocumentedEFatura,
        _ => EDocumentedUnknown,
    };

    /// <summary>Dile göre metinler; "en" dışındaki her dil Türkçe'dir.</summary>
    public static ReceiptStrings For(string locale)
        => string.Equals(locale?.Trim(), "en", StringComparison.OrdinalIgnoreCase) ? English : Turkish;

    /// <summary>Dilin büyütme kuralı: Türkçe'de "i"→"İ", "ı"→"I".</summary>
    public string Upper(string text) => UpperFn(text);

    /// <summary>Tutarın dildeki yazısı.</summary>
    public string MoneyInWords(MoneyMinor amount) => MoneyWordsFn(amount);

    /// <summary>Türkçe büyütme.</summary>
    internal static string TurkishUpperCore(string text)
        => text.Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();

    /// <summary>Ödeme türü etiketleri.</summary>
    private IReadOnlyDictionary<string, string> PaymentLabels { get; init; } = new Dictionary<string, string>
    {
        ["CASH"] = "Nakit",
        ["CARD"] = "Kredi Kartı",
        ["CREDIT"] = "Veresiye",
        ["GIFT"] = "Hediye Çeki",
        ["MEAL_CARD"] = "Yemek Kartı",
        ["IKRAM"] = "Ödenmez",
    };

    /// <summary>Paket/gel-al/bekletilen/bilgi/hesap etiketi.</summary>
    private IReadOnlyDictionary<string, string> OrderTypeLabels { get; init; } = new Dictionary<string, string>
    {
        ["Delivery"] = "Paket Servis",
        ["Takeaway"] = "Gel-Al",
        ["Parked"] = "Bekletilen Satış",
        ["Info"] = "Bilgi Fişi",
        ["Account"] = "Hesap Fişi",
    };

    /// <summary>Tahsilat türü etiketleri.</summary>
    private IReadOnlyDictionary<string, string> CollectionLabels { get; init; } = new Dictionary<string, string>
    {
        ["CASH"] = "Nakit",
        ["CARD"] = "Kart",
        ["CREDIT"] = "Veresiye",
    };

    /// <summary>Ürün birim etiketi.</summary>
    private IReadOnlyDictionary<string, string> UnitLabels { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Fiş-yerel sabit metin.</summary>
    private IReadOnlyDictionary<string, string> DefaultTexts { get; init; } = new Dictionary<string, string>();

    /// <summary>Dilin metinlerde büyütmesi; varsayılan Türkçe.</summary>
    private Func<string, string> UpperFn { get; init; } = TurkishUpperCore;

    /// <summary>Para-yazı üretici; varsayılan Türkçe.</summary>
    private Func<MoneyMinor, string> MoneyWordsFn { get; init; } = TurkishMoneyWords.ToWords;
}
