/*
 * Keeps the update state files as JSON under the updates state directory and finds installers to
 * fall back to. Writes go to a .tmp file first and are then moved over the target, so a reader
 * sees either the old or the new content; reads turn a missing, unreadable or malformed file into
 * null. IsInstallInProgress judges a marker read back by TryRead against the current time, and
 * FindLastKnownGoodInstaller picks a setup file from the updates directory by preferred version or
 * else by newest write time.
 */
using Drabeno.LocalCore.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Update durum dosyaları (marker, son sonuç, kurulum tamamlanma) — hepsi
/// &lt;UpdatesDirectory&gt;/state altında JSON olarak tutulur.
/// Yazımlar atomiktir: önce ".tmp" dosyası, sonra Move(overwrite).
/// </summary>
public sealed class UpdateMarkerStore
{
    /// <summary>
    /// Source of UpdatesDirectory; every path below is recomputed from it on each access.
    /// </summary>
    private readonly IAppDataPaths _paths;

    public UpdateMarkerStore(IAppDataPaths paths)
    {
        _paths = paths;
    }

    /// <summary>&lt;UpdatesDirectory&gt;/state</summary>
    public string StateDirectory => Path.Combine(_paths.UpdatesDirectory, "state");

    /// <summary>
    /// The three state files share StateDirectory; the writers create it first, while the readers
    /// just return null when the file or folder is absent.
    /// </summary>
    public string MarkerPath => Path.Combine(StateDirectory, "update-marker.json");
    public string ResultPath => Path.Combine(StateDirectory, "last-update-result.json");
    public string InstallCompletePath => Path.Combine(StateDirectory, "install-complete.json");

    /// <summary>Başlatılmış bir kurulumun "devam ediyor" sayıldığı en uzun süre.</summary>
    public static readonly TimeSpan InstallInProgressTtl = TimeSpan.FromMinutes(30);

    /// <summary>JSON options (indented, camelCase, case-insensitive okuma).</summary>
    internal static readonly JsonSerializerOptions MarkerJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Çalışan uygulamanın sürümü (assembly sürümünün ilk 3 parçası); yoksa "1.0.0".</summary>
    public static string ResolveRunningVersion()
    {
        return typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    /// <summary>
    /// Marker'ı atomik yazar: tmp dosya → Move(overwrite).
    /// </summary>
    public void Write(UpdateMarker marker)
    {
        // Created first because writing the tmp file fails when the state folder does not exist
        // yet.
        Directory.CreateDirectory(StateDirectory);
        var payload = JsonSerializer.SerializeToUtf8Bytes(marker, MarkerJsonOptions);
        var tmp = MarkerPath + ".tmp";
        File.WriteAllBytes(tmp, payload);
        // Moving over the existing marker replaces it in one step; if the write above throws, the
        // old marker is left as it was.
        File.Move(tmp, MarkerPath, overwrite: true);
    }

    /// <summary>Marker okuma — bozuk/eksik dosyada null döner.</summary>
    public UpdateMarker? TryRead()
    {
        try
        {
            if (!File.Exists(MarkerPath))
            {
                return null;
            }

            var bytes = File.ReadAllBytes(MarkerPath);
            // A file holding the JSON literal null also yields null, the same as a missing file.
            return JsonSerializer.Deserialize<UpdateMarker>(bytes, MarkerJsonOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Every read failure means "no marker", so callers cannot tell a corrupt file from a
            // missing one.
            return null;
        }
    }

    /// <summary>
    /// Deletes quietly: a locked or denied file stays in place and no error is raised.
    /// </summary>
    public void Delete()
    {
        try
        {
            if (File.Exists(MarkerPath))
            {
                File.Delete(MarkerPath);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Installer şu an çalışıyor sayılır mı:
    ///   • Marker var, sonucu (Outcome) yazılmamış,
    ///   • Phase = "installer_launched",
    ///   • Başlangıçtan bu yana geçen süre ±<see cref="InstallInProgressTtl"/> içinde.
    /// </summary>
    public static bool IsInstallInProgress(UpdateMarker? marker, DateTimeOffset now)
    {
        // A recorded Outcome means the installer already reported back, so the run counts as over.
        if (marker is null || marker.Outcome is not null)
        {
            return false;
        }

        if (!string.Equals(marker.Phase, "installer_launched", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var elapsed = now - marker.StartedUtc;
        // The window runs both ways: with the 30-minute TTL, a start 10 minutes ago or 10 minutes
        // in the future counts, a start 31 minutes ago does not, and exactly 30 minutes either way
        // is outside.
        return elapsed < InstallInProgressTtl && elapsed > -InstallInProgressTtl;
    }

    // -------------------- last-update-result.json --------------------

    public void WriteResult(UpdateResult result)
    {
        // Same tmp-then-move pattern as Write, applied to last-update-result.json.
        Directory.CreateDirectory(StateDirectory);
        var payload = JsonSerializer.SerializeToUtf8Bytes(result, MarkerJsonOptions);
        var tmp = ResultPath + ".tmp";
        File.WriteAllBytes(tmp, payload);
        File.Move(tmp, ResultPath, overwrite: true);
    }

    public UpdateResult? TryReadResult()
    {
        try
        {
            if (!File.Exists(ResultPath))
            {
                return null;
            }

            var bytes = File.ReadAllBytes(ResultPath);
            return JsonSerializer.Deserialize<UpdateResult>(bytes, MarkerJsonOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // -------------------- install-complete.json --------------------

    /// <summary>
    /// Kurulum tamamlanma kaydını okur — bozuk/eksik dosyada null döner.
    /// </summary>
    public InstallCompletion? TryReadInstallCompletion()
    {
        try
        {
            if (!File.Exists(InstallCompletePath))
            {
                return null;
            }

            var bytes = File.ReadAllBytes(InstallCompletePath);
            // Only read here; nothing in this class writes install-complete.json.
            return JsonSerializer.Deserialize<InstallCompletion>(bytes, MarkerJsonOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Best-effort like Delete: a locked or denied result file stays without an error.
    /// </summary>
    public void DeleteResult()
    {
        try
        {
            if (File.Exists(ResultPath))
            {
                File.Delete(ResultPath);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Geri alma için son iyi bilinen installer yolunu bul.</summary>
    public string? FindLastKnownGoodInstaller(string preferredVersion, string? excludeInstallerPath)
    {
        try
        {
            // A missing updates folder means there is no installer to fall back to.
            if (!Directory.Exists(_paths.UpdatesDirectory))
            {
                return null;
            }

            // Searches the top level only, and drops any file equal to excludeInstallerPath by
            // full, case-insensitive path, so the caller can rule out one specific installer.
            var candidates = Directory.EnumerateFiles(
                    _paths.UpdatesDirectory,
                    "DRABENO-POS-Setup-*-x64.exe",
                    SearchOption.TopDirectoryOnly)
                .Where(p => !PathEquals(p, excludeInstallerPath))
                .ToList();

            if (candidates.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(preferredVersion))
            {
                // Exact file-name match, e.g. preferredVersion "2.1.0" looks for
                // DRABENO-POS-Setup-2.1.0-x64.exe; a blank preferred version goes straight to the
                // newest file.
                var preferredName = $"DRABENO-POS-Setup-{preferredVersion}-x64.exe";
                var match = candidates.FirstOrDefault(p =>
                    Path.GetFileName(p).Equals(preferredName, StringComparison.OrdinalIgnoreCase));
                if (match is not null)
                {
                    return match;
                }
            }

            // Otherwise the most recently written candidate wins; a file whose write time cannot
            // be read gets DateTime.MinValue and sorts last, so it is picked only when no
            // candidate has a readable time.
            return candidates
                .OrderByDescending(p =>
                {
                    try
                    {
                        return File.GetLastWriteTimeUtc(p);
                    }
                    catch
                    {
                        return DateTime.MinValue;
                    }
                })
                .First();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Enumeration or access errors give null, the same as finding nothing.
            return null;
        }
    }

    private static bool PathEquals(string a, string? b)
    {
        // With no exclusion path, nothing is excluded.
        if (b is null)
        {
            return false;
        }

        // Both sides go through GetFullPath, so relative and absolute forms of the same file
        // compare equal.
        return string.Equals(
            Path.GetFullPath(a),
            Path.GetFullPath(b),
            StringComparison.OrdinalIgnoreCase);
    }
}
