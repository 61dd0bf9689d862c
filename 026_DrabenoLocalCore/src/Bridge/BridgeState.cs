/*
 * Holds the bridge loop's status behind one lock. The Mark methods update it as the loop connects,
 * becomes connected, disconnects or is disabled, and Snapshot reads it as a whole. The in-flight
 * count is kept apart with Interlocked operations, so request tasks update it without taking the
 * lock.
 */
namespace Drabeno.LocalCore.Bridge;

/// <summary>Köprü döngüsünün çalışma zamanı durumu.</summary>
public sealed class BridgeState
{
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private bool _enabled;
    private bool _connected;
    private DateTimeOffset? _since;
    private string? _lastError;
    private DateTimeOffset? _lastErrorAt;
    private DateTimeOffset? _reconnectAt;
    /// <summary>
    /// Changed only through Interlocked, outside _gate.
    /// </summary>
    private int _inflight;

    public BridgeState(TimeProvider clock) => _clock = clock;

    /// <summary>Ayarlar'daki "Bağlandı" sinyalinin yerel kaynağı.</summary>
    public bool IsConnected { get { lock (_gate) return _connected; } }
    public int InflightRequests => Volatile.Read(ref _inflight);

    internal int IncrementInflight() => Interlocked.Increment(ref _inflight);
    internal int DecrementInflight() => Interlocked.Decrement(ref _inflight);
    internal void MarkDisabled()
    {
        lock (_gate)
        {
            _enabled = false;
            _connected = false;
            _since = null;
            _reconnectAt = null;
        }
    }
    internal void MarkConnecting()
    {
        lock (_gate)
        {
            _enabled = true;
            _reconnectAt = null;
        }
    }
    internal void MarkConnected()
    {
        lock (_gate)
        {
            _enabled = true;
            _connected = true;
            _since = _clock.GetUtcNow();
            _reconnectAt = null;
        }
    }

    /// <summary>
    /// A blank error leaves the previous error and its time in place. A null reconnectIn clears any
    /// planned reconnect time.
    /// </summary>
    internal void MarkDisconnected(string? error, TimeSpan? reconnectIn)
    {
        lock (_gate)
        {
            _connected = false;
            _since = null;
            if (!string.IsNullOrWhiteSpace(error))
            {
                // Errors longer than 300 characters are cut to their first 300.
                _lastError = error.Length > 300 ? error[..300] : error;
                _lastErrorAt = _clock.GetUtcNow();
            }
            _reconnectAt = reconnectIn is { } wait ? _clock.GetUtcNow() + wait : null;
        }
    }

    public BridgeStatus Snapshot()
    {
        lock (_gate)
        {
            // Reports the reconnect wait as whole seconds, rounded up and never negative. 2.3 s
            // left gives 3, and a time already past gives 0.
            return new BridgeStatus(
                _enabled,
                _connected,
                _since,
                _lastError,
                _lastErrorAt,
                _reconnectAt is { } at
                    ? (int)Math.Max(0, Math.Ceiling((at - _clock.GetUtcNow()).TotalSeconds))
                    : null);
        }
    }
}
