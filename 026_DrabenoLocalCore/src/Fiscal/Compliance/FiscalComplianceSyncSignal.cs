using System.Threading;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Coalescing nudge from the middleware audit path to the sync worker. Repeated signals
/// collapse to one pass at least <c>SignalDebounce</c> after the first. Quiet event types
/// (own acks + observability) never nudge, which is the loop breaker.
/// </summary>
public sealed class FiscalComplianceSyncSignal
{
    private static readonly HashSet<string> Quiet = new(StringComparer.Ordinal)
    {
        "FiscalComplianceChecked",
        "NoticePresented",
        "NoticeAcknowledged",
        "RegulationViewed",
    };

    /// <summary>
    /// Zero means nothing is pending.
    /// </summary>
    private long _pendingTicks;

    public void Notify(string eventType, DateTimeOffset at)
    {
        if (Quiet.Contains(eventType)) return;
        // This sets the value only when nothing is pending, so the earliest timestamp wins. Later
        // signals never push the debounce back.
        Interlocked.CompareExchange(ref _pendingTicks, at.UtcTicks, 0);
    }

    public DateTimeOffset? Take()
    {
        var ticks = Interlocked.Exchange(ref _pendingTicks, 0);
        return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    public DateTimeOffset? Peek()
    {
        var ticks = Interlocked.Read(ref _pendingTicks);
        return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
    }
}
