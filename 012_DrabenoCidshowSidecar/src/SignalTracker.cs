namespace Drabeno.CidshowSidecar;

/// <summary>
/// The hardware state kept for heartbeats (architecture decision #3).
///
/// <para>The state changes on the receiving thread, but heartbeats are sent from the main loop.
/// This type keeps that boundary clean: it holds only plain values, and all reading and transition
/// decisions happen on the main thread.</para>
///
/// <para>Debounce, simply: a new state must persist for <see cref="Debounce"/> before it is
/// reported — no alarm on a momentary dropout. After the first send a state reports again every
/// <see cref="Period"/> (60s), so the office does not mistake a healthy sidecar for a silent one.
/// The first report waits the same 2s: if the cable is gone on startup, one heartbeat carrying
/// "disconnected" is enough.</para>
/// </summary>
public sealed class SignalTracker
{
    public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan Period = TimeSpan.FromSeconds(60);

    /// <summary>The T3000 DLL overwrites its signal buffer every ~50 ms even during a disconnect,
    /// so silence is not waited for: past this a stale/idle device stops getting packets.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(10);

    private readonly DateTimeOffset _startedAt;
    private SignalMessage? _last;
    private StateKey? _currentKey;
    private DateTimeOffset _keyChangedAt;
    private StateKey? _sentKey;
    private DateTimeOffset? _sentAt;

    public SignalTracker(DateTimeOffset startedAt)
    {
        _startedAt = startedAt;
        _keyChangedAt = startedAt;
    }

    /// <summary>A signal message arrived (receiving thread). True if the state key changed.</summary>
    public bool Observe(SignalMessage m)
    {
        _last = m;
        return UpdateKey(m.ReceivedAtUtc);
    }

    /// <summary>Time-driven re-evaluation from the main loop. True when a heartbeat is due.</summary>
    public bool ShouldSend(DateTimeOffset now)
    {
        UpdateKey(now);

        // Before the first send, both the startup time and the current state must be at least
        // Debounce old, so a heartbeat never goes out earlier than two seconds after start.
        if (_sentAt is null)
            return now - _startedAt >= Debounce && now - _keyChangedAt >= Debounce;

        // A changed state is sent only once it has held for Debounce; a flap back to the sent key
        // before then clears the mismatch and sends nothing.
        if (_currentKey != _sentKey && now - _keyChangedAt >= Debounce)
            return true;

        return now - _sentAt.Value >= Period;
    }

    public HardwareSnapshot Snapshot(DateTimeOffset now)
    {
        UpdateKey(now);

        // No message ever arrived, so every field is unknown rather than disconnected.
        if (_last is null)
            return new HardwareSnapshot(null, null, null, null);

        var key = _currentKey!.Value;
        return new HardwareSnapshot(
            key.Connected,
            string.IsNullOrEmpty(key.Model) ? null : key.Model,
            string.IsNullOrEmpty(key.Serial) ? null : key.Serial,
            new[] { _last.S1, _last.S2, _last.S3, _last.S4 });
    }

    public void MarkSent(DateTimeOffset now)
    {
        UpdateKey(now);
        _sentKey = _currentKey;
        _sentAt = now;
    }

    private bool UpdateKey(DateTimeOffset now)
    {
        if (_last is null) return false;

        // Staleness is judged against the caller's clock, so a silent source turns into a
        // disconnected key purely by time passing.
        var stale = now - _last.ReceivedAtUtc >= StaleAfter;
        var model = (_last.DeviceModel ?? string.Empty).Trim();
        var serial = (_last.DeviceSerial ?? string.Empty).Trim();
        var key = stale
            ? new StateKey(false, string.Empty, string.Empty)
            : new StateKey(model.Length > 0, model, serial);

        if (_currentKey == key) return false;

        _currentKey = key;
        // A stale key dates from when it became stale, not from now, so the debounce can already
        // be satisfied: a last packet at 0s, checked at 15s, gives a change time of 10s.
        _keyChangedAt = stale ? _last.ReceivedAtUtc + StaleAfter : _last.ReceivedAtUtc;
        // Clamping keeps the change time from lying in the future when a message timestamp runs
        // ahead of the caller's clock.
        if (_keyChangedAt > now) _keyChangedAt = now;
        return true;
    }

    /// <summary>The state that matters for reporting. Lines are deliberately left out of the key:
    /// the signal level fluctuates while connected, and every four-ring flap must not count as a
    /// state change. Lines only appear in the snapshot.</summary>
    private readonly record struct StateKey(bool? Connected, string Model, string Serial);
}
