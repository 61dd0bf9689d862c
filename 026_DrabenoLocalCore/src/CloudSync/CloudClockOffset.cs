namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Local↔cloud clock offset learned from cloud-supplied server timestamps, used to
/// correct the timestamp in signed requests. The local system clock is NEVER changed.
/// </summary>
public sealed class CloudClockOffset
{
    /// <summary>
    /// Maximum absolute offset accepted from a learned cloud timestamp; a larger
    /// difference is rejected as a forged or malformed timestamp.
    /// </summary>
    public static readonly TimeSpan MaxAbsOffset = TimeSpan.FromDays(7);

    /// <summary>
    /// Below this change the observed offset is treated as noise (RTT + clock
    /// granularity) and the stored offset is left as is.
    /// </summary>
    public static readonly TimeSpan MinMeaningfulDelta = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private TimeSpan _offset = TimeSpan.Zero;
    private DateTimeOffset? _learnedAt;

    /// <summary>Current learned offset relative to the local wall clock (zero until learned): add to <c>UtcNow</c> for the cloud-corrected instant.</summary>
    public TimeSpan Offset
    {
        get { lock (_gate) return _offset; }
    }

    /// <summary>Local wall-clock (UTC) at the instant the offset was learned; null until first learn.</summary>
    public DateTimeOffset? LearnedAt
    {
        get { lock (_gate) return _learnedAt; }
    }

    /// <summary>
    /// Learns the clock offset from a cloud-supplied <paramref name="serverUtc"/>,
    /// compared to the local wall clock. A timestamp further than
    /// ±<see cref="MaxAbsOffset"/> away is rejected. No-op when the stored offset
    /// is already within <see cref="MinMeaningfulDelta"/> of the new observation.
    /// Returns true when the stored offset actually changed.
    /// </summary>
    public bool TryLearn(DateTimeOffset serverUtc, DateTimeOffset localWallUtc, ILogger? log = null)
    {
        // A positive delta means the server clock is ahead of the local clock.
        var delta = serverUtc - localWallUtc;

        // Checked before taking the lock. A rejected timestamp leaves the stored offset and
        // LearnedAt untouched. For example, a server time 8 days away is refused.
        if (delta.Duration() > MaxAbsOffset)
        {
            if (log is not null)
                log.LogError("CloudSync saat farkı {Delta:F0} sn — kabul sınırının ({Max:F0} sn) DIŞINDA; öğrenilmedi. " +
                             "Cihaz saati/RTC kontrol edilmeli (yerel {Local:O}, sunucu {Server:O}).",
                             delta.TotalSeconds, MaxAbsOffset.TotalSeconds, localWallUtc, serverUtc);
            return false;
        }

        lock (_gate)
        {
            // The comparison is against the stored offset, not against zero. With 120 s stored, an
            // observation of 140 s is ignored. Starting from zero, any offset under 30 s is never
            // learned.
            if ((delta - _offset).Duration() < MinMeaningfulDelta) return false;

            var previous = _offset;
            _offset = delta;
            // LearnedAt records the local time passed in, not the server time.
            _learnedAt = localWallUtc;
            if (log is not null)
                log.LogWarning("CloudSync saat farkı öğrenildi: sunucu − yerel = {Delta:F0} sn (önceki {Previous:F0} sn). " +
                               "Bulut istekleri düzeltilmiş damgayla imzalanacak; sistem saati DEĞİŞTİRİLMEDİ, düzeltilmesi önerilir.",
                               delta.TotalSeconds, previous.TotalSeconds);
            return true;
        }
    }

    /// <summary>Drops the learned offset back to zero.</summary>
    public void Reset()
    {
        lock (_gate) { _offset = TimeSpan.Zero; _learnedAt = null; }
    }
}
