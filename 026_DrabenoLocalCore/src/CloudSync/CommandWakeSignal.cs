namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Sinyallenince komut çekme döngüsünü (<see cref="CommandPullWorker"/>) beklemesini bitirip
/// hemen yeni bir tur atmaya uyandırır.
///
/// Bekleme dışındayken gelen bir <see cref="Wake"/> kaybolmaz: tamamlanmış TCS bir sonraki
/// <see cref="WaitAsync"/> çağrısında anlık uyanma sayılır ve taze TCS ile yenilenir.
/// </summary>
public sealed class CommandWakeSignal
{
    private readonly object _gate = new();
    private TaskCompletionSource _tcs = NewTcs();

    /// <summary>Komut döngüsünü hemen bir tur daha dolaşmaya sorar.</summary>
    public void Wake()
    {
        // TrySetResult on a completed TCS does nothing, so several Wake calls before a wait
        // collapse into one early wake.
        lock (_gate) _tcs.TrySetResult();
    }

    /// <summary>
    /// En fazla <paramref name="timeout"/> bekler; uyandırılırsa true, süre dolarsa
    /// false döner. <paramref name="ct"/> iptal edilirse <see cref="OperationCanceledException"/> fırlatır.
    /// </summary>
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        Task signal;
        lock (_gate)
        {
            // Bekleme dışındayken gelmiş uyanma: hemen true döner.
            if (_tcs.Task.IsCompleted)
            {
                // The swap happens under the lock, so a Wake after it lands on the new TCS and
                // wakes the next wait.
                _tcs = NewTcs();
                return true;
            }

            signal = _tcs.Task;
        }

        var delay = Task.Delay(timeout, ct);
        var done = await Task.WhenAny(signal, delay);
        if (ReferenceEquals(done, signal))
        {
            // A Wake arriving between WhenAny and this swap hits the already completed TCS and
            // merges into this wake.
            lock (_gate) _tcs = NewTcs(); // sonraki bekleme tamamlanmış TCS'i görmesin
            return true;
        }

        // WhenAny does not throw on cancellation, so awaiting the delay here surfaces it.
        await delay; // dış ct iptal edildiyse OperationCanceledException fırlatır
        return false;
    }

    /// <summary>
    /// <see cref="TaskCreationOptions.RunContinuationsAsynchronously"/>: <c>TrySetResult</c> kilit
    /// içinde çağrıldığında bekleyenin devamı kilidin içinde senkron çalışmaz.
    /// </summary>
    private static TaskCompletionSource NewTcs() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
