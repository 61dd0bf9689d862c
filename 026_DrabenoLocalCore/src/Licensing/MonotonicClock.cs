/*
 * Keeps a UTC time floor that only moves forward: a starting anchor plus Stopwatch time, raised by
 * trusted times but never lowered.
 */
using System.Diagnostics;

namespace Drabeno.LocalCore.Licensing;

public sealed class MonotonicClock : IMonotonicClock
{
    private readonly Stopwatch _sw;
    private DateTimeOffset _anchor;
    private readonly object _lock = new();

    public MonotonicClock(TimeProvider clock)
    {
        _anchor = clock.GetUtcNow();
        _sw = Stopwatch.StartNew();
    }

    public DateTimeOffset MonotonicFloorUtc
    {
        get { lock (_lock) return _anchor + _sw.Elapsed; }
    }

    public void Anchor(DateTimeOffset trustedNowUtc)
    {
        lock (_lock)
        {
            var current = _anchor + _sw.Elapsed;
            // Example: with a floor of 10:05, a trusted 10:00 keeps 10:05, while a trusted 10:07
            // moves it to 10:07.
            _anchor = trustedNowUtc > current ? trustedNowUtc : current;
            _sw.Restart();
        }
    }
}
