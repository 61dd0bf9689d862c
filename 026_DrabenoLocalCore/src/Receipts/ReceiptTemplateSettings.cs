using Drabeno.DeviceSdk.Printing;
using Drabeno.DeviceSdk.Printing.Blocks;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Drabeno.LocalCore.Receipts;

/// <summary>
/// Bir belge türü için <see cref="Data.Entities.PrintTemplate.ConfigJson"/> kaydında saklanan
/// fiş-tasarımcısı ayarlarının çalışma-zamanı modeli. <see cref="FromJson"/> ile kayıtlı
/// anahtarları (camelCase) okur; eksik olanlar <see cref="Default"/> değerlerine düşer.
/// </summary>
/// <param name="Title">Fişin başındaki belge başlığı (örn. "SATIŞ FİŞİ").</param>
/// <param name="FooterText">Altbilgi/teşekkür metni.</param>
/// <param name="ShowCari">Cari kod/unvan satırı.</param>
/// <param name="ShowCariBakiye">Cari bakiye satırı.</param>
/// <param name="CompanyVisibility">Firma üst bloğunda hangi sıraların basılacağı.</param>
/// <param name="Layout">Firma/diğer sıra görünürlükleri + satır kolon seçimi.</param>
/// <param name="ShowQr">Fişin altına QR basılsın mı.</param>
/// <param name="QrContent">Basılan QR'ın içeriği; <see cref="EffectiveQrContent"/> bunu yalnız
/// <paramref name="ShowQr"/> açıkken döndürür.</param>
/// <param name="CustomSections">Fişe eklenen düzyazı bölümleri.</param>
public sealed record ReceiptTemplateSettings(
    string Title,
    string FooterText,
    string FooterText2,
    bool ShowCari,
    bool ShowCariBakiye,
    ReceiptCompanyVisibility CompanyVisibility,
    ReceiptLayoutOptions Layout,
    bool ShowQr,
    string QrContent,
    IReadOnlyList<ReceiptCustomSection> CustomSections,
    bool ShowOrderNote = true,
    bool FromTemplate = false,
    IReadOnlyList<ReceiptBlock>? Blocks = null)
{
    /// <summary>
    /// <c>true</c> iff <see cref="FromJson"/> gerçek bir şablondan parse etti (boş/bozuk config
    /// <see cref="Default"/>'a düşer ve bu bayrak <c>false</c> kalır). <see cref="PrintFooterText"/>
    /// bu bayrağa bağlı.
    /// </summary>
    public bool FromTemplate { get; init; } = FromTemplate;

    /// <summary>
    /// Bu ayarlar bir <see cref="ReceiptBlock"/> listesinden geldiyse (blok şablon motoru)
    /// null değildir; yoksa null.
    /// </summary>
    public IReadOnlyList<ReceiptBlock>? Blocks { get; init; } = Blocks;


    /// <summary>
    /// Print path contract: footer text only when FromTemplate is true; otherwise null.
    /// Callers treat null as "do not print the footer line at all".
    /// </summary>
    public string? PrintFooterText => FromTemplate ? (FooterText ?? string.Empty) : null;

    /// <summary>
    /// Belge türü için (kayıtlı şablonu olmayan) temel ayarlar (bkz.
    /// <see cref="DocumentTypeFor"/>). Kayıtlı bir <see cref="Data.Entities.PrintTemplate"/>
    /// <see cref="FromJson"/> ile bunun ÜZERİNE yazar.
    /// </summary>
    public static ReceiptTemplateSettings Default(string documentType)
    {
        // The final tuple field drives both ShowUnitPrice and ShowLineTotal, so a type never shows
        // one without the other. The gift receipt hides both, and the purchase receipt has no
        // footer text.
        var (title, footer, showCari, showCariBakiye, showVatBreakdown, showUnitPrice) = documentType switch
        {
            "IADE_FISI"           => ("İADE FİŞİ", "İade edilen ürünler için teşekkürler", false, false, true, true),
            "ALIS_FISI"           => ("ALIŞ FİŞİ", (string?)null, true, false, true, true),
            "VERESIYE_MAKBUZU"    => ("VERESİYE MAKBUZU", "Bizi tercih ettiğiniz için teşekkürler", true, true, true, true),
            "TAHSILAT_MAKBUZU"    => ("TAHSİLAT MAKBUZU", "Ödemeniz için teşekkürler", true, true, false, true),
            "HEDIYE_FISI"         => ("HEDİYE FİŞİ", "Değişim için lütfen bu fişi saklayınız.", false, false, false, false),
            "BEKLET_FISI"         => ("BEKLETİLEN SATIŞ", "Bu fiş bir satış belgesi değildir.", false, false, false, true),
            _                     => ("SATIŞ FİŞİ", "Bizi tercih ettiğiniz için teşekkürler", false, false, true, true)
        };
        // Every type starts from ReceiptLayoutOptions.Default. Only the VAT breakdown, unit price
        // and line total are set per type.
        return new(
            title, footer, FooterText2: null,
            showCari, showCariBakiye,
            CompanyVisibility: ReceiptCompanyVisibility.All,
            Layout: ReceiptLayoutOptions.Default with { ShowVatBreakdown = showVatBreakdown, ShowUnitPrice = showUnitPrice, ShowLineTotal = showUnitPrice },
            ShowQr: false, QrContent: null,
            CustomSections: [],
            ShowOrderNote: true,
            FromTemplate: false);
    }

    /// <summary>
    /// Kayıtlı şablonun <see cref="Data.Entities.PrintTemplate.ConfigJson"/>'unu (JSON kökü `{}`
    /// nesnesi) okur. Tanınmayan/eksik anahtarlar <see cref="Default"/>'a düşer; config tamamen
    /// boş/bozuksa yine salt <see cref="Default"/> döner (bozuk JSON asla fişi bozmasın).
    /// <paramref name="documentType"/> <see cref="DocumentTypeFor"/>'dan gelir.
    /// </summary>
    public static ReceiptTemplateSettings FromJson(string? configJson, string documentType)
    {
        // Defaults are built before parsing so that a blank config or a JsonException returns
        // them. Other exception types are not caught here.
        var defaults = Default(documentType);
        if (string.IsNullOrWhiteSpace(configJson))
            return defaults;

        try
        {
            // JsonElement values become invalid once the document is disposed, so FromElement must
            // copy out everything it keeps before returning.
            using var doc = JsonDocument.Parse(configJson);
            return FromElement(doc.RootElement, documentType);
        }
        catch (JsonException) { return defaults; }
    }

    /// <summary>
    /// <see cref="FromJson"/>'ın JsonElement varyantı — `ValueKind == Object` olmayan
    /// bir kökte (dizi/sayı/null/yok) yine salt <see cref="Default"/> döner.
    /// </summary>
    public static ReceiptTemplateSettings FromElement(JsonElement root, string documentType)
    {
        // Trims, and turns whitespace-only text into null. For example, "  Teşekkürler " becomes
        // "Teşekkürler" and "   " becomes null.
        static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        var defaults = Default(documentType);
        // A non-object root (array, number, null or undefined) returns the plain defaults with
        // FromTemplate false.
        if (root.ValueKind != JsonValueKind.Object)
            return defaults;

        var sections = new List<ReceiptCustomSection>();
        if (root.TryGetProperty("customSections", out var secEl) && secEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in secEl.EnumerateArray())
            {
                var sectionTitle = el.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
                    ? (t.GetString() ?? "")
                    : "";
                var body = el.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.String
                    ? (b.GetString() ?? "")
                    : "";
                // A missing, non-string or unknown position puts the section before the footer.
                // The JSON names do not match the enum names one to one: "header" is BeforeHeader
                // and "before-lines" is AfterHeader.
                var position = (el.TryGetProperty("position", out var p) && p.ValueKind == JsonValueKind.String
                    ? p.GetString()
                    : null) switch
                {
                    "header"       => ReceiptSectionPosition.BeforeHeader,
                    "before-lines" => ReceiptSectionPosition.AfterHeader,
                    "after-lines"  => ReceiptSectionPosition.AfterLines,
                    _              => ReceiptSectionPosition.BeforeFooter
                };
                // A section is kept if either its title or its body has text. The title is trimmed
                // but the body is kept as written, so its leading spaces and line breaks survive.
                if (!string.IsNullOrWhiteSpace(sectionTitle) || !string.IsNullOrWhiteSpace(body))
                    sections.Add(new ReceiptCustomSection(sectionTitle.Trim(), body, position));
            }
        }

        // A present "baslik" string that is blank becomes null rather than the default title. Only
        // a missing key or a non-string value keeps the per-type default. "altBilgi" below follows
        // the same rule.
        var title = root.TryGetProperty("baslik", out var tEl) && tEl.ValueKind == JsonValueKind.String
            ? NullIfBlank(tEl.GetString())
            : defaults.Title;
        var footer = root.TryGetProperty("altBilgi", out var fEl) && fEl.ValueKind == JsonValueKind.String
            ? NullIfBlank(fEl.GetString())
            : defaults.FooterText;

        // Blok şablonu: ayrıştırıcı bir blok listesi döndürürse cari ve sipariş notu
        // bayrakları yok sayılıp her zaman açık kabul edilir.
        var blocks = ReceiptBlockParser.FromConfig(root);

        // Any JSON object root yields FromTemplate true, even "{}" with no keys, so
        // PrintFooterText then returns the footer. Company and other column flags default to true
        // whatever the document type, while ShowVatBreakdown, unit price, line total, ShowCari and
        // ShowCariBakiye keep the per-type defaults.
        return new ReceiptTemplateSettings(
            Title: title,
            FooterText: footer,
            FooterText2: NullIfBlank(S("altBilgi2")),
            ShowCari: blocks is not null || B("showCari", defaults.ShowCari),
            ShowCariBakiye: blocks is not null || B("showCariBakiye", defaults.ShowCariBakiye),
            CompanyVisibility: new(
                ShowName:    B("showFirmaAdi", true),
                ShowAddress: B("showFirmaAdres", true),
                ShowPhone:   B("showFirmaTelefon", true),
                ShowTaxInfo:   B("showFirmaVergiNo", true)),
            Layout: new(
                ShowBranch:      B("showSube", true),
                ShowTerminal:    B("showKasa", true),
                ShowCashier:     B("showKasiyer", true),
                ShowDateTime:    B("showTarihSaat", true),
                ShowVatBreakdown: B("showKdvDokumu", defaults.Layout.ShowVatBreakdown),
                ShowLineDiscount: B("showSatirIndirimi", true),
                ShowTotalInWords: B("showToplamYaziyla", false),
                ShowUnitPrice:   Col("price", defaults.Layout.ShowUnitPrice),
                ShowLineTotal:   Col("total", defaults.Layout.ShowLineTotal),
                ShowLineNote:    B("showSatirAciklama", true),
                ShowLogo:        B("showLogo", true),
                ShowLineUnit:    Col("unit", true),
                ShowLineVatRate: Col("vat", false),
                ShowLineBarcode: B("showSatirBarkod", false),
                BoldText:        IsBold(S("fontDensity"))),
            ShowQr: B("showQr", false),
            QrContent: NullIfBlank(S("qrContent")),
            CustomSections: sections,
            ShowOrderNote: blocks is not null || B("showSiparisNotu", true),
            FromTemplate: true,
            Blocks: blocks);

        // Only JSON true/false count. The string "true", 1 or null all fall back to the default.
        bool B(string p, bool d)
            => root.TryGetProperty(p, out var v)
                && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean()
                : d;

        string? S(string p)
            => root.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;

        // Column flags live in the nested "lineColumns" object, not at the root. A missing or
        // non-object "lineColumns" gives the default for every column.
        bool Col(string name, bool d = true)
            => root.TryGetProperty("lineColumns", out var cols)
               && cols.ValueKind == JsonValueKind.Object
               && cols.TryGetProperty(name, out var v)
               && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? v.GetBoolean()
                    : d;
    }

    /// <summary>
    /// Fiş türünü (<see cref="ReceiptKind"/>) ve veresiye bayrağını şablon kaydının belge türü
    /// anahtarına çevirir (bkz. <see cref="Default"/>).
    /// </summary>
    public static string DocumentTypeFor(ReceiptKind kind, bool veresiye = false) => kind switch
    {
        ReceiptKind.IadeFisi       => "IADE_FISI",
        ReceiptKind.HediyeFisi     => "HEDIYE_FISI",
        ReceiptKind.AlisFisi       => "ALIS_FISI",
        ReceiptKind.TahsilatMakbuzu => "TAHSILAT_MAKBUZU",
        _ => veresiye ? "VERESIYE_MAKBUZU" : "SATIS_FISI"
    };

    /// <summary>"bold" dışındaki tüm yoğunluklar normal.</summary>
    public static bool IsBold(string? fontDensity) => fontDensity == "bold";

    /// <summary>
    /// Basılacak QR içeriği: <see cref="ShowQr"/> kapalıysa null, açıksa <see cref="QrContent"/>.
    /// </summary>
    public string? EffectiveQrContent => ShowQr ? QrContent : null;

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(ReceiptTemplateSettings)).Append(" { ");
        // PrintMembers always returns true, so a space always comes before the closing brace.
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly full. This stops
        // deeply nested member ToString calls from overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Title = ");
        builder.Append(Title);
        builder.Append(", FooterText = ");
        builder.Append(FooterText);
        builder.Append(", FooterText2 = ");
        builder.Append(FooterText2);
        builder.Append(", ShowCari = ");
        builder.Append(ShowCari.ToString());
        builder.Append(", ShowCariBakiye = ");
        builder.Append(ShowCariBakiye.ToString());
        builder.Append(", CompanyVisibility = ");
        builder.Append(CompanyVisibility);
        builder.Append(", Layout = ");
        builder.Append(Layout);
        builder.Append(", ShowQr = ");
        builder.Append(ShowQr.ToString());
        builder.Append(", QrContent = ");
        builder.Append(QrContent);
        builder.Append(", CustomSections = ");
        // The list is appended through its own ToString, which gives its type name rather than its
        // items. Blocks below behaves the same.
        builder.Append(CustomSections);
        builder.Append(", ShowOrderNote = ");
        builder.Append(ShowOrderNote.ToString());
        builder.Append(", FromTemplate = ");
        builder.Append(FromTemplate.ToString());
        builder.Append(", Blocks = ");
        builder.Append(Blocks);
        // The derived values are printed as well, so the output shows what the print path will
        // actually use.
        builder.Append(", PrintFooterText = ");
        builder.Append(PrintFooterText);
        builder.Append(", EffectiveQrContent = ");
        builder.Append(EffectiveQrContent);
        return true;

    }
}
