using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// The driver-side persistence of in-flight and reconciled baskets
/// (spec §22.2). A crash between the two levels (<see cref="OdealDriver"/>
/// INVOCATION <c>&lt;registerNo&gt;</c> mode) would otherwise lose the cashier's
/// symbol; this journal lets the next <c>BASKET CREATE</c> for the same key
/// resume the basket instead of double-charging.
///
/// <para>Append-only JSON-lines: each save writes the whole record as one
/// line; <see cref="Find"/> and <see cref="Unresolved"/> take the last line
/// per reference code. Compaction (rewriting the file with only the most
/// recent line per key, dropping resolved records older than a window) runs
/// opportunistically when the file grows past a few thousand lines.</para>
///
/// <para>Exclusivity: the OCS lease is already exclusive, but (a) a legacy
/// terminal may list the driver with no lock at all (spec §12.4), and (b)
/// multi-process hosts may bring up several instances over the same SDK
/// configuration directory. The journal therefore also holds a process-wide
/// reentrant lock per path, and a save also holds a named mutex per path, so
/// two driver instances, in one process or in two, cannot corrupt each
/// other's view of the file.</para>
/// </summary>
public sealed class OdealBasketJournal
{
    private const int CompactAfterLines = 4000;
    private static readonly TimeSpan KeepResolvedFor = TimeSpan.FromDays(45);
    /// <summary>
    /// Keyed by full path, ignoring case, so every journal instance in the process that names the
    /// same file shares one lock object.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Relaxed escaping keeps non-ASCII text readable in the file; it is also used for reading, so
    /// both sides stay symmetric.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly string _path;
    private readonly TimeProvider _clock;

    public OdealBasketJournal(string path, TimeProvider? clock = null)
    {
        _path = path;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Resolving the full path each time means relative and absolute spellings of the same file map
    /// to the same gate.
    /// </summary>
    private object Gate => Locks.GetOrAdd(Path.GetFullPath(_path), _ => new object());

    private string CrossProcessName() =>
        "OdealBasketJournal-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(_path).ToUpperInvariant())));

    private sealed class CrossProcessGate : IDisposable
    {
        private readonly Mutex _mutex;

        public CrossProcessGate(string name)
        {
            _mutex = new Mutex(false, name);
            try { _mutex.WaitOne(); }
            catch (AbandonedMutexException) { }
        }

        public void Dispose()
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }

    /// <summary>The most recent record for a reference code, or null.</summary>
    public OdealBasketRecord Find(string referenceCode)
    {
        // Each read reloads the whole file under the gate, and callers get a copy, so mutating a
        // result never changes journal state.
        lock (Gate)
            return LoadUnlocked().TryGetValue(referenceCode, out var r) ? r.Copy() : null;
    }

    /// <summary>The most recent record whose gateway transaction id matches, or
    /// null. Used to give each gateway transaction exactly one symbol when an
    /// idempotency key is reused for a different basket.</summary>
    public OdealBasketRecord FindByTransaction(string deviceTransactionId)
    {
        lock (Gate)
            return LoadUnlocked().Values
                .Where(r => string.Equals(r.DeviceTransactionId, deviceTransactionId, StringComparison.Ordinal))
                .OrderByDescending(r => r.CreatedUtc)
                .FirstOrDefault()?.Copy();
    }

    /// <summary>Unresolved baskets for a device, oldest first.</summary>
    public IReadOnlyList<OdealBasketRecord> Unresolved(string externalDeviceKey)
    {
        lock (Gate)
            return LoadUnlocked().Values
                .Where(r => r.IsUnresolved && string.Equals(r.ExternalDeviceKey, externalDeviceKey, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.CreatedUtc).Select(r => r.Copy()).ToList();
        }

    public OdealBasketRecord Save(OdealBasketRecord record)
    {
        lock (Gate)
        {
            using var crossProcess = new CrossProcessGate(CrossProcessName());
            // Resolved records never move backwards on a retried Save: a
            // resolved basket may only move on to Completed or Conflict, and a
            // Completed basket may only be re-saved as Completed. That closes
            // the window where a resume path could flip a diverged basket back
            // to Started and allow a second try.
            if (LoadUnlocked().TryGetValue(record.ReferenceCode, out var existing)
                && !existing.IsUnresolved
                && (existing.State == OdealBasketState.Completed || record.State is not (OdealBasketState.Completed or OdealBasketState.Conflict))
                && existing.State != record.State)
            {
                // A rejected save returns the stored record rather than the one passed in, so
                // callers see the state that actually holds.
                return existing.Copy();
            }

            // A single trailing newline keeps one record per line; a crash mid-write can tear only
            // this last line.
            var line = JsonSerializer.Serialize(record, JsonOptions) + "\n";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // FileShare.Read lets readers in other processes open the file while this append is in
            // flight.
            using (var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
                // Forcing the bytes to disk before returning means a crash after Save cannot lose
                // a record the caller was told was written.
                stream.Flush(flushToDisk: true);
            }
            // Compaction runs after the append, so the new record is already in the file when the
            // rewrite reads it back.
            MaybeCompactUnlocked();
            return record.Copy();
        }
    }

    private Dictionary<string, OdealBasketRecord> LoadUnlocked()
    {
        var map = new Dictionary<string, OdealBasketRecord>(StringComparer.Ordinal);
        // A missing file is treated as an empty journal, not as an error.
        if (!File.Exists(_path)) return map;
        foreach (var line in ReadLinesShared())
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var r = JsonSerializer.Deserialize<OdealBasketRecord>(line, JsonOptions);
                // Later lines overwrite earlier ones, so the map holds the last line per reference
                // code; records without a code are dropped.
                if (r is not null && !string.IsNullOrEmpty(r.ReferenceCode)) map[r.ReferenceCode] = r;
            }
            catch (JsonException) { /* torn final line after a crash: ignore it */ }
        }
        return map;
    }

    private IEnumerable<string> ReadLinesShared()
    {
        // FileShare.ReadWrite is needed because another process may hold the file open for
        // appending.
        using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
        {
            var lines = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) is not null) lines.Add(line);
            // Lines are read fully into a list before the stream closes, so callers never
            // enumerate over a disposed reader.
            return lines;
        }
    }

    private void MaybeCompactUnlocked()
    {
        int count;
        // If the count cannot be read, compaction is skipped; the append has already succeeded.
        try { count = ReadLinesShared().Count(); }
        catch (IOException) { return; }
        if (count < CompactAfterLines) return;

        // Example: with a 45-day window, a basket resolved 46 days ago is dropped, while one
        // resolved 44 days ago is kept.
        var cutoff = _clock.GetUtcNow() - KeepResolvedFor;
        var keep = LoadUnlocked().Values
            .Where(r => r.IsUnresolved || (r.ResolvedUtc ?? r.CreatedUtc) >= cutoff)
            .OrderBy(r => r.CreatedUtc).ToList();
        var tmp = _path + ".tmp";
        // The full file is written to a side file first, so a crash mid-compaction leaves the
        // original journal intact.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
        {
            foreach (var record in keep)
                writer.Write(JsonSerializer.Serialize(record, JsonOptions) + "\n");
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        // The replace happens only after the side file is flushed to disk, so the journal is
        // always either the old or the new complete file.
        File.Move(tmp, _path, overwrite: true);
    }
}
