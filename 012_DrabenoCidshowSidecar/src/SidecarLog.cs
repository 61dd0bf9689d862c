/*
 * Writes timestamped log lines to one file per local day and falls back to the console. The
 * extension methods map each level onto Write. Write formats the line and, under a lock, tries the
 * daily file, tracking its byte count so that a day's file stops at 5 MB after a single notice.
 * The constructor creates the directory and deletes old log files, and any failure there is
 * swallowed.
 */
using System.Globalization;
using System.Text;

namespace Drabeno.CidshowSidecar;

/// <summary>Kısa seviye ekleri.</summary>
public static class SidecarLogExtensions
{
    public static void Debug(this ISidecarLog log, string message) => log.Write(LogLevel.Debug, message);
    public static void Info(this ISidecarLog log, string message) => log.Write(LogLevel.Info, message);
    public static void Warn(this ISidecarLog log, string message) => log.Write(LogLevel.Warn, message);
    public static void Error(this ISidecarLog log, string message) => log.Write(LogLevel.Error, message);
}

/// <summary>
/// Günlük dosyaya `cidshow-sidecar-yyyyMMdd.log` satırı yazar (UTF-8, günlük 5 MB sınırı, 7 günden eski günlük dosyalar
/// açılışta silinir). Dizin verilmezse veya dosyaya yazılamazsa konsola yazılır (uyarı/hata stderr, diğerleri stdout).
/// </summary>
public sealed class SidecarLog : ISidecarLog
{
    /// <summary>Konsol akışları ilk kullanımda bir kez açılır.</summary>
    private static readonly Lazy<StreamWriter> Stdout = new(() => new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
    /// <summary>
    /// AutoFlush makes each line reach the console immediately.
    /// </summary>
    private static readonly Lazy<StreamWriter> Stderr = new(() => new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });

    /// <summary>
    /// Serialises file appends and the day and byte counters across threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly string? _directory;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Day of the file the counters describe; a change of day resets them.
    /// </summary>
    private string? _currentDay;
    private long _currentBytes;
    private bool _limitNoticeWritten;

    public SidecarLog(string? directory, TimeProvider? clock = null)
    {
        // A blank or whitespace directory means console-only logging.
        _directory = string.IsNullOrWhiteSpace(directory) ? null : directory;
        _clock = clock ?? TimeProvider.System;
        if (_directory != null)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // If this fails, _directory stays set, so later writes still try the file and fall
                // back line by line.
                PruneOldFiles();
            }
            catch
            {
            }
        }
    }

    public void Write(LogLevel level, string message)
    {
        // Local time, so both the timestamp and the file's day follow the local clock.
        var now = _clock.GetLocalNow();
        // Invariant culture keeps the timestamp format independent of system settings.
        var line = string.Create(CultureInfo.InvariantCulture, $"{now:yyyy-MM-dd HH:mm:ss.fff} [{LevelTag(level)}] {message}");
        lock (_gate)
        {
            // A failed file write falls through to the console, where Warn and Error go to stderr.
            if (_directory != null && TryWriteFile(now, line))
                return;
            // Günlük dosyaya yazılamadı/yolu yok — konsola geri dön.
            try { (level >= LogLevel.Warn ? Stderr : Stdout).Value.WriteLine(line); }
            catch { /* log asla sidecar'ı düşürmez */ }
        }
    }

    /// <summary>false dönerse çağıran satırı konsola yazar (dosyaya yazılamadı).</summary>
    private bool TryWriteFile(DateTimeOffset now, string line)
    {
        try
        {
            var day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var path = Path.Combine(_directory!, "cidshow-sidecar-" + day + ".log");
            if (_currentDay != day)
            {
                _currentDay = day;
                // An existing file for the day starts the count at its current size, so a restart
                // does not reset the 5 MB limit.
                _currentBytes = File.Exists(path) ? new FileInfo(path).Length : 0;
                _limitNoticeWritten = false;
            }
            // Counts UTF-8 bytes plus two for the CRLF appended below; for example a 100-character
            // ASCII line counts 102.
            var bytes = Encoding.UTF8.GetByteCount(line) + 2; // CRLF
            // A line that would push the file past 5,242,880 bytes is dropped. The notice itself
            // is not counted.
            if (_currentBytes + bytes > 5 * 1024 * 1024)
            {
                if (!_limitNoticeWritten)
                {
                    _limitNoticeWritten = true;
                    File.AppendAllText(path, "--- günlük log boyut sınırı aşıldı; bugünün kalan satırları yazılmayacak ---\r\n");
                }
                // Returning true keeps dropped lines off the console too.
                return true;
            }
            File.AppendAllText(path, line + "\r\n");
            _currentBytes += bytes;
            return true;
        }
        catch
        {
            // Dosya kilitli/silinmiş: log asla sidecar'ı düşürmez.
            return false;
        }
    }

    private void PruneOldFiles()
    {
        // The cutoff is seven days before now in UTC and is compared with each file's last write
        // time, not the date in its name.
        var cutoff = _clock.GetUtcNow().UtcDateTime.AddDays(-7);
        foreach (var file in Directory.EnumerateFiles(_directory!, "cidshow-sidecar-*.log"))
        {
            try
            {
                // Per-file errors are skipped so one locked file does not stop pruning.
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                    File.Delete(file);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Any level not listed, including Error, gets the ERR tag.
    /// </summary>
    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Debug => "DBG",
        LogLevel.Info => "INF",
        LogLevel.Warn => "WRN",
        _ => "ERR",
    };
}
