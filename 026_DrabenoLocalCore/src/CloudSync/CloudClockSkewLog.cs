namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Log throttle for local↔cloud clock skew: instead of one warning per cloud call,
/// decides when a line is worth writing — the first warning, a significant change,
/// a periodic summary and the recovery.
/// </summary>
public sealed class CloudClockSkewLog
{
    /// <summary>One summary line per half hour of sustained skew — enough to keep
    /// a "this box still has a wrong clock" breadcrumb without filling the log.</summary>
    public static readonly TimeSpan SummaryInterval = TimeSpan.FromMinutes(30);
    /// <summary>Skew at or above this opens an episode.</summary>
    public const double WarnSeconds = 60;
    /// <summary>Hysteresis floor: an open episode is closed only below this.</summary>
    public const double RecoverSeconds = 45;
    /// <summary>A skew change this large is reported on its own line.</summary>
    public const double ChangeSeconds = 30;

    private readonly object _gate = new();
    private volatile bool _active;
    private TimeSpan _startedAt;
    private TimeSpan _lastLineAt;
    private double _announcedSkew;
    private long _sinceLine;
    private long _total;

    /// <summary>True while a sustained skew episode is open (diagnostics only).</summary>
    public bool Active => _active;

    /// <summary>
    /// Decides whether the caller should emit a line; <see cref="ClockSkewLogDecision.None"/> means stay silent.
    /// </summary>
    public ClockSkewLogDecision Decide(double skewSeconds, TimeSpan nowMonotonic)
    {
        // Fast path without the lock. _active is re-checked under the lock, since another thread
        // may open or close an episode in between. The check expects a non-negative magnitude: a
        // negative skew is below every threshold and never warns.
        if (skewSeconds < WarnSeconds && !_active)
            return ClockSkewLogDecision.None;

        lock (_gate)
        {
            if (!_active && skewSeconds < WarnSeconds)
                return ClockSkewLogDecision.None;

            // Hysteresis. A skew between 45 s and 60 s keeps an open episode open but never opens
            // a new one. For example, 50 s stays silent in both states.
            if (_active && skewSeconds < RecoverSeconds)
            {
                _active = false;
                var recovered = new ClockSkewLogDecision(ClockSkewLogKind.Recovered, skewSeconds,
                    _announcedSkew, _total, Since(_startedAt, nowMonotonic));
                // Counters restart here. Skew, start and last-line time are overwritten when the
                // next episode opens.
                _sinceLine = 0;
                _total = 0;
                return recovered;
            }

            if (!_active)
            {
                _active = true;
                _startedAt = nowMonotonic;
                _lastLineAt = nowMonotonic;
                _announcedSkew = skewSeconds;
                _sinceLine = 0;
                _total = 1;
                return new ClockSkewLogDecision(ClockSkewLogKind.WarnFirst, skewSeconds,
                    null, 1, TimeSpan.Zero);
            }

            _sinceLine++;
            _total++;
            // The change is measured against the last announced skew, not the previous sample. A
            // drift of 10 s per call from 70 s reports at 100 s.
            if (Math.Abs(skewSeconds - _announcedSkew) >= ChangeSeconds)
            {
                var previous = _announcedSkew;
                _announcedSkew = skewSeconds;
                _lastLineAt = nowMonotonic;
                var suppressedSinceLast = _sinceLine;
                _sinceLine = 0;
                return new ClockSkewLogDecision(ClockSkewLogKind.WarnChanged, skewSeconds,
                    previous, suppressedSinceLast, Since(_startedAt, nowMonotonic));
            }

            // Timed from the last line of any kind. A change line postpones the next summary by a
            // full interval.
            if (nowMonotonic - _lastLineAt >= SummaryInterval)
            {
                _lastLineAt = nowMonotonic;
                var suppressedSinceLast = _sinceLine;
                _sinceLine = 0;
                return new ClockSkewLogDecision(ClockSkewLogKind.Summary, skewSeconds,
                    null, suppressedSinceLast, Since(_startedAt, nowMonotonic));
            }

            return ClockSkewLogDecision.None;
        }
    }

    /// <summary>
    /// Clamped to zero if the given now is earlier than the episode start.
    /// </summary>
    private static TimeSpan Since(TimeSpan from, TimeSpan now) => now > from ? now - from : TimeSpan.Zero;
}
