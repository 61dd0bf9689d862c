/*
 * Locks out maintenance updates once five failures fall within a sliding ten-minute span. Each
 * call first drops failures older than the window, so the queue holds only recent timestamps,
 * oldest first.
 */
namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Fixed-window attempt counter, in-memory, no I/O — a process restart clears a
/// lockout.
/// </summary>
public sealed class MaintenanceUpdateAttemptLimiter
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _clock;
    private readonly Queue<DateTimeOffset> _failures = new();
    private readonly object _gate = new();

    public MaintenanceUpdateAttemptLimiter(TimeProvider clock) => _clock = clock;

    public bool IsLocked(out TimeSpan retryAfter)
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            Prune(now);
            if (_failures.Count < MaxFailures)
            {
                retryAfter = TimeSpan.Zero;
                return false;
            }
            // Example: the oldest kept failure is at 12:00 and now is 12:04, so the retry comes
            // after 6 minutes, when that failure expires.
            retryAfter = (_failures.Peek() + Window) - now;
            return true;
        }
    }

    public void RecordFailure()
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            Prune(now);
            _failures.Enqueue(now);
        }
    }

    public void Reset()
    {
        lock (_gate) _failures.Clear();
    }

    private void Prune(DateTimeOffset now)
    {
        // A failure exactly ten minutes old counts as expired.
        while (_failures.Count > 0 && _failures.Peek() + Window <= now)
            _failures.Dequeue();
    }
}
