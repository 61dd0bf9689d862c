namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Outbox'a yeni is yazildiginda bekleyen gonderim dongusunu zaman asimini
/// beklemeden uyandirmak icin sinyal. Ard arda gelen sinyaller tek uyandirmada birlesir.
/// </summary>
public sealed class OutboxWakeSignal
{
    /// <summary>
    /// Process-wide default instance; Current returns it whenever no override is set in the current
    /// async flow.
    /// </summary>
    public static OutboxWakeSignal Shared { get; } = new();

    /// <summary>
    /// Asenkron akisa ozel ornek; set edilmemisse <see cref="Shared"/> kullanilir.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<OutboxWakeSignal> Override = new();

    public static OutboxWakeSignal Current => Override.Value ?? Shared;

    /// <summary>
    /// Kapsamindaki asenkron akista <paramref name="signal"/> kullanilir.
    /// Dispose edince bir onceki degere doner (AsyncLocal scope).
    /// </summary>
    public static System.IDisposable Use(OutboxWakeSignal signal)
    {
        var previous = Override.Value;
        Override.Value = signal;
        // Restores the previous value rather than null, so nested Use scopes unwind in order.
        return new Scope(() => Override.Value = previous);
    }

    private sealed class Scope : System.IDisposable
    {
        private System.Action? _restore;
        public Scope(System.Action restore) => _restore = restore;
        public void Dispose()
        {
            _restore?.Invoke();
            // Clearing the action makes a second Dispose a no-op, so it cannot overwrite a value
            // set after this scope.
            _restore = null;
        }
    }

    private readonly object _gate = new();
    private System.Threading.Tasks.TaskCompletionSource _tcs = NewTcs();

    /// <summary>"Outbox'a yeni, gonderilmemis is yazildi" — siradaki <see cref="WaitAsync"/>
    /// hemen donsun diye. Ard arda gelen sinyaller tek pencerede birlesir (ust uste bindirme yok).</summary>
    public void Signal()
    {
        // Only the first call completes the task; later calls before the next wait do nothing.
        lock (_gate) _tcs.TrySetResult();
    }

    /// <summary>
    /// En fazla <paramref name="timeout"/> kadar bekler; erken gelen sinyalde
    /// <c>true</c>, zaman dolarsa <c>false</c> doner. Iptal edilirse bekleme iptal hatasi firlatir.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> WaitAsync(System.TimeSpan timeout, System.Threading.CancellationToken ct)
    {
        System.Threading.Tasks.Task signal;
        lock (_gate)
        {
            if (_tcs.Task.IsCompleted)
            {
                // A signal that arrived while nobody waited is consumed here without any delay.
                _tcs = NewTcs(); // bekleyen sinyal tuketildi, yenisini beklet
                return true;
            }
            signal = _tcs.Task;
        }
        var delay = System.Threading.Tasks.Task.Delay(timeout, ct);
        var completed = await System.Threading.Tasks.Task.WhenAny(signal, delay);
        // If the signal wins, the delay is not cancelled and keeps running until the timeout.
        if (ReferenceEquals(completed, signal))
        {
            // Tuketilen sinyal hala gecerli olansa yerine yenisini koy.
            lock (_gate) { if (ReferenceEquals(_tcs.Task, signal)) _tcs = NewTcs(); }
            return true;
        }
        // Awaiting the delay throws when ct is cancelled; WhenAny alone would not.
        await delay;
        return false;
    }

    /// <summary>
    /// Continuations run asynchronously so a waiter never resumes inline inside Signal while _gate
    /// is held.
    /// </summary>
    private static System.Threading.Tasks.TaskCompletionSource NewTcs() =>
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
}
