using System.Globalization;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>Fişe basılan zamanlar işletmenin yerel saatinde (İstanbul) biçimlenir.</summary>
public static class ReceiptTime
{
    /// <summary>Damgalanan biçim: gün.ay.yıl saat:dakika — sıfır dolgulu.</summary>
    public const string DateTimeFormat = "dd.MM.yyyy HH:mm";

    /// <summary>Tarih-yalnız biçim.</summary>
    public const string DateFormat = "dd.MM.yyyy";

    /// <summary>Saat-yalnız biçim.</summary>
    public const string TimeFormat = "HH:mm";

    /// <summary>Bu kurulumun yerel saat dilimi: "Europe/Istanbul" ya da Windows'ta
    /// "Turkey Standard Time"; hiçbiri yoksa sabit +03.</summary>
    public static readonly TimeZoneInfo DisplayTimeZone = ResolveIstanbul();

    /// <summary>İşletmenin yerel saati olarak gösterilen zaman.</summary>
    public static DateTimeOffset ToDisplay(DateTimeOffset value)
        => TimeZoneInfo.ConvertTime(value, DisplayTimeZone);

    /// <summary>Yerel saatle, verilen yazı biçiminde.</summary>
    public static string Format(DateTimeOffset value, string format)
        => ToDisplay(value).ToString(format, CultureInfo.InvariantCulture);

    /// <summary>Tarih ve saat: <c>24.12.2017 22:17</c>.</summary>
    public static string DateTime(DateTimeOffset value)
        => Format(value, DateTimeFormat);

    /// <summary>Yalnız tarih: <c>24.12.2017</c>.</summary>
    public static string Date(DateTimeOffset value)
        => Format(value, DateFormat);

    /// <summary>Yalnız saat: <c>22:17</c>.</summary>
    public static string Time(DateTimeOffset value)
        => Format(value, TimeFormat);

    /// <summary>
    /// Windows and IANA zone databases name Istanbul differently, so both ids are tried in order.
    /// </summary>
    private static TimeZoneInfo ResolveIstanbul()
    {
        // Yalnız bulunamama ve bozuk saat dilimi hataları yutulur.
        string[] ids = ["Europe/Istanbul", "Turkey Standard Time"];
        foreach (var id in ids)
        {
            try
            {
                // The first id that resolves wins, and later ids are not tried.
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
                // Bozuk saat dilimi verisinde de sonraki adaya geçilir.
            }
        }

        // This fallback has no daylight-saving rules, so every time is shifted by exactly three
        // hours.
        return TimeZoneInfo.CreateCustomTimeZone("Europe/Istanbul", TimeSpan.FromHours(3), "Europe/Istanbul", "TRT");
    }
}
