namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Thread-safe schema-ahead recovery snapshot for the Local Core health and launcher APIs.
/// </summary>
public sealed class SchemaAheadRecoveryState
{
    public const string Idle = "idle";
    public const string Checking = "checking";
    public const string Installing = "installing";
    public const string RetryLater = "retry_later";
    public const string ManualRequired = "manual_required";

    public sealed record Snapshot(
        string Status,
        string? Code,
        string? TargetVersion,
        int Attempts,
        DateTimeOffset? UpdatedUtc);

    /// <summary>
    /// Each Set swaps in a whole new record, so readers never see a mix of two snapshots.
    /// </summary>
    private volatile Snapshot _current = new(Idle, null, null, 0, null);
    private CancellationTokenSource _wake = new();
    private long _lastRetryTicks; // 0 = no admitted retry yet
    public static readonly TimeSpan RetryMinInterval = TimeSpan.FromMinutes(1);

    public Snapshot Current => _current;

    public CancellationToken WakeToken => Volatile.Read(ref _wake).Token;

    /// <summary>
    /// The timestamp comes from the wall clock, not from any time passed to RequestRetry.
    /// </summary>
    public void Set(string status, string? code, string? targetVersion, int attempts) =>
        _current = new Snapshot(status, code, targetVersion, attempts, DateTimeOffset.UtcNow);

    /// <summary>
    /// Wakes the loop (by cancelling the current wake source) iff the last admitted
    /// retry was at least RetryMinInterval ago. Returns whether the retry was admitted.
    /// </summary>
    public bool RequestRetry(DateTimeOffset? now = null)
    {
        var ticks = (now ?? DateTimeOffset.UtcNow).UtcTicks;
        var last = Interlocked.Read(ref _lastRetryTicks);
        // Zero means no retry has been admitted yet, so the first request always passes. Example:
        // with the last retry at 12:00:00, 12:00:40 is refused and 12:01:00 is admitted.
        if (last != 0 && ticks - last < RetryMinInterval.Ticks) return false;
        // When two callers read the same last value, only one wins. The other returns false.
        if (Interlocked.CompareExchange(ref _lastRetryTicks, ticks, last) != last) return false;
        // The swap happens before the cancel, so WakeToken readers after this point get a fresh,
        // uncancelled token.
        var retired = Interlocked.Exchange(ref _wake, new CancellationTokenSource());
        retired.Cancel();
        return true;
    }
}
