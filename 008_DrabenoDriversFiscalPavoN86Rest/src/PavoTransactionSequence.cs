using System;
using System.Collections.Generic;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Uygulamanın kendi satış numarasını (<c>transactionNumber</c>) cihaza göre üretir.
/// Numara Unix saniyesine dayanır ve cihaz başına hep artar.
/// </summary>
public static class PavoTransactionSequence
{
    private static readonly object Gate = new();
    /// <summary>
    /// Kept in memory only, so the history is empty again after a restart.
    /// </summary>
    private static readonly Dictionary<string, long> LastIssued = new(StringComparer.Ordinal);

    /// <summary>
    /// <see cref="Bump"/> çağrısında numaranın ileri atlatıldığı saniye sayısı.
    /// </summary>
    public const long SkewJumpSeconds = 600;

    /// <summary>
    /// For each device key the result is strictly above the previous one, even with several calls
    /// in one second or a clock that went back. For example, last 1000 and now 1000 give 1001; last
    /// 990 and now 1000 give 1000.
    /// </summary>
    public static long Next(string deviceKey)
    {
        lock (Gate)
        {
            // Read inside the lock, so two threads cannot issue the same number.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var next = LastIssued.TryGetValue(deviceKey, out var last) && last >= now
                ? last + 1
                : now;
            LastIssued[deviceKey] = next;
            return next;
        }
    }

    /// <summary>
    /// Cihaz numarayı tekrar sayıp reddettiğinde (<c>posTransactionNumberNotUnique</c>) son verilen
    /// numarayı — yoksa şimdiki zamanı — <see cref="SkewJumpSeconds"/> kadar ileri atlatır.
    /// </summary>
    public static long Bump(string deviceKey)
    {
        lock (Gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Jumps from the last issued number, not from the clock; for example last 1001 becomes
            // 1601. Later Next calls keep counting up from there until the clock catches up.
            var skewed = (LastIssued.TryGetValue(deviceKey, out var previous) ? previous : now)
                + SkewJumpSeconds;
            LastIssued[deviceKey] = skewed;
            return skewed;
        }
    }
}
