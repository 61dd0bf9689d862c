/*
 * Defines the fixed set of printable document types, each with a string code, a group and a
 * Turkish label, and maps print situations to those codes. Receipts are mapped from their kind and
 * payments. Kitchen preparation slips are mapped from a check's type and whether it came from an
 * online channel, and that can be looked up in the database from a check id. Lookups go through a
 * dictionary keyed by code and built once from the ordered list. The disabled message and the
 * failed printer result both use the same label lookup, so a blocked print reports a readable
 * name.
 */
namespace Drabeno.LocalCore.Printing;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.DeviceSdk.Printing;

/// <summary>Bir belge türü tanımı. Locked=true olanlar (mali fiş/yazarkasa) kapatılamaz, UI'da sabit açık gösterilir.</summary>
public sealed record DocumentPrintDefinition(string Code, string Group, string Label, bool Locked = false);

/// <summary>Tüm belge türlerinin kodlarını, gruplarını ve etiketlerini tutan katalog; belge yazdırma
/// ayarları (DocumentPrintSettings) bu kataloğun kodlarına göre okunur ve yazılır.</summary>
public static class DocumentPrintCatalog
{
    /// <summary>
    /// These codes are the keys stored in document_print_settings.document_code. Renaming one
    /// leaves existing rows for the old code unmatched, so that setting no longer applies.
    /// </summary>
    public const string MaliFis = "MALI_FIS";
    public const string SatisFisi = "SATIS_FISI";
    public const string VeresiyeMakbuzu = "VERESIYE_MAKBUZU";
    public const string IadeFisi = "IADE_FISI";
    public const string AlisFisi = "ALIS_FISI";
    public const string HediyeFisi = "HEDIYE_FISI";
    public const string BilgiFisi = "BILGI_FISI";
    public const string BekletFisi = "BEKLET_FISI";
    public const string TahsilatMakbuzu = "TAHSILAT_MAKBUZU";
    public const string SatisEtiketi = "SATIS_ETIKETI";
    public const string HazirlamaFisiMasa = "HAZIRLAMA_FISI_MASA";
    public const string HazirlamaFisiSelf = "HAZIRLAMA_FISI_SELF";
    public const string HazirlamaFisiPaket = "HAZIRLAMA_FISI_PAKET";
    public const string HazirlamaFisiOnline = "HAZIRLAMA_FISI_ONLINE";
    public const string KuryeFisi = "KURYE_FISI";
    public const string IptalFisi = "IPTAL_FISI";
    public const string NotDegisikligiFisi = "NOT_DEGISIKLIGI_FISI";
    public const string HesapFisi = "HESAP_FISI";
    public const string HazirlamaEtiketi = "HAZIRLAMA_ETIKETI";
    public const string GunSonuRaporu = "GUN_SONU_RAPORU";
    public const string RaporCiktisi = "RAPOR_CIKTISI";
    public const string CariEkstre = "CARI_EKSTRE";

    /// <summary>
    /// Group values only classify entries for display. No logic in this file branches on them.
    /// </summary>
    public const string GroupSales = "SALES";
    public const string GroupOrder = "ORDER";
    public const string GroupReports = "REPORTS";

    /// <summary>
    /// The list order is kept as written, so consumers that enumerate All see sales, then order,
    /// then report documents. MALI_FIS is the only entry with Locked set.
    /// </summary>
    public static readonly IReadOnlyList<DocumentPrintDefinition> All =
    [
        new(MaliFis, GroupSales, "Mali fiş (yazarkasa)", Locked: true),

        new(SatisFisi, GroupSales, "Satış fişi"),
        new(VeresiyeMakbuzu, GroupSales, "Veresiye makbuzu"),
        new(IadeFisi, GroupSales, "İade fişi"),
        new(AlisFisi, GroupSales, "Alış fişi"),
        new(HediyeFisi, GroupSales, "Hediye fişi"),
        new(BilgiFisi, GroupSales, "Bilgi fişi (kasa)"),
        new(BekletFisi, GroupSales, "Beklet fişi"),
        new(TahsilatMakbuzu, GroupSales, "Tahsilat makbuzu"),
        new(SatisEtiketi, GroupSales, "Satış etiketi"),

        new(HazirlamaFisiMasa, GroupOrder, "Hazırlama fişi — masa"),
        new(HazirlamaFisiSelf, GroupOrder, "Hazırlama fişi — self servis / gel-al"),
        new(HazirlamaFisiPaket, GroupOrder, "Hazırlama fişi — paket servis"),
        new(HazirlamaFisiOnline, GroupOrder, "Hazırlama fişi — online sipariş"),
        new(KuryeFisi, GroupOrder, "Kurye / paket fişi"),
        new(IptalFisi, GroupOrder, "Mutfak iptal fişi"),
        new(NotDegisikligiFisi, GroupOrder, "Sipariş notu değişikliği fişi"),
        new(HesapFisi, GroupOrder, "Hesap fişi (masa)"),
        new(HazirlamaEtiketi, GroupOrder, "Hazırlama etiketi"),

        new(GunSonuRaporu, GroupReports, "Gün sonu / vardiya raporu"),
        new(RaporCiktisi, GroupReports, "Rapor çıktıları"),
        new(CariEkstre, GroupReports, "Cari ekstre"),
    ];

    /// <summary>
    /// This is built during static initialization. A duplicate Code added to All would make
    /// ToDictionary throw, and the whole class would then fail to initialize. Comparison is
    /// ordinal, so case must match exactly.
    /// </summary>
    private static readonly Dictionary<string, DocumentPrintDefinition> ByCode =
        All.ToDictionary(d => d.Code, StringComparer.Ordinal);

    /// <summary>
    /// Returns null for any code not in the catalog, including a different casing of a known code.
    /// </summary>
    public static DocumentPrintDefinition? Find(string code) => ByCode.GetValueOrDefault(code);

    /// <summary>
    /// Unknown codes fall back to the raw code string, so messages still name something instead of
    /// being empty.
    /// </summary>
    public static string LabelOf(string code) => ByCode.TryGetValue(code, out var d) ? d.Label : code;

    /// <summary>Fiş türüne göre belge kodu; satış fişinde ödemelerin tümü veresiye ise veresiye makbuzu.</summary>
    public static string CodeForReceipt(ReceiptData data) => data.Kind switch
    {
        ReceiptKind.Refund => IadeFisi,
        ReceiptKind.Purchase => AlisFisi,
        ReceiptKind.Gift => HediyeFisi,
        ReceiptKind.Collection => TahsilatMakbuzu,
        _ => data.Payments.Count > 0 && data.Payments.All(p => p.Method == "CREDIT") ? VeresiyeMakbuzu : SatisFisi,
    };

    /// <summary>
    /// The online flag takes precedence over checkType. checkType is matched case-sensitively, so
    /// anything other than exactly "Delivery" or "Table", including an empty string, yields the
    /// self-service slip.
    /// </summary>
    public static string PreparationCodeFor(string checkType, bool online) => online
        ? HazirlamaFisiOnline
        : checkType switch
        {
            "Delivery" => HazirlamaFisiPaket,
            "Table" => HazirlamaFisiMasa,
            _ => HazirlamaFisiSelf,
        };

    /// <summary>
    /// Decides the preparation slip for a check id by reading its type and online origin inside the
    /// caller's connection and transaction.
    /// </summary>
    public static async Task<string> PreparationCodeForCheckAsync(IDbConnection conn, IDbTransaction? tx, string? checkId, CancellationToken ct)
    {
        // Online is the number of marketplace orders linked to the check, plus 1 when order_source
        // is 'ThirdParty'. For example, zero linked orders and a ThirdParty source give 1, which
        // counts as online. Two linked orders with another source give 2, which is also online.
        var row = await conn.QuerySingleOrDefaultAsync<PreparationScopeRow>(new CommandDefinition(
            @"SELECT c.check_type AS ""CheckType"",
       (SELECT COUNT(*) FROM online_marketplace_orders o WHERE o.check_id=c.id)
       + CASE WHEN c.order_source='ThirdParty' THEN 1 ELSE 0 END AS ""Online""
  FROM restaurant_checks c WHERE c.id=@CheckId",
            new { CheckId = checkId }, tx, cancellationToken: ct));
        // No matching check yields the self-service slip. This includes a null checkId, because
        // c.id=NULL matches no row in SQL.
        return row is null ? HazirlamaFisiSelf : PreparationCodeFor(row.CheckType, row.Online > 0);
    }

    /// <summary>Kapatılmış bir belge türü için ortak hata metni.</summary>
    public static string DisabledMessage(string code) => LabelOf(code) + " yazdırması kapalı (Mühendis Girişi › Belge Yazdırma).";

    /// <summary>
    /// Gives the same error code and message as DocumentPrintDisabledException, but as a failed
    /// result with a Precondition kind instead of a thrown exception. Callers that report through
    /// PrinterResult can refuse the print without catching.
    /// </summary>
    public static PrinterResult<PrintResult> DisabledResult(string code) => PrinterResult<PrintResult>.Fail(
        new PrinterError(PrinterErrorKind.Precondition, DocumentPrintDisabledException.ErrorCode, DisabledMessage(code),
            "document print disabled: " + code, false));

    /// <summary>
    /// The property names match the quoted column aliases in the query, which is how Dapper fills
    /// them.
    /// </summary>
    private sealed class PreparationScopeRow
    {
        public string CheckType { get; set; } = null!;
        /// <summary>
        /// This is long rather than bool because the column is a COUNT(*) plus a CASE sum, which
        /// can exceed 1.
        /// </summary>
        public long Online { get; set; }
    }
}
