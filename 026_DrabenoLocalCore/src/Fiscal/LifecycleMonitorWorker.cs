using System.Globalization;

namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>
/// Log satırlarındaki süre metni (ör. <c>45sn</c>, <c>3dk 20sn</c>, <c>2sa 5dk</c>, <c>1g 4sa</c>).
/// </summary>
public static partial class LifecycleMonitorWorker
{
    public static string Duration(TimeSpan value)
    {
        // Negatif süre (saat geri alınmışsa) sıfır yazılır.
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        var c = CultureInfo.InvariantCulture;
        if (value.TotalMinutes < 1) return ((int)value.TotalSeconds).ToString(c) + "sn";
        if (value.TotalHours < 1) return string.Create(c, $"{(int)value.TotalMinutes}dk {value.Seconds}sn");
        if (value.TotalDays < 1) return string.Create(c, $"{(int)value.TotalHours}sa {value.Minutes}dk");
        return string.Create(c, $"{(int)value.TotalDays}g {value.Hours}sa");
    }
}
