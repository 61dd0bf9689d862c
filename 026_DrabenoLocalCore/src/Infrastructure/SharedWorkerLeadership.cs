using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Elects one terminal to run the shared background workers against a
/// PostgreSQL database.
///
/// Leadership is a lease row in the shared database. The holder renews it while
/// it is alive; it expires ninety seconds after the last renewal, so another
/// terminal can take over once it lapses.
///
/// With any other database, or without a terminal id, every terminal counts as
/// the leader.
/// </summary>
public sealed class SharedWorkerLeadership
{
    /// <summary>
    /// The lease is three renewals long, so a holder renewing every 30 s can miss two renewals
    /// before it lapses at 90 s.
    /// </summary>
    internal static readonly TimeSpan LeaseDuration = TimeSpan.FromSeconds(90);

    internal static readonly TimeSpan RenewEvery = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A remote terminal can take a lapsed lease only 30 s after expiry, 120 s after the last
    /// renewal. A terminal on the database's machine can take it at 90 s.
    /// </summary>
    internal static readonly TimeSpan RemoteGrace = TimeSpan.FromSeconds(30);

    internal static readonly TimeSpan FollowerPollInterval = TimeSpan.FromSeconds(60);

    internal const string LeaseName = "shared-workers";

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly string? _terminalId;
    private readonly bool _databaseIsLocal;
    private readonly string _leaseName;
    private readonly int _priority;
    private readonly string _label;
    private readonly TimeProvider _clock;
    private readonly ILogger _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null means no decision yet or the last attempt failed. Either way, the next call goes to the
    /// database.
    /// </summary>
    private (bool IsLeader, DateTimeOffset CheckedAt)? _cached;

    /// <summary>
    /// The shared background-work lease.
    /// </summary>
    internal SharedWorkerLeadership(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        string? terminalId,
        bool databaseIsLocal,
        TimeProvider clock,
        ILogger<SharedWorkerLeadership> log)
        : this(factory, dialect, terminalId, databaseIsLocal, clock, log, LeaseName, databaseIsLocal ? 1 : 0, "Paylaşılan arka plan işleri")
    {
    }

    /// <param name="leaseName">Which worker this lease arbitrates.</param>
    /// <param name="priority">
    /// A terminal with a higher value takes the lease from a lower-valued holder.
    /// </param>
    /// <param name="label">Shown in the log lines.</param>
    internal SharedWorkerLeadership(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        string? terminalId,
        bool databaseIsLocal,
        TimeProvider clock,
        ILogger log,
        string leaseName,
        int priority,
        string label)
    {
        _leaseName = leaseName;
        // The priority is written to holder_is_local. The default lease gives 1 to a terminal on
        // the database's machine and 0 to others, so that terminal takes the lease from a remote
        // holder.
        _priority = priority;
        _label = label;
        _factory = factory;
        _dialect = dialect;
        // A blank id counts as absent, which makes this terminal always the leader.
        _terminalId = string.IsNullOrWhiteSpace(terminalId) ? null : terminalId;
        _databaseIsLocal = databaseIsLocal;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Whether this terminal is the one that should run the shared workers right
    /// now. Decides at most once per <see cref="RenewEvery"/> and fails open:
    /// a database that cannot be reached keeps every terminal working, because
    /// duplicate work is a smaller fault than none at all.
    /// </summary>
    public async Task<bool> IsLeaderAsync(CancellationToken ct)
    {
        if (_dialect != SqlDialect.Postgres || _terminalId is null)
        {
            return true;
        }

        // Serializes callers, so concurrent loops share one round-trip per RenewEvery instead of
        // each querying.
        await _gate.WaitAsync(ct);
        try
        {
            var now = _clock.GetUtcNow();
            if (_cached is { } cached && now - cached.CheckedAt < RenewEvery)
            {
                return cached.IsLeader;
            }

            bool leader;
            try
            {
                leader = await TryAcquireOrRenewAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex,
                    "{Label}: kira okunamadı; bu kasa işleri çalıştırmaya devam ediyor.", _label);
                // Clearing the cache makes the next call retry at once rather than after 30 s. The
                // next successful answer is also logged again.
                _cached = null;
                return true;
            }

            // Logs only the first decision and changes, not every renewal.
            if (_cached is null || _cached.Value.IsLeader != leader)
            {
                _log.LogInformation(
                    leader
                        ? "{Label} bu kasada çalışıyor (lider; veritabanı {Where})."
                        : "{Label} başka kasada çalışıyor; bu kasa yalnız kendi işlerini yürütür (veritabanı {Where}).",
                    _label, _databaseIsLocal ? "yerel" : "uzak");
            }

            _cached = (leader, now);
            return leader;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The worker loops' one wait before the next scan.
    ///
    /// The leader waits its own interval. A terminal that does not hold the
    /// lease waits up to <see cref="FollowerPollInterval"/>, checking leadership
    /// every <see cref="RenewEvery"/> and returning as soon as it takes over.
    /// </summary>
    /// <param name="waitForSignal">
    /// The loop's own wait: the given interval plus whatever wakes it early. It
    /// returns <c>true</c> only when the signal fired.
    /// </param>
    public Task<bool> WaitForWorkAsync(
        Func<TimeSpan, CancellationToken, Task<bool>> waitForSignal,
        TimeSpan leaderInterval,
        CancellationToken ct)
    {
        return WaitForWorkAsync(IsLeaderAsync, waitForSignal, leaderInterval, _clock, ct);
    }

    internal static async Task<bool> WaitForWorkAsync(
        Func<CancellationToken, Task<bool>> isLeader,
        Func<TimeSpan, CancellationToken, Task<bool>> waitForSignal,
        TimeSpan leaderInterval,
        TimeProvider clock,
        CancellationToken ct)
    {
        // An interval that already meets the follower cadence does not depend on
        // holding the lease, so do not spend a database round-trip to learn that.
        if (leaderInterval >= FollowerPollInterval || await isLeader(ct))
        {
            // A leader, or any interval of 60 s or more, takes a single wait.
            return await waitForSignal(leaderInterval, ct);
        }

        // The deadline is fixed once, so the leadership checks in between never
        // extend the wait.
        var deadline = clock.GetUtcNow() + FollowerPollInterval;

        while (true)
        {
            var remaining = deadline - clock.GetUtcNow();
            if (remaining <= TimeSpan.Zero)
            {
                return false;
            }

            // Slices are capped at RenewEvery. A 60 s deadline gives two 30 s slices, so at most
            // two leadership checks.
            if (await waitForSignal(remaining < RenewEvery ? remaining : RenewEvery, ct))
            {
                return true;
            }

            // Taking over the lease ends the wait so the caller scans at once.
            if (await isLeader(ct))
            {
                // False because the signal did not fire. Taking the lease alone ends the wait.
                return false;
            }
        }
    }

    /// <summary>
    /// Throws on connection or SQL failure, which IsLeaderAsync turns into fail-open. Expiry is set
    /// and compared with the database's now(), so clock differences between terminals do not
    /// matter.
    /// </summary>
    private async Task<bool> TryAcquireOrRenewAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // One statement, so taking the lease cannot race two terminals into
        // both believing they won.
        //
        // The holder renews freely; anyone else takes the lease once it has
        // lapsed past the grace period, and a higher priority takes it from a
        // lower-priority holder even while it is live.
        var holder = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
INSERT INTO worker_leases (name, holder_terminal, holder_is_local, expires_at, updated_at)
VALUES (@Name, @Me, @Priority, now() + make_interval(secs => @LeaseSeconds), now())
ON CONFLICT (name) DO UPDATE
   SET holder_terminal=EXCLUDED.holder_terminal,
       holder_is_local=EXCLUDED.holder_is_local,
       expires_at=EXCLUDED.expires_at,
       updated_at=EXCLUDED.updated_at
 WHERE worker_leases.holder_terminal=@Me
    OR worker_leases.expires_at < now() - make_interval(secs => @GraceSeconds)
    OR @Priority > worker_leases.holder_is_local
RETURNING holder_terminal
""",
            new
            {
                Name = _leaseName,
                Me = _terminalId,
                Priority = _priority,
                LeaseSeconds = LeaseDuration.TotalSeconds,
                // A terminal on the database's own machine gets no grace period.
                GraceSeconds = _databaseIsLocal ? 0d : RemoteGrace.TotalSeconds,
            },
            cancellationToken: ct));

        // Null means the conflict branch refused: another terminal holds a live
        // lease with equal or higher priority.
        return string.Equals(holder, _terminalId, StringComparison.Ordinal);
    }
}
