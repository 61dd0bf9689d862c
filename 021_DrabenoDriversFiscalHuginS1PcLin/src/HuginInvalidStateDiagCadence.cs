using System;
using System.Collections.Generic;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>
/// Per-key monotonic interval gate for multi-KB Hugin invalid-state diagnostics (warn + envelope raw).
/// The first occurrence for a key always logs; subsequent occurrences within <see cref="Interval"/>
/// are suppressed.
/// Thread-safe for concurrent sessions sharing one process.
/// </summary>
public sealed class HuginInvalidStateDiagCadence
{
    /// <summary>Default minimum gap between diag emissions for the same cadence key.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(30);

    /// <summary>Upper bound on distinct cadence keys retained; exceeding it clears stale entries.</summary>
    public const int MaxKeys = 64;

    private readonly object _gate = new();
    /// <summary>
    /// Keys match ignoring case, so keys differing only in case share one timer.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _lastDiagAt = new(StringComparer.OrdinalIgnoreCase);

    public HuginInvalidStateDiagCadence(TimeSpan? interval = null)
    {
        Interval = interval ?? DefaultInterval;
    }

    public TimeSpan Interval { get; }

    /// <summary>
    /// Returns whether a diag for <paramref name="key"/> may log at <paramref name="nowMonotonic"/>
    /// and records that time when allowed. Denied calls do not advance the timer.
    /// </summary>
    public bool ShouldLog(string key, TimeSpan nowMonotonic)
    {
        lock (_gate)
        {
            // Only a known key logged within Interval is denied, and the stored time is left
            // alone, so suppression ends one Interval after the last allowed log. With 30 minutes,
            // logs at 0 and 29 deny a call at 29; a call at 30 is allowed.
            if (_lastDiagAt.TryGetValue(key, out var lastAt) &&
                nowMonotonic - lastAt < Interval)
            {
                return false;
            }

            // A new key arriving when 64 keys are held wipes every entry, so every key's next call
            // logs again; an existing key never triggers the wipe.
            if (!_lastDiagAt.ContainsKey(key) && _lastDiagAt.Count >= MaxKeys)
            {
                _lastDiagAt.Clear();
            }

            _lastDiagAt[key] = nowMonotonic;
            return true;
        }
    }

    /// <summary>Drops cadence state for <paramref name="key"/> (test/reset helper).</summary>
    public void Forget(string key)
    {
        lock (_gate)
        {
            _lastDiagAt.Remove(key);
        }
    }
}
