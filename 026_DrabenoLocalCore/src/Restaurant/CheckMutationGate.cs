/*
 * Serializes writes per check id. Each id maps to an Entry holding a one-slot semaphore, a
 * reference count and a settlement cancellation source, and the Entry stays in the concurrent
 * dictionary only while some caller references it. EnterAsync cleans up the ids, takes their
 * semaphores in ordinal order, and returns a lease whose disposal releases them in reverse order.
 * A Settlement-kind entry marks each acquired check as settlement-held and cancels its
 * SettlementStarted source, so callers waiting on that check return Settling instead of the lock.
 * Release swaps in a fresh cancellation source, clears the flag, frees the semaphore and drops the
 * Entry when its count reaches zero.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Lease is non-null only when Status is Entered, and SettlingCheckId is set only with Settling.
/// </summary>
public readonly record struct CheckGateEntry(CheckGateStatus Status, IAsyncDisposable? Lease, string? SettlingCheckId = null);

/// <summary>Adisyon başına (<c>CheckId</c>) kilit. Yazma yolu işlemleri bu kilidi alarak çalışır; kapanış/iptal
/// akışı da <b>aynı kilidi</b> kullanır. Semaphore ile adisyon başına aynı anda en çok bir sahip vardır;
/// bekleme süresi <see cref="DefaultWaitTimeout"/> (ya da verilen süre) ile sınırlıdır.</summary>
public sealed class CheckMutationGate
{
    public static readonly TimeSpan DefaultWaitTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Ordinal comparison matches the Distinct and Order calls in EnterAsync, so the same id string
    /// always reaches the same Entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly TimeSpan _waitTimeout;

    public CheckMutationGate() : this(DefaultWaitTimeout)
    {
    }

    internal CheckMutationGate(TimeSpan waitTimeout)
    {
        _waitTimeout = waitTimeout;
    }

    /// <summary>
    /// Counts live entries; once every caller has released, it falls back to zero.
    /// </summary>
    internal int TrackedCount => _entries.Count;

    public ValueTask<IAsyncDisposable> EnterAsync(string checkId, CancellationToken ct)
        => EnterAsync([checkId], ct);

    public async ValueTask<IAsyncDisposable> EnterAsync(IReadOnlyList<string> checkIds, CancellationToken ct)
    {
        var entry = await EnterAsync(checkIds, CheckLeaseKind.Normal, ct).ConfigureAwait(false);
        return entry.Lease!;
    }

    /// <summary>Kilit yalnız <c>Status == Entered</c> ise alınmış olur ve lease döner; Settling/TimedOut döndüğünde
    /// lease yoktur ve çağıran iş başlatmamalıdır. Settling'de kapanışı süren adisyonun kimliği de döner.
    /// <paramref name="kind"/> Settlement ise kilit alındığı anda adisyon kapanışta olarak işaretlenir ve o adisyonda
    /// bekleyen girişler iptal edilip Settling ile döner.</summary>
    public async ValueTask<CheckGateEntry> EnterAsync(
        IReadOnlyList<string> checkIds,
        CheckLeaseKind kind,
        CancellationToken ct)
    {
        // Blank ids are dropped, duplicates removed and the rest sorted, so every caller locks
        // shared checks in the same order. For example, ["B","A","B"," "] becomes ["A","B"], and
        // two callers on A and B cannot each hold one while waiting for the other.
        var ids = checkIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        // With no usable id, Entered comes back with the shared Empty lease, whose disposal does
        // nothing.
        if (ids.Count == 0) return new CheckGateEntry(CheckGateStatus.Entered, Lease.Empty);

        // This quick check touches no reference counts and returns Settling with the first check
        // already being settled, before any waiting.
        foreach (var id in ids)
        {
            if (_entries.TryGetValue(id, out var current) && current.IsSettlementHeld)
                return new CheckGateEntry(CheckGateStatus.Settling, null, id);
        }

        // All ids share one timeout budget. With the 15-second default, if the first wait takes 10
        // seconds the next gets only 5.
        var started = Stopwatch.GetTimestamp();
        var held = new List<(string Id, Entry Entry)>(ids.Count);
        try
        {
            foreach (var id in ids)
            {
                // Acquire has already raised RefCount, so every exit below that did not take the
                // semaphore must call Release with releaseSemaphore false, or the Entry would
                // never be removed.
                var entry = Acquire(id, ct, out var settlementStarted, out var linked);
                try
                {
                    // This is checked again because settlement may have started between the quick
                    // check and Acquire.
                    if (entry.IsSettlementHeld || settlementStarted.IsCancellationRequested)
                    {
                        Release(id, entry, releaseSemaphore: false);
                        ReleaseAll(held);
                        return new CheckGateEntry(CheckGateStatus.Settling, null, id);
                    }

                    bool acquired;
                    try
                    {
                        // When the budget is spent, remaining is zero or less, the wait is skipped
                        // and the result is TimedOut.
                        var remaining = _waitTimeout - Stopwatch.GetElapsedTime(started);
                        acquired = remaining > TimeSpan.Zero && await entry.Semaphore.WaitAsync(remaining, linked.Token).ConfigureAwait(false);
                    }
                    // Settlement marker callback geç iptal edilirse Settling yarışı; client iptaliyle ayrım
                    // OUTER ct üzerinden — aynı Cancelled sınıfını paylaşmaz.
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested && settlementStarted.IsCancellationRequested)
                    {
                        Release(id, entry, releaseSemaphore: false);
                        ReleaseAll(held);
                        return new CheckGateEntry(CheckGateStatus.Settling, null, id);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Only this entry's reference is dropped here; the outer catch releases
                        // the checks already held once the new exception propagates.
                        Release(id, entry, releaseSemaphore: false);
                        throw new OperationCanceledException(ct);
                    }
                    catch
                    {
                        Release(id, entry, releaseSemaphore: false);
                        throw;
                    }
                    if (!acquired)
                    {
                        Release(id, entry, releaseSemaphore: false);
                        ReleaseAll(held);
                        return new CheckGateEntry(CheckGateStatus.TimedOut, null, null);
                    }
                    held.Add((id, entry));
                }
                finally
                {
                    // The linked source is disposed after each id, whether or not the wait
                    // succeeded.
                    linked.Dispose();
                }

                // Settlement kilidi alındığında bu adisyonda bekleyenler iptal edilir ve Settling ile döner.
                if (kind == CheckLeaseKind.Settlement) StartSettlement(entry);
            }

            // The lease takes ownership of the held list, and disposing it is the only way these
            // semaphores are released.
            return new CheckGateEntry(CheckGateStatus.Entered, new Lease(this, held));
        }
        catch
        {
            // Everything in held had its semaphore taken, so ReleaseAll frees the semaphores as
            // well as the references.
            ReleaseAll(held);
            throw;
        }
    }

    /// <summary>
    /// The loop retries when a concurrent Release has marked the fetched Entry Removed. The lock
    /// makes the Removed check and the RefCount increment atomic with respect to Release. The
    /// current SettlementStarted token is read here because Release may swap in a new source later.
    /// </summary>
    private Entry Acquire(string id, CancellationToken ct, out CancellationToken settlementStarted, out CancellationTokenSource linked)
    {
        while (true)
        {
            var entry = _entries.GetOrAdd(id, _ => new Entry());
            lock (entry)
            {
                if (entry.Removed) continue;

                entry.RefCount++;
                var snapshot = entry.SettlementStarted;
                settlementStarted = snapshot.Token;
                linked = CancellationTokenSource.CreateLinkedTokenSource(ct, settlementStarted);
                return entry;
            }
        }
    }

    /// <summary>
    /// The flag is set before cancelling, so new callers are turned away by the quick check while
    /// existing waiters are woken by the cancellation. The source is read under the lock because
    /// Release replaces it under that lock.
    /// </summary>
    private static void StartSettlement(Entry entry)
    {
        entry.MarkSettlementHeld();
        CancellationTokenSource waitersToCancel;
        lock (entry) waitersToCancel = entry.SettlementStarted;
        waitersToCancel.Cancel();
    }

    /// <summary>
    /// releaseSemaphore is true only for entries whose semaphore this caller holds. A cancelled
    /// source is replaced first so later entrants are not cancelled at once. At a count of zero,
    /// the KeyValuePair overload removes the key only if it still maps to this same Entry.
    /// </summary>
    private void Release(string id, Entry entry, bool releaseSemaphore)
    {
        if (releaseSemaphore)
        {
            lock (entry)
            {
                if (entry.SettlementStarted.IsCancellationRequested)
                {
                    var old = entry.SettlementStarted;
                    entry.SettlementStarted = new CancellationTokenSource();
                    old.Dispose();
                }
            }
            entry.ClearSettlementHeld();
            entry.Semaphore.Release();
        }

        lock (entry)
        {
            entry.RefCount--;
            if (entry.RefCount > 0) return;
            entry.Removed = true;
            _entries.TryRemove(new KeyValuePair<string, Entry>(id, entry));
            entry.SettlementStarted.Dispose();
        }
    }

    private void ReleaseAll(List<(string Id, Entry Entry)> held)
    {
        // Release runs in reverse order of acquisition.
        for (var i = held.Count - 1; i >= 0; i--)
            Release(held[i].Id, held[i].Entry, releaseSemaphore: true);
        held.Clear();
    }

    private sealed class Lease(CheckMutationGate? gate, List<(string Id, Entry Entry)> held) : IAsyncDisposable
    {
        public static readonly Lease Empty = new(null, []);

        private int _disposed;

        public ValueTask DisposeAsync()
        {
            // Interlocked.Exchange lets ReleaseAll run at most once, even if the lease is disposed
            // repeatedly or concurrently.
            if (gate is not null && Interlocked.Exchange(ref _disposed, 1) == 0)
                gate.ReleaseAll(held);
            return ValueTask.CompletedTask;
        }
    }

    private sealed class Entry
    {
        private int _settlementHeld;
        /// <summary>
        /// A single slot allows at most one holder per check at a time.
        /// </summary>
        public SemaphoreSlim Semaphore { get; } = new(1, 1);
        /// <summary>
        /// This source is replaced only inside a lock on the Entry, in Release.
        /// </summary>
        public CancellationTokenSource SettlementStarted = new();
        public int RefCount;
        public bool Removed;
        public bool IsSettlementHeld => Volatile.Read(in _settlementHeld) == 1;
        public void MarkSettlementHeld() => Volatile.Write(ref _settlementHeld, 1);
        public void ClearSettlementHeld() => Volatile.Write(ref _settlementHeld, 0);
    }
}
