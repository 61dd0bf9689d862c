using System.Globalization;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// Birleşik raporun ortak biçimlendirmesi (kuruşlu para, binde-üç miktar,
/// binlik ayraçlı sayı, %x,x pay) tr-TR kültürüyle.
/// </summary>
public static class UnifiedReportFormat
{
    /// <summary>
    /// tr-TR uses "." for thousands and "," for decimals: 123456 gives "1.234,56".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Parça birimleri: tam sayı miktarlar bu birimlerde birimsiz, çıplak sayı
    /// olarak gösterilir.</summary>
    private static readonly HashSet<string> PieceUnits = new(StringComparer.OrdinalIgnoreCase)
    {
        "adet", "ad", "pcs", "piece", "pc", "ea", "porsiyon", "paket", "kutu", "şişe",
    };

    internal static bool IsPieceUnit(string unit) =>
        unit is not null && (PieceUnits.Contains(unit.Trim()) || string.Equals(unit.Trim(), "koli", StringComparison.OrdinalIgnoreCase));

    /// <summary>Para kösessiz sayı: 12345 → "123,45" (yuz kesirli; işaret "-" öneki).</summary>
    public static string Money(long minor)
    {
        var negative = minor < 0;
        // The absolute value is taken as a decimal, so long.MinValue cannot overflow. The sign is
        // then added by hand: -12345 gives "-123,45".
        var abs = negative ? -(decimal)minor : minor;
        var formatted = (abs / 100m).ToString("#,##0.00", Tr);
        return negative ? "-" + formatted : formatted;
    }

    public static string Count(long count) => count.ToString("#,##0", Tr);

    /// <summary>Basis point (10000 = %100) → "%12,5".</summary>
    public static string Percent(long basisPoints)
    {
        // One decimal place: 1250 gives "%12,5" and 10000 gives "%100,0".
        var value = (decimal)basisPoints / 100m;
        return "%" + value.ToString("0.0", Tr);
    }

    /// <summary>Miktar binde-üçlü: 1500 → "1,5". Tam sayı değer parça birimlerinde
    /// çıplak sayıdır ("2", "3"); ondalık değer temizlenmiş kesir olarak
    /// gösterilir (0,125 → "0,125"), diğer durumlarda girilen birim eklenir.</summary>
    public static string Quantity(long quantityMinor, string? unit)
    {
        const long scale = 1000;
        // Thousandths are used: 2000 "adet" gives "2", 1500 "kg" gives "1,5 kg", and 2000 "kg"
        // gives "2 kg".
        var whole = quantityMinor % scale == 0;
        var numeric = whole
            ? (quantityMinor / scale).ToString("#,##0", Tr)
            : ((decimal)quantityMinor / scale).ToString("#,##0.###", Tr);
        if (string.IsNullOrWhiteSpace(unit) || (whole && PieceUnits.Contains(unit.Trim())))
            return numeric;
        return numeric + " " + unit.Trim();
    }

    /// <summary>Tek hücrenin görüntü dizgesi (tür-bilinçli; PDF/PNG tablo ve Excel
    /// metni aynı dizgeyi yazar — çözülmemiş sayı yok).</summary>
    public static string Cell(UnifiedCell cell) => cell.Kind switch
    {
        "money" => cell.Number is { } m ? Money(m) : string.Empty,
        "count" => cell.Number is { } c2 ? Count(c2) : string.Empty,
        "pct" => cell.Number is { } p ? Percent(p) : string.Empty,
        "qty" => cell.Number is { } q ? Quantity(q, cell.Unit) : string.Empty,
        "text" => cell.Text ?? string.Empty,
        _ => string.Empty,
    };

    /// <summary>
    /// Invariant culture keeps the dd.MM.yyyy pattern fixed no matter which culture the machine
    /// runs under.
    /// </summary>
    public static string LocalDateTime(DateTimeOffset utc, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(utc, zone).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Etiket bitiş sınırı: tam dakikaya denk gelen dönem sonu önceki dakikaya
    /// yaslanır (ör. 10:00:00.000 → 09:59). Saniyesi ya da milisaniyesi olan sınır
    /// olduğu gibi kalır.</summary>
    public static DateTimeOffset InclusiveEnd(DateTimeOffset toUtc) =>
        toUtc.Second == 0 && toUtc.Millisecond == 0
            ? toUtc.AddMinutes(-1)
            : toUtc;
}
