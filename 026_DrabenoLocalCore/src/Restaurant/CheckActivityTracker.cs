namespace Drabeno.LocalCore.Restaurant;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

/// <summary>Hesap üzerinde yapılmış tek bir operasyon.</summary>
public sealed record CheckOp(
    System.DateTimeOffset AtUtc,
    string Method,
    string Operation,
    int Status,
    double ElapsedMs,
    string Rid,
    string Client,
    string UserId)
{
    /// <summary>
    /// Elapsed time is rounded to whole milliseconds, so 12.6 prints as "13ms".
    /// </summary>
    public string Format()
        => $"{AtUtc.ToLocalTime():HH:mm:ss.fff} {Method} {Operation} → {Status} {ElapsedMs:F0}ms rid={Rid} istemci={Client ?? "-"} kullanici={UserId ?? "-"}";
}

/// <summary>Hesabın operasyon geçmişinin anlık kopyası: son <c>MaxOps</c> operasyon.</summary>
public sealed record CheckTrail(
    System.DateTimeOffset FirstUtc,
    int TotalOps,
    IReadOnlyList<CheckOp> Ops)
{
    /// <summary>
    /// A null client shows as "-", while null users are skipped. Ordinal comparison treats case
    /// variants as distinct.
    /// </summary>
    public IEnumerable<string> Clients => Ops.Select(o => o.Client ?? "-").Distinct(StringComparer.Ordinal);
    public IEnumerable<string> Users => Ops.Where(o => o.UserId is not null).Select(o => o.UserId!).Distinct(StringComparer.Ordinal);
}

/// <summary>Hesap başına olay feed'i — son <see cref="MaxOps"/> operasyon, bellekte. Raporlayıcı buradan okur.</summary>
public sealed class CheckActivityTracker
{
    public const int MaxOps = 30;

    /// <remarks>
    /// Hesap başına tampon <c>MaxOps</c> ile sınırlı; izlenen hesap sayısı da bu sert üst sınırla
    /// sınırlanır. Sınıra ulaşıldığında yeni hesap eklenmeden önce en eski girdiler silinir.
    /// </remarks>
    private const int MaxChecks = 1000;

    private readonly ConcurrentDictionary<string, Entry> _checks = new(StringComparer.Ordinal);

    public void Record(string checkId, CheckOp op)
    {
        // Eviction runs only when a new check would be added. Checks already tracked keep
        // recording at the cap.
        if (_checks.Count >= MaxChecks && !_checks.ContainsKey(checkId)) EvictOldest();

        var entry = _checks.GetOrAdd(checkId, _ => new Entry(op.AtUtc));
        // Locking the entry keeps the queue, Total and LastUtc changing together, so Get never
        // sees them half-updated.
        lock (entry)
        {
            entry.Ops.Enqueue(op);
            // Total counts every operation recorded, so it can exceed MaxOps while Ops keeps only
            // the last 30.
            entry.Total++;
            entry.LastUtc = op.AtUtc;
            while (entry.Ops.Count > MaxOps) entry.Ops.Dequeue();
        }
    }

    /// <summary>Raporlayıcıda kullanılacak, bu an dondurulmuş anlık kopya. Bilinmiyorsa <c>null</c>.</summary>
    public CheckTrail? Get(string checkId)
    {
        if (!_checks.TryGetValue(checkId, out var entry)) return null;
        // The list is copied under the lock, so later Record calls do not change the returned
        // trail.
        lock (entry) return new CheckTrail(entry.FirstUtc, entry.Total, entry.Ops.ToList());
    }

    /// <summary>Hesabın takip kaydını siler.</summary>
    public void Remove(string checkId) => _checks.TryRemove(checkId, out _);

    /// <summary>Son operasyonu en eski olan %10'u düşürür.</summary>
    private void EvictOldest()
    {
        // Drops MaxChecks / 10 = 100 checks with the oldest LastUtc. The whole dictionary is
        // sorted to find them.
        var victims = _checks.OrderBy(kv => kv.Value.LastUtc).Take(MaxChecks / 10).Select(kv => kv.Key).ToList();
        foreach (var key in victims) _checks.TryRemove(key, out _);
    }

    /// <remarks>
    /// Bellek içi: sunucu yeniden başlarsa geçmiş kaybolur.
    /// </remarks>
    private sealed class Entry
    {
        public Entry(System.DateTimeOffset firstUtc) { FirstUtc = firstUtc; LastUtc = firstUtc; Ops = new Queue<CheckOp>(); }
        public System.DateTimeOffset FirstUtc { get; }
        public System.DateTimeOffset LastUtc { get; set; }
        public int Total { get; set; }
        public Queue<CheckOp> Ops { get; }
    }
}
