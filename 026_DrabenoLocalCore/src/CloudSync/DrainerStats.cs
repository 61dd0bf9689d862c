/*
 * Immutable running totals of drainer outcomes: each Record call returns a new copy with the
 * batch's sent, dead and failed counts added and the push time stamped in UTC.
 */
using System;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// F-8: running drainer counters shown on the local sync.status endpoint.
/// </summary>
public sealed record DrainerStats(
    long TotalSent,
    long TotalDead,
    long TotalFailed,
    DateTimeOffset? LastPushAt,
    string? LastError,
    DateTimeOffset? LastHeartbeatAt = null,
    bool LastHeartbeatOk = false)
{
    public static DrainerStats Empty { get; } = new(0, 0, 0, null, null);

    /// <summary>
    /// LastError is replaced rather than accumulated, so passing null clears the previous error,
    /// while the heartbeat fields carry over unchanged through the with copy.
    /// </summary>
    public DrainerStats Record(int sent, int dead, int failed, string? error) =>
        this with
        {
            TotalSent = TotalSent + sent,
            TotalDead = TotalDead + dead,
            TotalFailed = TotalFailed + failed,
            LastPushAt = DateTimeOffset.UtcNow,
            LastError = error,
        };
}
