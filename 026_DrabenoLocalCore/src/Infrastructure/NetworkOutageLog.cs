using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// A completed ONLINE→OFFLINE outage window: one JSON line in
/// <c>network-outages.jsonl</c> = one downtime episode.
/// </summary>
/// <remarks>
/// Written as COMPLETE windows only, once at close, so an episode is never
/// counted twice.
/// </remarks>
public sealed record NetworkOutageRecord(
    [property: JsonPropertyName("startedAtUtc")] DateTimeOffset StartedAtUtc,
    [property: JsonPropertyName("endedAtUtc")] DateTimeOffset EndedAtUtc,
    [property: JsonPropertyName("cause")] string Cause,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("interrupted")] bool Interrupted = false)
{
    /// <summary>Outage length in whole seconds (never negative).</summary>
    [JsonIgnore]
    public long DurationSeconds => Math.Max(0, (long)(EndedAtUtc - StartedAtUtc).TotalSeconds);
}

/// <summary>
/// An ongoing outage, persisted so a crash mid-outage does not forget it.
/// </summary>
public sealed record NetworkOutageOpen(
    [property: JsonPropertyName("startedAtUtc")] DateTimeOffset StartedAtUtc,
    [property: JsonPropertyName("lastSeenDownUtc")] DateTimeOffset LastSeenDownUtc,
    [property: JsonPropertyName("cause")] string Cause,
    [property: JsonPropertyName("host")] string Host);

/// <summary>
/// Rolling-window outage summary published on the heartbeat.
/// </summary>
/// <param name="Count7d">Outages over the last 7 days (an ongoing
/// one counts as an outage with duration = now - start).</param>
/// <param name="Seconds7d">Total outage seconds over the last 7 days.</param>
/// <param name="Count30d">Outages over the last 30 days.</param>
/// <param name="Seconds30d">Total outage seconds over the last 30 days.</param>
/// <param name="LastStartedAtUtc">Start of the most recent outage (ongoing or
/// not); <c>null</c> when none on file.</param>
/// <param name="LastCause">Cause of the most recent outage; <c>null</c> when
/// none on file.</param>
/// <param name="Ongoing">True while a cloud outage window is open.</param>
/// <param name="OngoingSinceUtc">The open window's start, or <c>null</c>.</param>
/// <param name="ByCause30d">What downtime is attributed to:
/// outage counts over 30 days keyed by cause.</param>
public sealed record NetworkOutageSummary(
    int Count7d,
    long Seconds7d,
    int Count30d,
    long Seconds30d,
    DateTimeOffset? LastStartedAtUtc,
    string? LastCause,
    bool Ongoing,
    DateTimeOffset? OngoingSinceUtc,
    IReadOnlyDictionary<string, int> ByCause30d);

/// <summary>
/// The terminal's own <c>network-outages.jsonl</c> log and its crash-safe
/// open-window file, with 90-day retention.
/// </summary>
public sealed partial class NetworkOutageLog
{
    /// <summary>90-day retention.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(90);

    /// <summary>Transient-lock retries on each write.</summary>
    private const int MaxWriteAttempts = 6;

    /// <summary>
    /// Indentation must stay off: each record has to serialize to a single line, or the
    /// one-record-per-line log format breaks.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string _logPath;
    private readonly string _openPath;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Serializes access within this instance only; a second instance on the same directory is not
    /// covered by this lock.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Creates a log rooted at <paramref name="directory"/>
    /// (<c>network-outages.jsonl</c> + <c>network-outage-open.json</c> are
    /// created there).
    /// </summary>
    public NetworkOutageLog(string directory, TimeProvider clock)
    {
        Directory.CreateDirectory(directory);
        _logPath = Path.Combine(directory, "network-outages.jsonl");
        _openPath = Path.Combine(directory, "network-outage-open.json");
        _clock = clock;
    }

    /// <summary>
    /// Appends a completed outage, then prunes entries older than
    /// <see cref="Retention"/> if the oldest one has expired; the prune
    /// re-writes the file atomically.
    /// </summary>
    public void Append(NetworkOutageRecord record)
    {
        lock (_gate)
        {
            var cutoff = _clock.GetUtcNow() - Retention;
            var existing = ReadAllUnlocked();
            // Records are sorted by start, so only the earliest-started entry is checked; when it
            // has not expired, the new record is appended without rewriting.
            if (existing.Count > 0 && existing[0].EndedAtUtc < cutoff)
            {
                // Oldest entry is expired — rewrite the whole file pruned.
                var kept = existing.Where(r => r.EndedAtUtc >= cutoff).Append(record);
                var lines = kept.Select(r => JsonSerializer.Serialize(r, Json));
                AtomicWrite(_logPath, string.Join('\n', lines) + "\n");
                return;
            }
            // The trailing newline keeps the next append on its own line; a line torn by a crash
            // is skipped on read.
            File.AppendAllText(_logPath, JsonSerializer.Serialize(record, Json) + "\n");
        }
    }

    /// <summary>Every on-file outage, oldest first; corrupt lines are skipped.</summary>
    public IReadOnlyList<NetworkOutageRecord> ReadAll()
    {
        lock (_gate)
        {
            return ReadAllUnlocked();
        }
    }

    /// <summary>Persists the ongoing-window marker (crash safety).</summary>
    public void SaveOpen(NetworkOutageOpen open)
    {
        lock (_gate)
        {
            AtomicWrite(_openPath, JsonSerializer.Serialize(open, Json));
        }
    }

    /// <summary>Removes the ongoing-window marker (after a clean close).</summary>
    public void ClearOpen()
    {
        lock (_gate)
        {
            if (File.Exists(_openPath))
            {
                File.Delete(_openPath);
            }
        }
    }

    /// <summary>
    /// Reads a leftover ongoing-window marker — returns <c>null</c> when none
    /// exists or it cannot be parsed.
    /// </summary>
    public NetworkOutageOpen? ReadOpen()
    {
        lock (_gate)
        {
            if (!File.Exists(_openPath))
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<NetworkOutageOpen>(
                    File.ReadAllText(_openPath), Json);
            }
            catch (JsonException)
            {
                // A marker that cannot be parsed is reported as absent, the same as no marker.
                return null;
            }
        }
    }

    /// <summary>
    /// Startup roll-up of a leftover ongoing-window marker: a clean
    /// shutdown clears the marker, so finding one means the previous run died
    /// mid-outage. The outage is realized as ending at its last observed down
    /// sample, marked <c>interrupted</c>. Always clears the marker afterwards.
    /// Returns the recovered record, or <c>null</c> when no marker existed.
    /// </summary>
    public NetworkOutageRecord? CloseInterrupted()
    {
        // ReadOpen and Append each take the lock separately, so this sequence as a whole is not
        // under one lock.
        var open = ReadOpen();
        if (open is null)
        {
            return null;
        }
        // The end is the last observed down sample, not the crash time, so time after that sample
        // is not counted.
        var record = new NetworkOutageRecord(
            open.StartedAtUtc, open.LastSeenDownUtc, open.Cause, open.Host, Interrupted: true);
        Append(record);
        // Cleared only after Append returns; if Append throws, the marker stays on disk.
        ClearOpen();
        return record;
    }

    /// <summary>
    /// Pure rolling-window summary: the completed on-file outages
    /// plus, when <paramref name="ongoing"/> is set, that ongoing window
    /// counted as an outage with duration = <paramref name="now"/> - start.
    /// "Last" fields and ByCause30d reflect outages of either kind.
    /// </summary>
    public static NetworkOutageSummary Summarize(
        IReadOnlyList<NetworkOutageRecord> records,
        NetworkOutageOpen? ongoing,
        DateTimeOffset now)
    {
        // Ongoing outage counts as an outage of duration now - start.
        IReadOnlyList<NetworkOutageRecord> all = ongoing is null
            ? records
            : [.. records, new NetworkOutageRecord(
                ongoing.StartedAtUtc, now, ongoing.Cause, ongoing.Host, false)];

        // Windows filter on end time, so an outage that ran from 9 days ago to 6 days ago is in
        // the 7-day set with its full 3 days of seconds.
        var last7 = all.Where(r => r.EndedAtUtc >= now.AddDays(-7)).ToList();
        var last30 = all.Where(r => r.EndedAtUtc >= now.AddDays(-30)).ToList();
        // MaxBy yields null on an empty list, which leaves both "Last" fields null; on tied start
        // times the first one wins.
        var newest = all.MaxBy(r => r.StartedAtUtc);

        return new NetworkOutageSummary(
            Count7d: last7.Count,
            Seconds7d: last7.Sum(r => r.DurationSeconds),
            Count30d: last30.Count,
            Seconds30d: last30.Sum(r => r.DurationSeconds),
            LastStartedAtUtc: newest?.StartedAtUtc,
            LastCause: newest?.Cause,
            Ongoing: ongoing is not null,
            OngoingSinceUtc: ongoing?.StartedAtUtc,
            ByCause30d: last30
                .GroupBy(r => r.Cause)
                .ToDictionary(g => g.Key, g => g.Count()));
    }

    private List<NetworkOutageRecord> ReadAllUnlocked()
    {
        var records = new List<NetworkOutageRecord>();
        if (!File.Exists(_logPath))
        {
            return records;
        }
        // ReadLines streams the file instead of loading it all at once.
        foreach (var line in File.ReadLines(_logPath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            try
            {
                var record = JsonSerializer.Deserialize<NetworkOutageRecord>(line, Json);
                // The literal JSON line "null" deserializes to null and is dropped here.
                if (record is not null)
                {
                    records.Add(record);
                }
            }
            catch (JsonException)
            {
                // A torn line is skipped, not fatal.
            }
        }
        // Sorting restores start order after out-of-order appends. List.Sort is not stable, so
        // entries with equal start times may swap places.
        records.Sort((left, right) => left.StartedAtUtc.CompareTo(right.StartedAtUtc));
        return records;
    }
}
