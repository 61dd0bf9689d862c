namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Lisans yoklamasını bir sonraki periyodu beklemeden uyandırır. Uyandırmalar birikmez: bekleyen
/// tek bir sinyal tutulur.
/// </summary>
public sealed class LicenseHeartbeatTrigger
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Wake()
    {
        try
        {
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Zaten uyandırılmış.
        }
    }

    /// <summary>Uyandırılınca true, süre dolunca false döner.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
