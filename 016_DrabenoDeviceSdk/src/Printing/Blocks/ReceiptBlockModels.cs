using System.Globalization;

namespace Drabeno.DeviceSdk.Printing.Blocks;

/// <summary>Tasarımcının tek bloğu: tip, görünürlük, stil, koşul ve tipine özgü ayarlar.</summary>
public sealed record ReceiptBlock(
    string Id,
    string Type,
    bool Hidden,
    ReceiptBlockStyle Style,
    ReceiptBlockCondition? Condition,
    ReceiptBlockProps Props);

/// <summary>Blok yazı stili; null alan varsayılanı bırakır.</summary>
public sealed record ReceiptBlockStyle(
    TextAlign? Align,
    bool? Bold,
    bool? Underline,
    int? WidthMultiplier,
    int? HeightMultiplier)
{
    public static ReceiptBlockStyle Empty { get; } = new(null, null, null, null, null);
}

/// <summary>Blok koşulu: tek karşılaştırma ya da AND/OR grubu.</summary>
public abstract record ReceiptBlockCondition
{
    public sealed record Single(string Field, string Operator, string? Value) : ReceiptBlockCondition;

    /// <summary>Any true ise OR, değilse AND.</summary>
    public sealed record Group(bool Any, IReadOnlyList<ReceiptBlockCondition> Conditions) : ReceiptBlockCondition;
}

/// <summary>
/// Bloğun ham ayarları (bool, long, double ya da string); okuyucular eksik ya da yanlış tipte
/// değerde varsayılanı döndürür.
/// </summary>
public sealed class ReceiptBlockProps
{
    public static ReceiptBlockProps Empty { get; } = new(new Dictionary<string, object?>());

    private readonly IReadOnlyDictionary<string, object?> _values;

    public ReceiptBlockProps(IReadOnlyDictionary<string, object?> values) => _values = values;

    public bool Bool(string key, bool defaultValue = false) =>
        _values.TryGetValue(key, out var value) && value is bool b ? b : defaultValue;

    public string? String(string key) =>
        _values.TryGetValue(key, out var value) ? value as string : null;

    public string Text(string key, string defaultValue = "") => String(key) ?? defaultValue;

    /// <summary>Sayı [min, max] aralığına sıkıştırılır; kesirli değer yuvarlanır.</summary>
    public int Int(string key, int defaultValue, int min, int max)
    {
        _values.TryGetValue(key, out var value);
        long? number = value switch
        {
            long l => l,
            double d => (long)Math.Round(d),
            string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null,
        };
        return number is { } n ? (int)Math.Clamp(n, min, max) : defaultValue;
    }
}

/// <summary>
/// Blok ailesi: satış fişi, hazırlık/mutfak fişi ya da bloksuz sabit şablon. Kitchen, Ticket'ın
/// diğer adıdır.
/// </summary>
public enum ReceiptBlockFamily
{
    Sale,
    Ticket,
    Fixed,
    Kitchen = Ticket
}

/// <summary>Ailelere göre geçerli ve zorunlu blok tipleri.</summary>
public static class ReceiptBlockTypes
{
    private static readonly IReadOnlySet<string> Common = Set(
        "text", "rule", "spacer", "qr", "barcode", "image", "logo", "company", "queueNo");

    private static readonly IReadOnlySet<string> Sale = Set(
        "title", "reprintStamp", "meta", "customer", "lines", "totals", "grandTotal", "inWords", "payments",
        "fiscalNo", "proCari");

    private static readonly IReadOnlySet<string> Ticket = Set(
        "station", "reprintStamp", "banner", "orderInfo", "customer", "items", "totals", "orderTotal", "saleNote",
        "parkedCode", "infoWarning");

    private static readonly IReadOnlySet<string> SaleRequired = Set("reprintStamp", "lines", "grandTotal");
    private static readonly IReadOnlySet<string> TicketRequired = Set("reprintStamp", "banner", "items", "infoWarning");
    private static readonly IReadOnlySet<string> None = Set();

    public static bool IsKnown(string type, ReceiptBlockFamily family) => family switch
    {
        ReceiptBlockFamily.Sale => Common.Contains(type) || Sale.Contains(type),
        ReceiptBlockFamily.Ticket => Common.Contains(type) || Ticket.Contains(type),
        _ => false,
    };

    /// <summary>Gizlenemeyen, koşula bağlanamayan ve eksikse varsayılanla basılan tipler.</summary>
    public static IReadOnlySet<string> Required(ReceiptBlockFamily family) => family switch
    {
        ReceiptBlockFamily.Sale => SaleRequired,
        ReceiptBlockFamily.Ticket => TicketRequired,
        _ => None,
    };

    private static IReadOnlySet<string> Set(params string[] types) => new HashSet<string>(types, StringComparer.Ordinal);
}

/// <summary>Blok basıcılarının ortak bağlamı.</summary>
public sealed record BlockRenderContext(
    ReceiptPrinterProfile Profile,
    int Width,
    ReceiptStrings Strings,
    ReceiptVariables Variables)
{
    public ReceiptCompanyInfo? Company { get; init; }
    public int? QueueNo { get; init; }
}
