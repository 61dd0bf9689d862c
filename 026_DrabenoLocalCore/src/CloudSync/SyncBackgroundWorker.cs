/*
 * Drains outbox_events to the cloud while cloud sync is operational. After startup readiness, each
 * pass claims up to BatchSize rows for this installation under a lease and pushes them as one
 * batch. It then records the result for each event: accepted or duplicate ids become sent,
 * rejected ids become dead, and push failures or missing acknowledgements go through the
 * failed/backoff path. A full batch triggers another drain at once; otherwise the loop waits on
 * OutboxWakeSignal or PollSeconds, whichever comes first.
 */
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Outbox boşaltıcısı: bulut senkronu çalışır durumdayken outbox_events'ten batch talep eder,
/// ICloudSyncClient.PushAsync ile gönderir; kabul/duplicate olanları Sent, reddedilenleri Dead,
/// gerisini backoff ile Failed işaretler. OutboxWakeSignal ya da PollSeconds ile uyanır.
/// </summary>
public sealed class SyncBackgroundWorker : BackgroundService
{
    private readonly OutboxSyncRepository _repo;
    private readonly ICloudSyncClient _client;
    private readonly ICloudSyncRuntime _runtime;
    private readonly CloudSyncOptions _options;
    private readonly IInstallationIdentityService _identity;
    private readonly StartupState? _startup;
    private readonly ILogger<SyncBackgroundWorker> _log;

    public SyncBackgroundWorker(OutboxSyncRepository repo, ICloudSyncClient client, ICloudSyncRuntime runtime,
        CloudSyncOptions options, IInstallationIdentityService identity, ILogger<SyncBackgroundWorker> log,
        StartupState? startup = null)
    {
        _repo = repo;
        _client = client;
        _runtime = runtime;
        _options = options;
        _identity = identity;
        _log = log;
        _startup = startup;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When the readiness wait reports false, the worker returns and sends nothing for the rest
        // of the process.
        if (!await StartupReadiness.WaitAsync(_startup, null, _log, "CloudSync outbox gönderimi", stoppingToken)) return;
        // Tracks the single release of backoff rows per process. It is set only once cloud sync
        // has first been seen as operational.
        var released = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (_runtime.Current().IsOperational)
                {
                    // Yeniden başlatmada backoff'taki satırlar hemen denenir.
                    if (!released) { await _repo.ReleaseBackoffAsync(stoppingToken); released = true; }
                    // Dolu batch geldikçe beklemeden devam edilir.
                    while (await DrainOnceAsync(stoppingToken) >= _options.BatchSize) { }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "CloudSync outbox gönderimi başarısız; yeniden denenecek."); }
            // A PollSeconds value below one is raised to one second, so a zero or negative setting
            // cannot turn the wait into a busy loop.
            try { await OutboxWakeSignal.Current.WaitAsync(TimeSpan.FromSeconds(Math.Max(1, _options.PollSeconds)), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task<int> DrainOnceAsync(CancellationToken ct)
    {
        var installation = await _identity.EnsureInstallationAsync(ct);
        // Geçici kimlikle gönderilmez.
        if (installation.IsFallback) return 0;
        // Rows are claimed under this installation's id with a ClaimLeaseSeconds lease before
        // anything is sent.
        var rows = await _repo.ClaimBatchAsync(_options.BatchSize, installation.InstallationId,
            TimeSpan.FromSeconds(_options.ClaimLeaseSeconds), ct);
        if (rows.Count == 0) return 0;
        // The whole batch is pushed and marked under the first row's tenant and branch.
        var tenantId = rows[0].TenantId;
        var branchId = rows[0].BranchId;
        // OccurredAt falls back to CreatedAt for rows that have none.
        var events = rows.Select(r => new CloudSyncEvent(r.Id, r.Seq, r.TenantId, r.BranchId, r.AggregateType, r.AggregateId,
            r.EventType, r.SchemaVersion, r.OccurredAt ?? r.CreatedAt, r.PayloadJson, r.TerminalId, r.AggregateVersion,
            r.CorrelationId, r.CausationId)).ToList();
        // The pending count is read after claiming and travels with the batch as PendingCount.
        var pending = await _repo.CountPendingAsync(ct);
        var result = await _client.PushAsync(new CloudSyncBatch(installation.InstallationId, installation.DeviceFingerprintHash,
            tenantId, events, PendingCount: pending), ct);
        // A failed push marks every claimed row as failed, with the error text and failure kind.
        // Returning 0 ends the inner drain loop until the next wake.
        if (!result.Success)
        {
            await _repo.MarkFailedBatchAsync(rows, result.Error ?? "push failed", result.FailureKind, _options, tenantId, branchId, ct);
            return 0;
        }

        // Accepted and duplicate ids both count as sent, and the highest Seq among them goes to
        // MarkSentAsync. For claimed seqs 10 to 14 with 10, 11 and 13 acknowledged, that value is
        // 13.
        var sent = result.AcceptedEventIds.Concat(result.DuplicateEventIds).ToHashSet(StringComparer.Ordinal);
        if (sent.Count > 0)
            await _repo.MarkSentAsync(sent, rows.Where(r => sent.Contains(r.Id)).Max(r => r.Seq), tenantId, branchId, ct);
        // Each rejection is stored as dead with a reason of the form "Code: Message".
        foreach (var rejected in result.RejectedEvents)
            await _repo.MarkDeadAsync(rejected.EventId, rejected.Code + ": " + rejected.Message, ct);
        var rejectedIds = result.RejectedEvents.Select(r => r.EventId).ToHashSet(StringComparer.Ordinal);
        // Onaylanmayan satırlar backoff ile yeniden denenir.
        var unacked = rows.Where(r => !sent.Contains(r.Id) && !rejectedIds.Contains(r.Id)).ToList();
        if (unacked.Count > 0)
            await _repo.MarkFailedBatchAsync(unacked, "not acknowledged", CloudSyncFailureKind.Unknown, _options, tenantId, branchId, ct);
        // Returns the claimed count, not the sent count. A full batch therefore keeps the drain
        // loop going even when some of its rows were rejected or not acknowledged.
        return rows.Count;
    }
}
