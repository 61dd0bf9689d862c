/*
 * Keeps the latest central policy hint in memory and mirrors only its notice-enabled flag to a
 * JSON file, so that flag survives a restart while the hint does not. The flag is read once at
 * construction. Each Set replaces the snapshot, and only when the flag changes does it log and
 * rewrite the file. Readers use Current and NoticeRolloutEnabled without locking, while flag
 * changes are serialized by a lock.
 */
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Holds the latest central policy hint. The central-authored rollout
/// switch is persisted separately so a restart does not blank the full-screen
/// notice while the local device is waiting for a central policy response.
/// </summary>
public sealed class FiscalCompliancePolicyHintHolder
{
    // The rollout file lives in the license directory.
    private const string FileName = "fiscal-compliance-notice-rollout.json";

    /// <summary>
    /// Null when built by the test constructor; then Load returns false and Save does nothing, so
    /// the flag lives in memory only.
    /// </summary>
    private readonly string? _path;
    private readonly ILogger _log;

    private volatile Snapshot? _current;
    /// <summary>
    /// Volatile so the getter sees the latest value from any thread without taking the lock.
    /// </summary>
    private volatile bool _noticeRolloutEnabled;
    private readonly object _gate = new();

    public FiscalCompliancePolicyHintHolder(IAppDataPaths paths,
        ILogger<FiscalCompliancePolicyHintHolder> log)
        : this(Path.Combine(paths.LicenseDirectory, FileName), log)
    {
    }

    // For unit tests (no live paths needed).
    public FiscalCompliancePolicyHintHolder()
        : this(path: null, NullLogger.Instance)
    {
    }

    internal FiscalCompliancePolicyHintHolder(string? path, ILogger log)
    {
        _log = log;
        _path = path;
        _noticeRolloutEnabled = Load();
    }

    public Snapshot? Current => _current;

    public bool NoticeRolloutEnabled => _noticeRolloutEnabled;

    public void Set(FiscalCompliancePolicyHint hint, DateTimeOffset at)
    {
        // Replaced on every call, outside the lock, even when the flag does not change.
        _current = new Snapshot(hint, at);
        // A null hint and a hint with the notice off both count as off.
        var noticeEnabled = hint?.NoticeEnabled == true;

        lock (_gate)
        {
            // Repeated identical hints neither log nor write the file.
            if (noticeEnabled == _noticeRolloutEnabled)
                return;

            _noticeRolloutEnabled = noticeEnabled;
            _log.LogInformation(
                "LC_FCC_NOTICE_ROLLOUT: merkez tam ekran bildirimi {State}.",
                noticeEnabled ? "AÇTI" : "KAPATTI");
            Save(new PersistedRollout(noticeEnabled, at));
        }
    }

    private bool Load()
    {
        try
        {
            // A null path, a missing file or a JSON null all read as off; read and parse errors go
            // to the catch below and also read as off.
            if (_path is null || !File.Exists(_path)) return false;
            var persisted = JsonSerializer.Deserialize<PersistedRollout>(
                File.ReadAllText(_path));
            return persisted?.NoticeEnabled == true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.LogWarning(
                "LC_FCC_NOTICE_ROLLOUT_UNREADABLE: bildirim yayın durumu okunamadı ({Error}); kapalı sayılıyor.",
                ex.GetType().Name);
            return false;
        }
    }

    private void Save(PersistedRollout state)
    {
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a temporary file and moving it over the target means a later Load sees
            // either the old or the complete new content, not a partial write.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The in-memory flag has already changed, so the file can lag until the next change is
            // saved.
            _log.LogWarning(
                "LC_FCC_NOTICE_ROLLOUT_UNWRITABLE: bildirim yayın durumu yazılamadı ({Error}).",
                ex.GetType().Name);
        }
    }

    public sealed record Snapshot(FiscalCompliancePolicyHint Hint, DateTimeOffset ReceivedAtUtc);

    private sealed record PersistedRollout(bool NoticeEnabled, DateTimeOffset ChangedAtUtc);
}
