/*
 * Takes a one-off memory reading. On Linux the numeric fields of /proc/meminfo are parsed into a
 * name-to-bytes map, and elsewhere the figures come from the GC's view. Expected read and parse
 * failures become null.
 */
using System.Globalization;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Sistem belleğinin anlık görüntüsü (bayt).</summary>
public static class SystemMemory
{
    public sealed record Snapshot(long AvailableBytes, long TotalBytes, long CommitBytes, long CommitLimitBytes);

    /// <summary>Linux'ta /proc/meminfo, diğerlerinde GC'nin gördüğü bellek; okunamazsa null.</summary>
    public static Snapshot? Read()
    {
        try
        {
            if (OperatingSystem.IsLinux() && File.Exists("/proc/meminfo"))
            {
                // Each line is split at its first colon and the first token of the value is scaled
                // by 1024, so "MemTotal:   16384 kB" gives 16777216. A missing key among the four
                // picked below throws KeyNotFoundException, which ends as null.
                var kb = File.ReadLines("/proc/meminfo")
                    .Select(l => l.Split(':', 2))
                    .Where(p => p.Length == 2)
                    .ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture) * 1024);
                return new Snapshot(kb["MemAvailable"], kb["MemTotal"], kb["Committed_AS"], kb["CommitLimit"]);
            }

            var gc = GC.GetGCMemoryInfo();
            // Off Linux, available memory is the total minus the GC memory load, and the commit
            // limit repeats the total.
            return new Snapshot(gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes, gc.TotalAvailableMemoryBytes,
                gc.TotalCommittedBytes, gc.TotalAvailableMemoryBytes);
        }
        catch (Exception ex) when (ex is IOException or FormatException or KeyNotFoundException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
