using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Ana kasa bağlantısının kopuk olduğu bilinirken arka plan turları atlanır.
/// </summary>
public static class DatabaseLinkGate
{
    /// <summary>
    /// True dönerse tur atlanmalı. <paramref name="link"/> null ise ya da kopukluk
    /// bilinmiyorsa tur eskisi gibi çalışır.
    /// </summary>
    public static bool ShouldSkipRound(DatabaseLinkMonitor? link, ILogger logger, string worker)
    {
        // A null monitor, a local endpoint, an Ok verdict or an expired failure all let the round
        // run.
        if (link is null || !link.IsKnownUnreachable)
        {
            return false;
        }

        // Debug level, so a skipped round every cycle does not flood the log during an outage.
        logger.LogDebug("{Worker}: ana kasa bağlantısı kopuk; tur atlandı.", worker);
        return true;
    }
}
