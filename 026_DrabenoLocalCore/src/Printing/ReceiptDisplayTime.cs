using System.Globalization;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.LocalCore.Printing;

/// <summary>UTC dönüşümü history satırları ve `/history/{id}` yanıtı için tek nokta.</summary>
public static class ReceiptDisplayTime
{
    public static readonly TimeZoneInfo IstanbulTimeZone = ReceiptTime.DisplayTimeZone;

    public static DateTimeOffset ToLocal(DateTimeOffset utc) => TimeZoneInfo.ConvertTime(utc, IstanbulTimeZone);

    /// <summary>
    /// Text without an offset is treated as UTC; malformed text throws
    /// FormatException.
    /// </summary>
    public static DateTimeOffset ToLocal(string utcText) => ToLocal(DateTimeOffset.Parse(utcText, null, DateTimeStyles.AssumeUniversal));
}
