using System.Collections.Concurrent;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Tenant/şube başına bekleyen fiş sayısı için kısa ömürlü (<see cref="Ttl"/>) önbellek.
///
/// <para>
/// Geçersizleme <see cref="FiscalPendingSignal"/> üretim sayaçlarıyla yapılır: tenant bazlı
/// (<see cref="Invalidate"/>) ya da tüm tenant'lar için (<see cref="InvalidateAll"/>).
/// </para>
/// <para>
/// Yarış engeli <see cref="FiscalPendingLookup"/>: isabet olmayan okumanın snapshot'ı (okuma anı
/// + tenant üretim sayacı). <c>COUNT</c> sırasında araya bir geçersizleme girerse sonuç
/// önbelleğe yazılmaz.
/// </para>
/// </summary>
public sealed class FiscalPendingCountCache
{
    /// <summary>Önbellekteki değerin geçerli olduğu süre.</summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Entries are per tenant and branch, but generations are per tenant, so one tenant
    /// invalidation stales all of its branches.
    /// </summary>
    private readonly ConcurrentDictionary<(string TenantId, string BranchId), Entry> _entries = new();
    private readonly TimeProvider _clock;
    private readonly FiscalPendingSignal _signal;

    public FiscalPendingCountCache(TimeProvider clock)
        : this(clock, FiscalPendingSignal.Shared)
    {
    }

    internal FiscalPendingCountCache(TimeProvider clock, FiscalPendingSignal signal)
    {
        _clock = clock;
        _signal = signal;
    }

    /// <summary>
    /// Tenant'ın önbelleğe alınmış sayılarını paylaşılan sinyal üzerinden geçersizler.
    /// </summary>
    public static void Invalidate(string tenantId) => FiscalPendingSignal.Shared.Invalidate(tenantId);

    /// <summary>
    /// Tüm tenant'ların önbelleğe alınmış sayılarını geçersizler.
    /// </summary>
    public static void InvalidateAll() => FiscalPendingSignal.Shared.InvalidateAll();

    public async Task<long> GetOrCountAsync(string tenantId, string branchId, Func<Task<long>> count)
    {
        var lookup = Peek(tenantId, branchId);
        if (lookup.Hit) return lookup.Count;

        // Concurrent misses each run their own count. Nothing merges them.
        var value = await count();
        // The entry is stamped with the Peek time, not the finish time, so the time spent counting
        // uses up part of the TTL.
        Store(lookup, value);
        return value;
    }

    /// <summary>
    /// Önden bakış; isabet varsa ömür içindeki değer, yoksa snapshot taşıyan <see cref="FiscalPendingLookup"/>
    /// (isabet olmayan okumanın <c>COUNT</c>'u <see cref="Store"/> ile snapshot'a karşı kaydedilmeli).
    /// </summary>
    public FiscalPendingLookup Peek(string tenantId, string branchId)
    {
        var key = (tenantId, branchId);
        var now = _clock.GetUtcNow();
        var generation = _signal.GenerationOf(tenantId);
        // A generation mismatch counts as a miss. The stale entry stays until a later Store
        // overwrites it.
        if (_entries.TryGetValue(key, out var entry) && entry.Generation == generation)
        {
            var age = now - entry.At;
            // A negative age, from the clock moving back, is a miss. For an entry stored at
            // 10:00:00, a read at 10:00:14 hits and a read at 10:00:15 misses.
            if (age >= TimeSpan.Zero && age < Ttl)
                return new FiscalPendingLookup(tenantId, branchId, true, entry.Count, now, generation);
        }
        return new FiscalPendingLookup(tenantId, branchId, false, default, now, generation);
    }

    /// <summary>
    /// İsabet olmayan okumanın <c>COUNT</c> sonucunu yalnız snapshot hâlâ geçerliyse (arada tenant
    /// ya da genel geçersizleme olmadıysa) önbelleğe alır.
    /// </summary>
    public void Store(FiscalPendingLookup lookup, long value)
    {
        if (lookup.Hit) return;
        // If an invalidation lands after Peek, the generations differ. The fresh count is still
        // returned to the caller but is not cached.
        if (_signal.GenerationOf(lookup.TenantId) == lookup.Generation)
            _entries[(lookup.TenantId, lookup.BranchId)] = new Entry(value, lookup.At, lookup.Generation);
    }

    private sealed record Entry(long Count, DateTimeOffset At, long Generation);
}
