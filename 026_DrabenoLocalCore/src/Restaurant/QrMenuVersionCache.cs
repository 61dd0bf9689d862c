using System.Collections.Concurrent;
using System.Diagnostics;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Memoizes a QR token's published-version answer. Publish (via
/// <see cref="QrMenuPublishRequests.MarkDirtyAsync"/>) and revoke invalidate here; <see cref="Ttl"/> bounds staleness
/// regardless, and a generation fence keeps an invalidation that races a database read from resurrecting a stale answer.</summary>
public static class QrMenuVersionCache
{
    /// <summary>Upper bound on how stale a cached answer may be past its producing publish/revoke.</summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromSeconds(3);

    const int MaxEntries = 4096;   // token flood ceiling
    static readonly ConcurrentDictionary<string, Entry> Entries = new(StringComparer.Ordinal);
    static long _generation;
    static long NowTicks => Stopwatch.GetTimestamp();
    /// <summary>
    /// Stopwatch ticks are monotonic and unaffected by wall-clock changes; at a frequency of
    /// 10,000,000 the 3 s TTL is 30,000,000 ticks.
    /// </summary>
    static long TtlTicks => (long)(Ttl.TotalSeconds * Stopwatch.Frequency);

    /// <summary>Current invalidation edge-counter — read BEFORE the database work, hand back to <see cref="Set"/>.</summary>
    public static long Generation => Interlocked.Read(ref _generation);

    public static bool TryGet(string token, out string digest)
    {
        // Expired entries are not removed here; they stay until overwritten or cleared.
        if (Entries.TryGetValue(token, out var entry) && entry.ExpiresAtTicks > NowTicks)
        {
            digest = entry.Digest;
            return true;
        }
        digest = string.Empty;
        return false;
    }

    /// <summary>Cache an answer — dropped when an invalidation landed mid-lookup.</summary>
    public static void Set(string token, string digest, long generation)
    {
        if (generation != Generation) return;   // a publish/revoke invalidated while our read was in flight
        // At the ceiling the whole map is cleared rather than evicting single entries, so a flood
        // of tokens costs only cache misses.
        if (Entries.Count >= MaxEntries) Entries.Clear();
        Entries[token] = new Entry(digest, NowTicks + TtlTicks);
    }

    /// <summary>Drop every entry NOW — called on publish (the default menu's bytes just changed) and on
    /// revoke. Bumps the fence, so a racing Set loses.</summary>
    public static void Invalidate()
    {
        // The generation is bumped before clearing, so any Set that checks after this point
        // discards its answer.
        Interlocked.Increment(ref _generation);
        Entries.Clear();
    }

    sealed record Entry(string Digest, long ExpiresAtTicks);
}
