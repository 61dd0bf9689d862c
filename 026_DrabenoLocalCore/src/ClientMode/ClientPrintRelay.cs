using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.ClientMode;

public sealed class ClientPrintRelay
{
    private readonly ConcurrentDictionary<string, long> _lastPollTicks = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Channel<Pending>> _queues = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Pending> _inFlight = new(StringComparer.Ordinal);

    internal TimeSpan DeliveryAllowance { get; init; } = TimeSpan.FromSeconds(20);
    internal TimeSpan AgentPresenceWindow { get; init; } = TimeSpan.FromSeconds(45);
    internal TimeSpan PickupAllowance { get; init; } = TimeSpan.FromSeconds(8);

    public bool IsAgentConnected(string deviceId)
        => _lastPollTicks.TryGetValue(deviceId, out var ticks)
           && Stopwatch.GetElapsedTime(ticks) <= AgentPresenceWindow;

    private void MarkPolled(string deviceId) => _lastPollTicks[deviceId] = Stopwatch.GetTimestamp();

    internal static PrinterError AgentOffline(string deviceId, string detail)
        => Error(PrinterErrorKind.Io, "CLIENT_AGENT_OFFLINE",
            "Hafif kasaya ulaşılamadı. Kasa bilgisayarının açık ve ana kasaya bağlı olduğunu kontrol edin.",
            detail + " (cihaz " + deviceId + ")", retryable: true);

    public async Task<PrintResult> SendAsync(string deviceId, PrinterDeviceConfig config,
                                             ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        var started = Stopwatch.StartNew();
        if (!IsAgentConnected(deviceId))
            return new PrintResult(false, false, 0, started.Elapsed, AgentOffline(deviceId, "ajan yakın zamanda iş yoklamadı"));

        var job = new ClientPrintJob(Ulid.NewUlid(), config, data.ToArray());
        var pending = new Pending(job, deviceId);
        _inFlight[job.JobId] = pending;
        try
        {
            Queue(deviceId).Writer.TryWrite(pending);

            var result = pending.Completion.Task;
            var first = await Task.WhenAny(result, pending.Delivered.Task, Task.Delay(PickupAllowance, ct));
            if (!ReferenceEquals(first, result) && !pending.Delivered.Task.IsCompleted)
            {
                ct.ThrowIfCancellationRequested();
                if (pending.TryAbandon())
                    return new PrintResult(false, false, 0, started.Elapsed, AgentOffline(deviceId,
                        $"ajan işi {PickupAllowance.TotalSeconds:0} sn içinde almadı"));
            }
            var timeout = TimeSpan.FromMilliseconds(Math.Max(1000, config.PrintTimeoutMs)) + DeliveryAllowance;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(timeout);
            try
            {
                var outcome = await result.WaitAsync(linked.Token);
                return outcome.Ok
                    ? new PrintResult(true, outcome.PhysicallyConfirmed, data.Length, started.Elapsed, null)
                    : new PrintResult(false, false, 0, started.Elapsed, outcome.Error
                        ?? Error(PrinterErrorKind.Unknown, "CLIENT_PRINT_FAILED", "Yazıcıya gönderilemedi.",
                            "ajan hata ayrıntısı vermedi", retryable: true));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new PrintResult(false, false, 0, started.Elapsed, Error(PrinterErrorKind.Transient,
                    "CLIENT_PRINT_RESULT_UNKNOWN",
                    "Hafif kasadan baskı sonucu alınamadı. Fiş basılmış olabilir; basılmadıysa yeniden yazdırın.",
                    $"iş ajana teslim edildi, {timeout.TotalSeconds:0} sn içinde sonuç bildirilmedi (cihaz {deviceId})",
                    retryable: false));
            }
        }
        finally
        {
            _inFlight.TryRemove(job.JobId, out _);
        }
    }

    public async Task<ClientPrintJob?> DequeueAsync(string deviceId, TimeSpan wait, CancellationToken ct)
    {
        var reader = Queue(deviceId).Reader;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(wait);
        MarkPolled(deviceId);
        try
        {
            while (await reader.WaitToReadAsync(linked.Token))
                while (reader.TryRead(out var pending))
                    if (_inFlight.ContainsKey(pending.Job.JobId) && pending.TryDeliver())
                        return pending.Job;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        finally { MarkPolled(deviceId); }
        return null;
    }

    public bool Complete(string deviceId, string jobId, bool ok, bool physicallyConfirmed, PrinterError? error)
    {
        if (!_inFlight.TryGetValue(jobId, out var pending)
            || !string.Equals(pending.DeviceId, deviceId, StringComparison.Ordinal))
            return false;
        return pending.Completion.TrySetResult(new Outcome(ok, physicallyConfirmed, error));
    }

    public int InFlightCount(string deviceId) => _inFlight.Values.Count(p => p.DeviceId == deviceId);

    private Channel<Pending> Queue(string deviceId)
        => _queues.GetOrAdd(deviceId, _ => Channel.CreateUnbounded<Pending>(new UnboundedChannelOptions
        { SingleReader = false }));

    private sealed class Pending
    {
        private readonly object _gate = new();
        private bool _abandoned;
        private bool _delivered;

        public Pending(ClientPrintJob job, string deviceId)
        {
            Job = job;
            DeviceId = deviceId;
            Completion = new TaskCompletionSource<Outcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            Delivered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public ClientPrintJob Job { get; }
        public string DeviceId { get; }
        public TaskCompletionSource<Outcome> Completion { get; }
        public TaskCompletionSource Delivered { get; }

        public bool TryDeliver()
        {
            lock (_gate)
            {
                if (_abandoned || _delivered) return false;
                _delivered = true;
            }
            Delivered.TrySetResult();
            return true;
        }

        public bool TryAbandon()
        {
            lock (_gate)
            {
                if (_delivered) return false;
                _abandoned = true;
                return true;
            }
        }
    }

    private sealed record Outcome(bool Ok, bool PhysicallyConfirmed, PrinterError? Error);

    internal static PrinterError Error(PrinterErrorKind kind, string code, string userMessage,
                                       string detail, bool retryable)
        => new(kind, code, userMessage, detail, retryable);
}
