using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.InposSidecar;

/// <summary>
/// Tüm inPOS sihirbazı çağrılarının tek adanmış thread'de sırayla yapıldığı kuyruk.
/// HTTP handler'ları buraya iş göndererek sihirbazı asla birden fazla thread üzerinden
/// kullanmaz; sıraya giren istekler ardı ardına yanıtlanır.
/// </summary>
public sealed class EcrWorker : IHostedService, IDisposable
{
    private readonly ILogger<EcrWorker> _logger;
    private readonly System.Collections.Concurrent.BlockingCollection<Action> _queue = new();
    private Thread? _thread;

    public EcrWorker(ILogger<EcrWorker> logger) {
        _logger = logger;
    }

    /// <summary>İşi adanmış thread'de çalıştırır; biterse sonucu (ya da istisnayı) döner.</summary>
    public Task<T> RunAsync<T>(Func<T> job) {
        // Continuations run asynchronously so that awaiting handlers never resume on the device
        // thread and block the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Add throws once CompleteAdding has run, so jobs submitted during shutdown fail at the
        // caller instead of being queued.
        _queue.Add(() => {
            try {
                // Exceptions from the job travel back through the task; the pump only sees
                // failures from the wrapper itself.
                tcs.SetResult(job());
            } catch (Exception ex) {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    public Task StartAsync(CancellationToken cancellationToken) {
        // A background thread cannot keep the process alive if StopAsync's join times out.
        _thread = new Thread(Pump) { IsBackground = true, Name = "inpos-ecr-worker" };
        _thread.Start();
        _logger.LogInformation("EcrWorker adanmış thread başlatıldı.");
        return Task.CompletedTask;
    }

    private void Pump() {
        // Blocks until work arrives and ends only after CompleteAdding and the queue has drained.
        foreach (var action in _queue.GetConsumingEnumerable()) {
            try {
                action();
            } catch (Exception ex) {
                _logger.LogError(ex, "EcrWorker iş öğesi beklenmedik hata.");
            }
        }

        // Süreç kapanırken sihirbazı bilinçli şekilde serbest bırakmayı dene.
        try {
            // Runs on the device thread after the last job, so the release happens on the same
            // thread as every other native call.
            InposNative.CloseAll();
        } catch {
            // yut
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) {
        _queue.CompleteAdding();
        // Waits at most five seconds; a device call still running past that is abandoned.
        _thread?.Join(TimeSpan.FromSeconds(5));
        return Task.CompletedTask;
    }

    public void Dispose() {
        _queue.Dispose();
    }
}
