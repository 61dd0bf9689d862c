namespace Drabeno.LocalCore.Auth;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Loads the BUNDLED <c>vcruntime140.dll</c> when the machine doesn't have one.
/// </summary>
internal static class VcRuntimePreload
{
    internal const string FileName = "vcruntime140.dll";

    /// <summary>
    /// Pre-loads the bundled runtime when the machine doesn't have one, and reports which
    /// of the three rungs the dependency resolved to.
    /// </summary>
    /// <remarks>
    /// The system copy is tried first, restricted to <see cref="DllImportSearchPath.System32"/>,
    /// then the packaged copies. Returns "sistem" / "paket" / "yok"; any failure counts as "yok".
    /// </remarks>
    internal static string EnsureLoaded()
    {
        try {
            // Restricting the search to System32 keeps a copy in the application or working
            // directory from being picked over the machine's own runtime.
            if (NativeLibrary.TryLoad(
                    FileName, typeof(VcRuntimePreload).Assembly, DllImportSearchPath.System32, out _)) {
                return "sistem";
            }

            // Directories are tried in the order they are yielded, and the first one that both
            // holds the file and loads wins.
            return TryLoadPackaged(CandidateDirectories()) is not null ? "paket" : "yok";
        } catch (Exception) {
            // Failures are reported as "yok" rather than thrown, so callers only ever see one of
            // the three strings.
            return "yok";
        }
    }

    /// <summary>
    /// Only a ROOTED directory is accepted: a relative value would resolve against the
    /// working directory.
    /// </summary>
    internal static string? TryLoadPackaged(IEnumerable<string> directories)
    {
        foreach (string dir in directories) {
            if (!Path.IsPathRooted(dir)) {
                continue;
            }

            string candidate = Path.Combine(dir, FileName);
            if (File.Exists(candidate) &&
                NativeLibrary.TryLoad(candidate, out _)) {
                return candidate;
            }
        }

        return null;
    }

    internal static IEnumerable<string> CandidateDirectories()
    {
        // Windows paths are case-insensitive, so directories differing only in case are tried
        // once.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        string env = AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string ?? "";
        foreach (string d in env.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            if (seen.Add(d)) {
                yield return d;
            }
        }

        string? baseDir = AppContext.BaseDirectory;
        if (string.IsNullOrEmpty(baseDir)) {
            yield break;
        }

        if (seen.Add(baseDir)) {
            yield return baseDir;
        }

        // This comes after the base directory, so a copy beside the executable is preferred.
        string nested = Path.Combine(baseDir, "runtimes", "win-x64", "native");
        if (seen.Add(nested)) {
            yield return nested;
        }
    }
}
