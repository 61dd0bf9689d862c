/*
 * Runs the background loop that delivers caller-display outbox rows, with CallerDisplaySignal as
 * an unbounded channel whose messages only wake the loop early. After startup readiness, a round
 * is skipped while the service is degraded or the database link gate says so. Otherwise the round
 * claims a batch, resolves each row's branch configuration, sends according to the command and
 * marks the row sent or failed. A full batch triggers another round at once; a partial or empty
 * batch waits for a signal or the poll interval, through SharedWorkerLeadership when one is
 * supplied.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>Çağrı ekranı outbox işçisini yeni iş geldiğinde uyandıran sinyal kanalı.</summary>
public sealed class CallerDisplaySignal {
    /// <summary>
    /// Unbounded so writers never wait; the worker discards the string it reads and treats any read
    /// only as a wake-up.
    /// </summary>
    private readonly Channel<string> _ch = Channel.CreateUnbounded<string>();
    public ChannelWriter<string> Writer => _ch.Writer;
    public ChannelReader<string> Reader => _ch.Reader;
}

public sealed class CallerDisplayOutboxWorker : BackgroundService {
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly CallerDisplayOptions _options;
    private readonly CallerDisplayOutboxRepository _repo;
    private readonly CallerDisplayClient _client;
    private readonly CallerDisplaySignal _signal;
    private readonly DegradedModeState _degraded;
    private readonly ILogger<CallerDisplayOutboxWorker> _log;
    private readonly StartupState? _startup;
    private readonly DatabaseLinkMonitor? _link;
    private readonly SharedWorkerLeadership? _leadership;

    public CallerDisplayOutboxWorker(
        CallerDisplayOptions options, CallerDisplayOutboxRepository repo, CallerDisplayClient client,
        CallerDisplaySignal signal, DegradedModeState degraded, ILogger<CallerDisplayOutboxWorker> log,
        StartupState? startup = null, DatabaseLinkMonitor? link = null, SharedWorkerLeadership? leadership = null) {
        _leadership = leadership; _startup = startup; _link = link;
        _options = options; _repo = repo; _client = client; _signal = signal; _degraded = degraded; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        if (!await StartupReadiness.WaitAsync(_startup, _degraded, _log, "çağrı ekranı outbox", stoppingToken)) return;
        // The poll interval has a five-second floor, so a PollSeconds of 0 or 2 still gives 5
        // seconds.
        var poll = TimeSpan.FromSeconds(Math.Max(5, _options.PollSeconds));
        while (!stoppingToken.IsCancellationRequested) {
            try {
                if (_degraded.IsDegraded || DatabaseLinkGate.ShouldSkipRound(_link, _log, "Çağrı ekranı outbox")) {
                    await DelayAsync(poll, stoppingToken); continue;
                }
                // A true result means the batch was full and more rows may be waiting, so the loop
                // starts another round without waiting.
                if (!await DrainOnceAsync(stoppingToken)) await WaitForWorkAsync(poll, stoppingToken);
            } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
                break;
            } catch (Exception ex) {
                _log.LogError(ex, "CallerDisplay outbox döngü hatası; bir sonraki turda devam edilecek.");
                await DelayAsync(poll, stoppingToken);
            }
        }
    }

    /// <summary>Tek çekiliş: dönüş true = batch dolu (hala bekleyen olabilir — hemen yenile), false = beklenir.</summary>
    private async Task<bool> DrainOnceAsync(CancellationToken ct) {
        var batch = await _repo.ClaimBatchAsync(_options.BatchSize, ct);
        if (batch.Count == 0) return false;
        foreach (var row in batch) {
            // Configuration is looked up with its own query for each row, because the rows in one
            // batch can belong to different tenants and branches.
            var config = await _repo.ResolveConfigAsync(row.TenantId, row.BranchId, ct);
            if (config is null) {
                // Şubede etkin çağrı ekranı yoksa kayıt gönderilmiş sayılır.
                await _repo.MarkSentAsync(row.Id, ct);
                continue;
            }
            var result = await SendAsync(config, row, ct);
            if (result.Success) await _repo.MarkSentAsync(row.Id, ct);
            else await _repo.MarkFailedAsync(row, result.Error ?? "bilinmeyen hata", _options, ct);
        }
        return batch.Count == _options.BatchSize;
    }

    private Task<CallerDisplaySendResult> SendAsync(CallerDisplayConfig config, CallerDisplayOutboxRow row, CancellationToken ct) {
        // A create payload that is malformed or deserializes to null, or an unknown command, is
        // treated as a failed send and retried until Dead.
        return row.Command switch {
            "DISPLAY_CREATE" => TryReadCreate(row.PayloadJson) is { } create
                ? _client.SendCreateAsync(config, create, ct)
                : Task.FromResult(CallerDisplaySendResult.Fail("Bozuk create payload.")),
            "DISPLAY_READY" => _client.SendReadyAsync(config, row.ExternalOrderId, ct),
            "DISPLAY_CANCEL" => _client.SendCancelAsync(config, row.ExternalOrderId, ct),
            _ => Task.FromResult(CallerDisplaySendResult.Fail("Bilinmeyen komut: " + row.Command))
        };
    }

    /// <summary>
    /// Only JsonException is turned into null here; any other exception propagates out of SendAsync
    /// to the round's catch.
    /// </summary>
    private static CallerDisplayCreatePayload? TryReadCreate(string json) {
        try { return JsonSerializer.Deserialize<CallerDisplayCreatePayload>(json, Json); }
        catch (JsonException) { return null; }
    }

    private async Task WaitForWorkAsync(TimeSpan poll, CancellationToken ct) {
        try {
            // Without a leadership object the worker waits on its own signal; with one, the wait
            // is delegated and WaitForSignalAsync is passed in as the callback.
            if (_leadership is null) {
                await WaitForSignalAsync(poll, ct);
                return;
            }
            await _leadership.WaitForWorkAsync(WaitForSignalAsync, poll, ct);
        } catch (OperationCanceledException) { }
    }

    /// <summary>Sinyal ya da zaman aşımı bekler: dönüş true = sinyal geldi, false = zaman aşımı.</summary>
    private async Task<bool> WaitForSignalAsync(TimeSpan timeout, CancellationToken ct) {
        // The linked source fires on either the stopping token or the timeout; the filter below
        // tells them apart, so only a timeout returns false and shutdown cancellation propagates.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try {
            await _signal.Reader.ReadAsync(timeoutCts.Token);
            while (_signal.Reader.TryRead(out _)) { } // burst'ü boşalt
            return true;
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            return false;
        }
    }

    /// <summary>
    /// Cancellation ends the delay early without throwing, and the caller's loop then checks the
    /// token.
    /// </summary>
    private static async Task DelayAsync(TimeSpan delay, CancellationToken ct) {
        try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { }
    }
}
