namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// e-Belge işçisini uyandıran seviye tetikli sinyal: ardışık bildirimler tek bir bekleyen uyanmaya daralır.
/// </summary>
public sealed class EInvoiceWorkerSignal
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Notify()
    {
        // Sınırdayken Release hata atar; bekleyen uyanma zaten var.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { }
    }

    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
