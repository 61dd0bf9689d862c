using System.Globalization;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Açılış ve teşhis günlüklerinin ortak biçimleri.</summary>
public static class StartupBanner
{
    /// <summary>Baytı tam MB olarak yazar: 1_572_864 → "2 MB".</summary>
    public static string Megabytes(long bytes)
        => Math.Round(bytes / (1024d * 1024d)).ToString("0", CultureInfo.InvariantCulture) + " MB";
}
