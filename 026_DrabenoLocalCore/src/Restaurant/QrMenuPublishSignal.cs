using System.Threading;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Seviye tetikli yayın dürtüsü: eşzamanlı tüm tetikler tek bir bekleyen sinyale daralır,
/// hiçbir tetik kaybolmaz.
/// </summary>
public sealed class QrMenuPublishSignal
{
    /// <summary>
    /// Capped at one, so any number of raises before the next wait collapse into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>Menü değişti → yayın önbelleğini düşür ve işçiyi uyandır.</summary>
    public void Raise()
    {
        QrMenuVersionCache.Invalidate();
        // Releasing at the cap would throw.
        if (_signal.CurrentCount == 0)
        {
            try
            {
                _signal.Release();
            }
            catch (SemaphoreFullException)
            {
                // Another raise already set the signal; this one collapses into it.
            }
        }
    }

    /// <summary>Sinyali bekler ve tüketir; zaman aşımında false döner.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
