using System.Collections.Concurrent;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// In-memory presence for "who else is looking at this open table". Nothing is
/// persisted: a LocalCore restart drops presence, but the next heartbeat rebuilds
/// it within one poll interval, which is well inside the TTL window.
/// </summary>
public sealed class WaiterPresenceTracker
{
    /// <summary>
    /// 20s = comfortably more than two 5s polls so a single missed beat (transport
    /// blip, backgrounded tab) never makes a viewer appear to leave; short enough
    /// that a tab closed without a clean <see cref="Leave"/> still clears itself
    /// quickly.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(20);

    /// <summary>check id → (user id → entry).</summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Entry>> _byCheck = new(StringComparer.Ordinal);

    /// <summary>Registers/refreshes the caller and returns the OTHER viewers of the
    /// same check, in arrival order. The caller never sees themselves.</summary>
    public IReadOnlyList<Viewer> Heartbeat(string checkId, string userId, string userName, DateTimeOffset now)
    {
        // The bucket is created on the first heartbeat and kept after its last viewer is gone.
        // Check and user ids compare ordinally, so ids that differ only in case count as separate.
        var bucket = _byCheck.GetOrAdd(checkId, _ => new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal));

        // An update keeps the original Since, so a viewer's arrival order stays fixed across
        // heartbeats. Only the name and LastSeen are refreshed.
        bucket.AddOrUpdate(
            userId,
            _ => new Entry(userId, userName, now, now),
            (_, existing) => existing with { UserName = userName, LastSeen = now });

        // Prune expired entries on the same check. Cheap because viewer counts
        // per open table are tiny.
        foreach (var (uid, entry) in bucket)
        {
            // The comparison is strict, so an entry exactly 20s old survives this sweep. The
            // caller was just stamped with now and is never pruned here.
            if (now - entry.LastSeen > Ttl)
            {
                bucket.TryRemove(uid, out _);
            }
        }

        return bucket.Values
            .Where(e => e.UserId != userId)
            .OrderBy(e => e.Since)
            .Select(e => new Viewer(e.UserName, e.Since))
            .ToArray();
    }

    /// <summary>Removes the caller immediately so the remaining viewers drop their
    /// pill without waiting for the TTL. Idempotent — a missing entry is a no-op,
    /// so the client can call it unconditionally on table-close.</summary>
    public void Leave(string checkId, string userId)
    {
        // An unknown check is not added, so leaving a table nobody opened allocates nothing.
        if (_byCheck.TryGetValue(checkId, out var bucket))
        {
            bucket.TryRemove(userId, out _);
        }
    }

    private sealed record Entry(string UserId, string UserName, DateTimeOffset Since, DateTimeOffset LastSeen);

    public sealed record Viewer(string UserName, DateTimeOffset Since);
}
