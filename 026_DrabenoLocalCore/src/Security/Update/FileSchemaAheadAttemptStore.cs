/*
 * Keeps a durable count of how many times a keyed operation was started, with the time of the
 * latest start. The file store holds a single JSON entry, so recording a start under a new key
 * replaces the old entry and the count restarts at 1. Read returns (0, null) when the file is
 * missing or unreadable, or when it holds another key. The in-memory store applies the same key
 * rules using fields.
 */
using System.Text.Json;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Security.Update;

public sealed class FileSchemaAheadAttemptStore : ISchemaAheadAttemptStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly object _gate = new();

    public FileSchemaAheadAttemptStore(IAppDataPaths paths) =>
        _path = Path.Combine(paths.UpdatesDirectory, "state", "schema-ahead-recovery.json");

    public (int Starts, DateTimeOffset? LastUtc) Read(string key)
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path)) return (0, null);
                var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(_path), Json);
                // Example: the file holds key "a" with 3 starts; Read("b") gives (0, null), and a
                // later RecordStart("b") writes 1.
                return entry is not null && entry.Key == key ? (entry.Starts, entry.LastUtc) : (0, null);
            }
            catch
            {
                return (0, null);
            }
        }
    }

    public void RecordStart(string key, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Read takes the same lock again, which the reentrant monitor allows; keeping the read
            // and the write under one lock stops concurrent starts from losing an increment.
            var (starts, _) = Read(key);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(new Entry(key, starts + 1, now), Json));
            }
            catch
            {
                // durable counter only; an unwritable disk must not break updates
            }
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch { }
        }
    }

    private sealed record Entry(string Key, int Starts, DateTimeOffset LastUtc);
}

public sealed class InMemorySchemaAheadAttemptStore : ISchemaAheadAttemptStore
{
    private string? _key;
    private int _starts;
    private DateTimeOffset? _last;

    public (int Starts, DateTimeOffset? LastUtc) Read(string key) =>
        _key != key ? (0, null) : (_starts, _last);

    public void RecordStart(string key, DateTimeOffset now)
    {
        if (_key != key) { _key = key; _starts = 0; }
        _starts++;
        _last = now;
    }

    public void Reset()
    {
        _key = null;
        _starts = 0;
        _last = null;
    }
}
