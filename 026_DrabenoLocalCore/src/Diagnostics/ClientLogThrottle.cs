/*
 * Allows up to sixty acquisitions per one-minute window, which opens on the first call after the
 * previous window has run a full minute; rejected calls are counted and handed back once, through
 * droppedBefore, when the next window opens.
 */
namespace Drabeno.LocalCore.Diagnostics;

/// <summary>Fixed-window rate limit for client log ingestion.</summary>
public sealed class ClientLogThrottle
{
    public const int PerMinute = 60;

    private readonly object _gate = new();
    /// <summary>
    /// MinValue makes the very first call open a window.
    /// </summary>
    private DateTimeOffset _windowStart = DateTimeOffset.MinValue;
    private int _count;
    private int _dropped;

    public bool TryAcquire(DateTimeOffset now, out int droppedBefore)
    {
        lock (_gate)
        {
            droppedBefore = 0;
            if (now - _windowStart >= TimeSpan.FromMinutes(1))
            {
                droppedBefore = _dropped;
                _windowStart = now;
                _count = 0;
                _dropped = 0;
            }

            if (_count >= PerMinute)
            {
                _dropped++;
                return false;
            }

            _count++;
            return true;
        }
    }
}
