using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>Bulut onayı yeniden gönderimi: anlık gönderimde onaylanamayan (ağ/500) belgelerin
/// onayları belirli aralıkla (varsayılan 30 sn) yeniden gönderilir.</summary>
public sealed class AckRetryLoop(
    CommandProcessor processor,
    TimeProvider clock,
    Microsoft.Extensions.Logging.ILogger log,
    TimeSpan? interval = null)
{
    private DateTimeOffset _lastRun = DateTimeOffset.MinValue;

    public TimeSpan Interval { get; } = interval ?? TimeSpan.FromSeconds(30);

    /// <summary>Bir tick atar — yalnız aralık dolmuşsa; değilse 0.
    /// force ile aralık beklenmeden çalıştırılır.</summary>
    public async Task<int> TickAsync(CancellationToken ct, bool force = false)
    {
        var now = clock.GetUtcNow();
        // _lastRun starts at MinValue, so the first tick always runs. It is stamped before the
        // resend, so a failed attempt also waits a full interval.
        if (!force && now - _lastRun < Interval) return 0;
        _lastRun = now;

        try
        {
            return await processor.ResendPendingAcksAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "AckRetry döngü hatası; sonraki turda yeniden denenir.");
            return 0;
        }
    }
}
