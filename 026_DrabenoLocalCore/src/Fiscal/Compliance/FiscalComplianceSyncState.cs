/*
 * Holds the in-memory status of central compliance sync: a lazily created mutable state object per
 * terminal id, plus global reachability, last error and a not-before time gating the next attempt.
 * The record methods update the global fields under one lock and differ in how they treat the
 * failure counter. A success resets everything, transient failures grow an exponential backoff,
 * global pauses set a fixed delay, and chain errors only record the code. Summary combines the
 * global fields with the first blocked chain into one record.
 */
using System.Collections.Concurrent;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// In-memory status of the central compliance sync: per-terminal chain state plus the
/// global reachability, last error and pause/backoff boundary.
/// </summary>
public sealed class FiscalComplianceSyncState
{
    private readonly ConcurrentDictionary<string, ChainState> _chains = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private DateTimeOffset _globalNotBefore = DateTimeOffset.MinValue;
    private bool _configured;
    private bool? _reachable;
    private DateTimeOffset? _lastSuccess;
    private DateTimeOffset? _lastAttempt;
    private string? _lastError;
    /// <summary>
    /// Consecutive transient failures since the last success; this count sets the backoff exponent.
    /// </summary>
    private int _transientFailures;

    /// <summary>
    /// Created on first request for a terminal id, compared ordinally; later calls return the same
    /// object, which callers change directly without _gate.
    /// </summary>
    public ChainState Chain(string terminalId) => _chains.GetOrAdd(terminalId, static _ => new ChainState());

    public IReadOnlyDictionary<string, ChainState> Chains => _chains;

    public DateTimeOffset GlobalNotBefore { get { lock (_gate) return _globalNotBefore; } }

    public void MarkConfigured(bool configured) { lock (_gate) _configured = configured; }

    public void RecordAttempt(DateTimeOffset at) { lock (_gate) _lastAttempt = at; }

    public void RecordSuccess(DateTimeOffset at)
    {
        lock (_gate)
        {
            _reachable = true;
            _lastSuccess = at;
            _lastError = null;
            _transientFailures = 0;
            _globalNotBefore = DateTimeOffset.MinValue;
        }
    }

    /// <summary>Circuit breaker: bounded exponential backoff, reset on first success.</summary>
    public TimeSpan RecordTransientFailure(DateTimeOffset at, string code, bool reachable)
    {
        lock (_gate)
        {
            _reachable = reachable;
            _lastError = code;
            _transientFailures++;
            // Minutes double per failure and stop doubling at the fifth: failures 1 to 6 give 1,
            // 2, 4, 8, 16, 16 minutes, each also capped by MaxBackoff.
            var backoffMinutes = Math.Min(
                FiscalComplianceSyncService.MaxBackoff.TotalMinutes,
                Math.Pow(2, Math.Min(_transientFailures - 1, 4)));
            var backoff = TimeSpan.FromMinutes(backoffMinutes);
            _globalNotBefore = at + backoff;
            return backoff;
        }
    }

    /// <summary>Global pause for a given delay; does not escalate the breaker.</summary>
    public void RecordGlobalPause(DateTimeOffset at, string code, TimeSpan delay)
    {
        lock (_gate)
        {
            // A pause reply shows central is reachable, and the failure counter is left as is, so
            // the next transient failure continues the existing backoff sequence.
            _reachable = true;
            _lastError = code;
            _globalNotBefore = at + delay;
        }
    }

    /// <summary>Deterministic per-chain rejection: reachable, not a breaker signal.</summary>
    public void RecordChainError(string code)
    {
        // Leaves the not-before time and failure counter untouched, so other chains are not
        // delayed.
        lock (_gate)
        {
            _reachable = true;
            _lastError = code;
        }
    }

    public ComplianceCentralSyncSummary Summary(DateTimeOffset now)
    {
        lock (_gate)
        {
            // Dictionary enumeration order is unspecified, so when several chains are blocked,
            // which reason is reported is not fixed.
            var blocked = _chains.Values.FirstOrDefault(c => c.BlockedReason is not null);
            // NextAttemptAtUtc is null once the not-before time is at or before now, for example
            // MinValue right after a success.
            return new(
                _configured,
                _reachable,
                _lastSuccess,
                _lastAttempt,
                _lastError,
                Blocked: blocked is not null,
                BlockedReason: blocked?.BlockedReason,
                NextAttemptAtUtc: _globalNotBefore > now ? _globalNotBefore : null);
        }
    }

    /// <summary>
    /// Per-terminal bookkeeping with settable properties and no locking of its own.
    /// </summary>
    public sealed class ChainState
    {
        public DateTimeOffset NotBefore { get; set; } = DateTimeOffset.MinValue;
        public long? ResendFrom { get; set; }
        /// <summary>
        /// Starting limits of 200 events and 20 declarations; both are settable per chain.
        /// </summary>
        public int MaxEvents { get; set; } = 200;
        public int MaxDeclarations { get; set; } = 20;
        public string? BlockedReason { get; set; }
        public bool SkipDeclarationsOnce { get; set; }
        public int TooLargeCount { get; set; }
        public string? LastLoggedBlock { get; set; }
    }
}

public sealed record ComplianceCentralSyncSummary(
    bool Configured,
    bool? CentralReachable,
    DateTimeOffset? LastSuccessAtUtc,
    DateTimeOffset? LastAttemptAtUtc,
    string? LastErrorCode,
    bool Blocked,
    string? BlockedReason,
    DateTimeOffset? NextAttemptAtUtc);
