/*
 * Collects log files to upload for the requested sources. Dated files in the log directory are
 * recognised by name, their date parsed and kept only inside an inclusive window. Undated files
 * (install.log, fixed diagnostics files, the postgres log) are added only by the backfill scan and
 * dated with today. Scan and ScanRange differ only in the window and that flag, and both return
 * the list newest first.
 */
using System.Text.RegularExpressions;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Diagnostics.LogUpload;

/// <summary>
/// Aday log dosyalarını kaynak ve tarih filtresiyle bulur. Saat okunmaz; yerel tarih
/// parametre olarak gelir.
/// </summary>
public static partial class LogFileScanner
{
    /// <summary>
    /// Source names matched against the caller's sources collection and stored as each candidate's
    /// Source.
    /// </summary>
    public const string LocalCore = "localcore";
    public const string Watchdog = "watchdog";
    public const string Postgres = "postgres";
    public const string Install = "install";
    public const string Diagnostics = "diagnostics";

    /// <summary>
    /// Matches names such as localcore-yyyyMMdd.log or localcore-yyyyMMdd_001.log, capturing the
    /// eight-digit date in group d.
    /// </summary>
    [GeneratedRegex(@"^localcore-(?<d>\d{8})(_\d{3})?\.log$", RegexOptions.IgnoreCase)]
    private static partial Regex LocalCoreRx();

    [GeneratedRegex(@"^watchdog-(?<d>\d{4}-\d{2}-\d{2})\.log$", RegexOptions.IgnoreCase)]
    private static partial Regex WatchdogRx();

    /// <summary>
    /// Fixed names checked in the diagnostics directory; any that do not exist are skipped.
    /// </summary>
    public static readonly IReadOnlyList<string> DiagnosticsFiles = new[]
    {
        "fiscal-rejects.jsonl",
        "network-outages.jsonl",
    };

    /// <summary>Geriye dönük tarama: bugün dahil son <paramref name="backfillDays"/> gün (+ yarın), tarihsiz dosyalarla birlikte.</summary>
    public static IReadOnlyList<LogFileCandidate> Scan(
        IAppDataPaths paths,
        IReadOnlyCollection<string> sources,
        int backfillDays,
        DateOnly todayLocal)
    {
        // The window is backfillDays days ending today plus tomorrow: backfillDays 3 with today D
        // gives D-2 to D+1, and 0 or less is treated as 1, giving D to D+1.
        return ScanCore(paths, sources,
            oldest: todayLocal.AddDays(-(Math.Max(1, backfillDays) - 1)),
            newest: todayLocal.AddDays(1),
            todayLocal, includeUndated: true);
    }

    /// <summary>İstek aralığı: from..to (yerel tarihler); tarihsiz dosyalar dahil edilmez.</summary>
    public static IReadOnlyList<LogFileCandidate> ScanRange(
        IAppDataPaths paths,
        IReadOnlyCollection<string> sources,
        DateOnly from,
        DateOnly to)
    {
        // to is also passed as the today argument, which only undated candidates use, so with
        // includeUndated false it has no effect; both bounds are inclusive.
        return ScanCore(paths, sources, from, to, to, includeUndated: false);
    }

    private static IReadOnlyList<LogFileCandidate> ScanCore(
        IAppDataPaths paths,
        IReadOnlyCollection<string> sources,
        DateOnly oldest,
        DateOnly newest,
        DateOnly todayLocal,
        bool includeUndated)
    {
        var list = new List<LogFileCandidate>();
        if (Directory.Exists(paths.LogDirectory))
        {
            // Only top-level *.log files are listed; without a log directory no dated or install
            // candidates appear.
            foreach (var path in Directory.EnumerateFiles(paths.LogDirectory, "*.log"))
            {
                var name = Path.GetFileName(path);
                // If the localcore pattern or its date parse fails, the name falls through to the
                // watchdog and install checks; a matched but out-of-range file is skipped by
                // continue.
                if (sources.Contains(LogFileScanner.LocalCore))
                {
                    var m = LocalCoreRx().Match(name);
                    if (m.Success && DateOnly.TryParseExact(m.Groups["d"].Value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                    {
                        if (d < oldest || d > newest) continue;
                        list.Add(new LogFileCandidate(LogFileScanner.LocalCore, path, name, d, Dated: true));
                        continue;
                    }
                }
                if (sources.Contains(Watchdog))
                {
                    var m = WatchdogRx().Match(name);
                    if (m.Success && DateOnly.TryParseExact(m.Groups["d"].Value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                    {
                        if (d < oldest || d > newest) continue;
                        list.Add(new LogFileCandidate(Watchdog, path, name, d, Dated: true));
                        continue;
                    }
                }
                // install.log has no date in its name and gets todayLocal, so it sorts among
                // today's files.
                if (includeUndated && sources.Contains(Install) && string.Equals(name, "install.log", StringComparison.OrdinalIgnoreCase))
                    list.Add(new LogFileCandidate(Install, path, "install.log", todayLocal, Dated: false));
            }
        }

        // Tarihsiz dosyalar (diagnostics, postgres) yalnız geriye dönük taramada eklenir.
        if (includeUndated && sources.Contains(LogFileScanner.Diagnostics) && Directory.Exists(paths.DiagnosticsDirectory))
            foreach (var name in DiagnosticsFiles)
            {
                var path = Path.Combine(paths.DiagnosticsDirectory, name);
                if (File.Exists(path)) list.Add(new LogFileCandidate(LogFileScanner.Diagnostics, path, name, todayLocal, Dated: false));
            }
        // The postgres log lives under the root directory's Postgres folder, not the log
        // directory.
        var postgresPath = Path.Combine(paths.RootDirectory, "Postgres", "postgres.log");
        if (includeUndated && sources.Contains(Postgres) && File.Exists(postgresPath))
            list.Add(new LogFileCandidate(Postgres, postgresPath, "postgres.log", todayLocal, Dated: false));

        // Deterministik sıra: en yeni tarih önce, sonra kaynak ve dosya adı.
        return list
            .OrderByDescending(c => c.LogDate)
            .ThenBy(c => c.Source, StringComparer.Ordinal)
            .ThenBy(c => c.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// Aday log dosyası. <paramref name="LogDate"/> tarihli dosyalarda dosya adındaki tarih,
/// tarihsiz dosyalarda tarama günüdür.
/// </summary>
public sealed record LogFileCandidate(
    string Source,       // localcore | watchdog | postgres | install | diagnostics
    string FullPath,
    string FileName,
    DateOnly LogDate,
    bool Dated);
