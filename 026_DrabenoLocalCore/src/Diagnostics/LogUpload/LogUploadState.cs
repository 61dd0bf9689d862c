/*
 * Keeps log-upload progress in a JSON file in the data directory. The file is read once, on first
 * use, and the result is cached. Each mutation is then written back to disk. Snapshot hands out a
 * deep copy, so callers cannot change the cache by accident. Update runs a callback on the cached
 * instance and then saves it. Both take the same lock. Loading fills in null collections and makes
 * every path-keyed dictionary case-insensitive, so later lookups behave the same whatever the file
 * held.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Diagnostics.LogUpload;

/// <summary>
/// Log aktarım durumu — offset (dosya başına ilerleme), merkezin bildirdiği log istekleri.
/// Dosya veri dizinindeki `log-upload-state.json`; ilk okumadan sonra bellekte tutulur,
/// her güncellemede diske yazılır.
/// </summary>
public sealed class LogUploadStateStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. The file and Clone
    /// use the same options, so a round trip keeps every field.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private readonly string _path;
    private readonly ILogger<LogUploadStateStore> _logger;
    /// <summary>
    /// Null until LoadLocked first runs, and after that the single cached instance. Read or write
    /// it only while holding _gate.
    /// </summary>
    private LogUploadState _state;
    private readonly object _gate = new();

    public LogUploadStateStore(IAppDataPaths paths, ILogger<LogUploadStateStore> logger)
    {
        _path = Path.Combine(paths.DataDirectory, "log-upload-state.json");
        _logger = logger;
    }

    public LogUploadState Snapshot()
    {
        // The caller gets a detached copy, so edits to it are neither cached nor saved. Use Update
        // to make a change persist.
        lock (_gate) return Clone(LoadLocked());
    }

    public void Update(Action<LogUploadState> change)
    {
        lock (_gate)
        {
            var state = LoadLocked();
            // The callback runs inside the lock. If it throws, SaveLocked is skipped, but any
            // edits it already made stay in the cached state.
            change(state);
            SaveLocked(state);
        }
    }

    private LogUploadState LoadLocked()
    {
        // After the first load the file is never read again, so changes made to it from outside
        // are ignored for the life of the process.
        if (_state is not null) return _state;
        try
        {
            // A missing file, or one holding JSON null, leaves _state null. The ??= below then
            // supplies a fresh default.
            if (File.Exists(_path))
                _state = JsonSerializer.Deserialize<LogUploadState>(File.ReadAllText(_path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // State starts empty after a read failure, and the next Update overwrites the
            // unreadable file.
            _logger.LogWarning(ex, "Log aktarım durumu okunamadı; sıfırdan başlanıyor.");
        }
        _state ??= new LogUploadState();
        _state.Files ??= new Dictionary<string, LogUploadFileState>(StringComparer.OrdinalIgnoreCase);
        // Deserialized dictionaries use the default ordinal comparer, so they are rebuilt here.
        // Keys that differ only by case would make this constructor throw.
        if (_state.Files.Comparer != StringComparer.OrdinalIgnoreCase)
            _state.Files = new Dictionary<string, LogUploadFileState>(_state.Files, StringComparer.OrdinalIgnoreCase);
        _state.Requests ??= new Dictionary<Guid, LogUploadRequestState>();
        foreach (var request in _state.Requests.Values)
        {
            request.Files ??= new Dictionary<string, LogUploadFileState>(StringComparer.OrdinalIgnoreCase);
            if (request.Files.Comparer != StringComparer.OrdinalIgnoreCase)
                request.Files = new Dictionary<string, LogUploadFileState>(request.Files, StringComparer.OrdinalIgnoreCase);
        }
        return _state;
    }

    private void SaveLocked(LogUploadState s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            // Writing to .tmp first and then moving it over the target means the file on disk
            // holds either the old content or the new content in full.
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The failure is swallowed, so memory and disk can differ until a later save succeeds
            // and writes the whole state.
            _logger.LogWarning(ex, "Log aktarım durumu yazılamadı (bellekte sürüyor).");
        }
    }

    private static LogUploadState Clone(LogUploadState s)
        => JsonSerializer.Deserialize<LogUploadState>(JsonSerializer.Serialize(s, Json), Json)!;
}

/// <summary>Log aktarım durumunun tamamı — kalıcı dosya.</summary>
public sealed class LogUploadState
{
    public DateOnly? IdentityLineDate { get; set; }

    // Operatörün lokal etkinleştirme/devre dışı bırakma anahtarı; varsayılan açık.
    public bool LocalEnabled { get; set; } = true;
    public DateTimeOffset? LocalChangedAtUtc { get; set; }
    public string? LocalChangedBy { get; set; }

    public DateTimeOffset? LastPassAtUtc { get; set; }
    public DateTimeOffset? LastSuccessAtUtc { get; set; }
    public string? LastOutcome { get; set; }

    /// <summary>
    /// Keys are relative log paths, compared without regard to case.
    /// </summary>
    public Dictionary<string, LogUploadFileState> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<Guid, LogUploadRequestState> Requests { get; set; } = [];
}

/// <summary>Merkezin bildirdiği bir log isteğinin durumu.</summary>
public sealed class LogUploadRequestState
{
    public DateTimeOffset ReceivedAtUtc { get; set; }
    public int FilesFound { get; set; }
    public bool Completed { get; set; }
    /// <summary>Sonuç bildirildiyse true.</summary>
    public bool Reported { get; set; }
    public string? Note { get; set; }
    public Dictionary<string, LogUploadFileState> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Tek log dosyasının aktarım durumu — göreli yol başına. <see cref="Done"/>/<see cref="Offset"/> = dosya başına okuma imi.</summary>
public sealed class LogUploadFileState
{
    public long Offset { get; set; }
    public bool Done { get; set; }
    public bool ResetPending { get; set; }
    /// <summary>Arka arkaya kaç parça 400 döndü.</summary>
    public int ConsecutiveBadRequests { get; set; }
    /// <summary>Parça boyutu için kalıcı üst sınır; `0` = ayarlanmadı.</summary>
    public int MaxRawOverride { get; set; }
    /// <summary>Bu dosyanın son başarıyla gönderildiği zaman.</summary>
    public DateTimeOffset? LastSentAtUtc { get; set; }
}
