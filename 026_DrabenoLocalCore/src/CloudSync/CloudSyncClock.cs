namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Bulut imzalama ve zaman pencereleri için cihaz zamanı: <c>TimeProvider.GetUtcNow()</c> +
/// (varsa) öğrenilmiş saat farkı, isteğe bağlı monotonik tabanın gerisine düşmeyecek şekilde.
/// </summary>
public static class CloudSyncClock
{
    /// <summary>
    /// Saat farkı uygulanmadan güvenilir zaman: <c>max(gerçekSaat, monotonikTabanUtc)</c>.
    /// </summary>
    public static DateTimeOffset TrustedNow(TimeProvider clock, Licensing.IMonotonicClock? monotonic)
        => TrustedNow(clock, monotonic, offset: null);

    /// <summary>
    /// Buluttan öğrenilmiş saat farkıyla güvenilir zaman:
    /// <c>max(gerçekSaat + kayma, monotonikTabanUtc)</c>.
    /// </summary>
    public static DateTimeOffset TrustedNow(
        TimeProvider clock, Licensing.IMonotonicClock? monotonic, CloudClockOffset? offset)
    {
        // The learned offset shifts the wall clock, and a missing offset adds zero. The monotonic
        // floor still takes precedence over the shifted value.
        var drifted = clock.GetUtcNow() + (offset?.Offset ?? TimeSpan.Zero);
        var floor = monotonic?.MonotonicFloorUtc;
        // The floor wins only when it is later than the drifted time, so a clock set backwards
        // never gives an earlier signing time. With no floor, the drifted time is used as is.
        return floor is { } f && f > drifted ? f : drifted;
    }
}
