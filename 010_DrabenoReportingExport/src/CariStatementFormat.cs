/*
 * Holds the customer statement's wording in Turkish and English, plus the formatting of its
 * amounts and export file name, so every renderer draws text and numbers from one place. A label
 * set is picked from a language code, and its source names and operator notes are combined into
 * row descriptions. Amounts arrive as signed long minor units and are formatted with tr-TR
 * conventions. The sign is turned into a debit or credit mark, or a debtor or creditor word,
 * rather than a minus. The file name is built from the customer code or name and the local
 * generation date.
 */
using System.Globalization;

namespace Drabeno.Reporting.Export;

/// <summary>
/// Every display string of the customer statement in one language. The presentation decides
/// which `CariStatementLabels` to hand — never the renderers — so switching the language
/// cannot change a single figure, only its wording.
/// </summary>
public sealed record CariStatementLabels(
    string Title,
    string CustomerHeading,
    string Code,
    string TaxInfo,
    string Phone,
    string Address,
    string Period,
    string AllTime,
    string Date,
    string Description,
    string Borc,
    string Alacak,
    string Balance,
    string Amount,
    string DebitMark,
    string CreditMark,
    string Opening,
    string PeriodBorc,
    string PeriodAlacak,
    string Closing,
    string Debtor,
    string Creditor,
    string Settled,
    string Cancelled,
    string OmittedFormat,
    string NoRecords,
    string Page,
    string GeneratedAt,
    string BusinessSignature,
    string CustomerSignature,
    string Note,
    string Currency,
    string Cashier,
    IReadOnlyDictionary<string, string> Sources)
{
    /// <summary>
    /// Turkish is the fallback set. Its Sources keys are matched ordinally, so lookups are
    /// case-sensitive.
    /// </summary>
    public static readonly CariStatementLabels Turkish = new(
        Title: "Cari Hesap Ekstresi",
        CustomerHeading: "Sayın",
        Code: "Cari Kodu",
        TaxInfo: "VKN / TCKN",
        Phone: "Telefon",
        Address: "Adres",
        Period: "Dönem",
        AllTime: "Tüm zamanlar",
        Date: "Tarih",
        Description: "Açıklama",
        Borc: "Borç",
        Alacak: "Alacak",
        Balance: "Bakiye",
        Amount: "Tutar",
        DebitMark: "(B)",
        CreditMark: "(A)",
        Opening: "Devir",
        PeriodBorc: "Dönem Borç",
        PeriodAlacak: "Dönem Alacak",
        Closing: "Dönem Sonu Bakiyesi",
        Debtor: "Borçlu",
        Creditor: "Alacaklı",
        Settled: "Bakiye yok",
        Cancelled: "iptal",
        OmittedFormat: "Önceki {0} hareket devire dahil edildi.",
        NoRecords: "Bu dönemde hareket yok.",
        Page: "Sayfa",
        GeneratedAt: "Düzenlenme",
        BusinessSignature: "Kaşe / İmza",
        CustomerSignature: "Müşteri Onayı",
        Note: "Bu ekstre bilgi amaçlıdır. Kayıtlarımızla mutabık değilseniz lütfen bizimle iletişime geçiniz.",
        Currency: "TL",
        Cashier: "Kasiyer",
        Sources: new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["satis"] = "Veresiye Satış",
            ["alis"] = "Alış",
            ["tahsilat"] = "Tahsilat",
            ["odeme"] = "Ödeme",
            ["acilis"] = "Açılış Bakiyesi",
            ["manuel"] = "Manuel",
            ["duzeltme"] = "Düzeltme / İptal",
        });

    /// <summary>
    /// Uses the same Sources keys as Turkish, so a stored source resolves the same way whichever
    /// language is chosen.
    /// </summary>
    public static readonly CariStatementLabels English = new(
        Title: "Account Statement",
        CustomerHeading: "To",
        Code: "Account Code",
        TaxInfo: "Tax ID",
        Phone: "Phone",
        Address: "Address",
        Period: "Period",
        AllTime: "All time",
        Date: "Date",
        Description: "Description",
        Borc: "Debit",
        Alacak: "Credit",
        Balance: "Balance",
        Amount: "Amount",
        DebitMark: "(Dr)",
        CreditMark: "(Cr)",
        Opening: "Brought forward",
        PeriodBorc: "Period Debit",
        PeriodAlacak: "Period Credit",
        Closing: "Closing Balance",
        Debtor: "Owes",
        Creditor: "In credit",
        Settled: "No balance",
        Cancelled: "cancelled",
        OmittedFormat: "{0} earlier movements are included in the brought-forward balance.",
        NoRecords: "No movements in this period.",
        Page: "Page",
        GeneratedAt: "Issued",
        BusinessSignature: "Stamp / Signature",
        CustomerSignature: "Customer Approval",
        Note: "This statement is for information. If it does not match your records, please contact us.",
        Currency: "TRY",
        Cashier: "Cashier",
        Sources: new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["satis"] = "Credit Sale",
            ["alis"] = "Purchase",
            ["tahsilat"] = "Collection",
            ["odeme"] = "Payment",
            ["acilis"] = "Opening Balance",
            ["manuel"] = "Manual",
            ["duzeltme"] = "Correction / Cancel",
        });

    /// <summary>
    /// The code is trimmed, then matched by case-insensitive prefix. For example, " EN-us" gives
    /// English, while null, "de" or "tr" give Turkish.
    /// </summary>
    public static CariStatementLabels For(string? language) =>
        language is not null && language.Trim().StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? English
            : Turkish;

    /// <summary>
    /// A null source gives an empty string. A key missing from Sources is returned unchanged as its
    /// own label.
    /// </summary>
    public string SourceName(string? source) =>
        source is null ? string.Empty : Sources.TryGetValue(source, out var name) ? name : source;

    /// <summary>Source label plus the operator's note, in the chosen language.</summary>
    public string Describe(string? source, string? note)
    {
        // For example, source "tahsilat" with note " kasa " in Turkish gives "Tahsilat · kasa".
        var sourceName = SourceName(source);
        // A whitespace-only note trims to empty and is dropped, so only the source name remains.
        var trimmed = note?.Trim();
        // If the source name is empty, the trimmed note stands alone without the separator.
        return string.IsNullOrEmpty(trimmed)
            ? sourceName
            : string.IsNullOrEmpty(sourceName) ? trimmed : $"{sourceName} · {trimmed}";
    }
}

/// <summary>Every numeric string of one statement, kept in exactly one place for all renderers.</summary>
public static class CariStatementFormat
{
    /// <summary>
    /// tr-TR groups digits with dots and uses a comma for decimals. With N2, 123456 minor units
    /// become "1.234,56".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>A magnitude, always positive; direction travels as a word, never a minus sign.</summary>
    public static string Money(long minor) => ((decimal)minor / 100m).ToString("N2", Tr);

    /// <summary>
    /// Money keeps any sign it is given, so the magnitude is taken here. A positive value is marked
    /// as debit and a negative one as credit, so -2500 gives "25,00" followed by the credit mark.
    /// Zero carries no mark.
    /// </summary>
    public static string Balance(long minor, CariStatementLabels labels) =>
        minor == 0
            ? Money(0)
            : Money(Math.Abs(minor)) + " " + (minor > 0 ? labels.DebitMark : labels.CreditMark);

    /// <summary>
    /// The side is chosen only by whether BorcMinor is zero. A row with both sides zero therefore
    /// shows "0,00" with the credit mark.
    /// </summary>
    public static string Movement(CariStatementRow row, CariStatementLabels labels) =>
        row.BorcMinor == 0
            ? Money(row.AlacakMinor) + " " + labels.CreditMark
            : Money(row.BorcMinor) + " " + labels.DebitMark;

    /// <summary>
    /// For example, 150000 in Turkish gives "1.500,00 TL · Borçlu". Zero shows the settled wording
    /// in place of a direction.
    /// </summary>
    public static string BalanceWithState(long minor, CariStatementLabels labels) =>
        minor == 0
            ? $"{Money(0)} {labels.Currency} · {labels.Settled}"
            : $"{Money(Math.Abs(minor))} {labels.Currency} · {(minor > 0 ? labels.Debtor : labels.Creditor)}";

    /// <summary>
    /// The name has the form cari-ekstre_{code}_{yyyyMMdd}.{ext}, so files from different customers
    /// and days differ by name.
    /// </summary>
    public static string FileName(CariStatementDocument document, string extension)
    {
        // A blank customer code falls back to the customer name before sanitizing.
        var code = ReportExportFileNaming.Sanitize(string.IsNullOrWhiteSpace(document.Customer.Code)
            ? document.Customer.Name
            : document.Customer.Code);
        // The date is taken in the statement's own time zone, with the invariant culture so the
        // digits and order stay fixed.
        var date = ReportTime.ToLocal(document.GeneratedAtUtc, document.TimeZone)
            .ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // A leading dot is stripped and the extension lowercased, so ".PDF" becomes "pdf".
        var ext = extension.TrimStart('.').ToLowerInvariant();
        // When sanitizing leaves nothing, the code segment and its underscore are left out
        // entirely.
        return code.Length == 0 ? $"cari-ekstre_{date}.{ext}" : $"cari-ekstre_{code}_{date}.{ext}";
    }
}
