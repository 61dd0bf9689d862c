/*
 * Runs a background pass over due e-document jobs. Each pass lists up to twenty due job ids,
 * claims each one under a lease tied to this worker's owner id, and routes it by kind to issue,
 * status-poll or cancel handling. Each handler reads the document and sale rows, checks the
 * channel settings and the credential fingerprint, and calls the vendor API. It then moves the
 * document through status transitions limited to allowed source states, and finishes or
 * reschedules the job as its owner. A successful issue queues a status job, and a sale cancelled
 * during sending queues a cancel job, so the three kinds hand work to each other through the job
 * store. Per-tenant warning sets keep repeated log lines to one per condition for the life of the
 * process.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.EInvoice.HizliEConnect;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// e-Belge arka plan işçisi: vakti gelmiş gönderim, durum ve iptal işlerini kirayla sahiplenip işler.
/// Geçici hatalar üstel geri çekilmeyle yeniden denenir, kalıcı hatalar elle müdahaleye bırakılır,
/// 72 saat içinde sonuç alınamayan belgeler işaretlenir.
/// </summary>
public sealed class EInvoiceDispatcher
{
    /// <summary>Gönderim çağrısı sırasında kiraya, istek zaman aşımının üstüne eklenen pay.</summary>
    public static readonly TimeSpan SendLeaseMargin = TimeSpan.FromMinutes(2);

    /// <summary>Gönderilmiş belge satıcıda ilk kez bu kadar sonra sorgulanır.</summary>
    public static readonly TimeSpan FirstStatusDelay = TimeSpan.FromSeconds(5);

    /// <summary>Gönderilmiş numaralı belge için GİB sonucunun beklenebileceği en uzun süre.</summary>
    public static readonly TimeSpan StatusGiveUpAfter = TimeSpan.FromHours(72);

    /// <summary>Kanal kurulmadan ya da ayar donukken bekleyen iş ne kadarda yeniden yoklanır.</summary>
    public static readonly TimeSpan NotConfiguredDelay = TimeSpan.FromMinutes(5);

    /// <summary>Taslak satış tamamlanmamış sayılır — işe el sürülmez, azıcık ertelenir.</summary>
    public static readonly TimeSpan DraftSaleDelay = TimeSpan.FromSeconds(30);

    /// <summary>Seri hizalaması bu kadar eskiyse gönderimden ÖNCE satıcıyla yeniden hizalanır.</summary>
    public static readonly TimeSpan SeriesSyncMaxAge = TimeSpan.FromHours(1);

    /// <summary>Gönderilmekte olan işin iptali bu kadar beklenip yoklanır.</summary>
    public static readonly TimeSpan CancelWhileSendingDelay = TimeSpan.FromSeconds(30);

    /// <summary>Geçici hatalarda geri çekilme (deneme sayısına göre): 30 sn→1→2→5→10→30→60 dk.
    /// Dizinin SONUNA kenetlenir.</summary>
    public static readonly TimeSpan[] RetryBackoff =
    {
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromMinutes(60),
    };

    /// <summary>GİB durum sorgusu geri çekilmesi: 30 sn→2 dk→10 dk→1 saat, son basamakta kalır.</summary>
    public static readonly TimeSpan[] StatusPollBackoff =
    {
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromHours(1),
    };

    /// <summary>Seri kullanıcı kararı beklerken işin yeniden yoklanma aralığı.</summary>
    public static readonly TimeSpan SeriesDecisionDelay = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Caps the ids fetched in one pass; any further due jobs wait for the next call of
    /// RunDueAsync.
    /// </summary>
    public const int MaxJobsPerRun = 20;

    /// <summary>İş kiralama süresi.</summary>
    public static readonly TimeSpan Lease = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Stored as the cancel reason when a sale cancel drives the e-document cancel, and sent to the
    /// vendor when a document has no reason of its own.
    /// </summary>
    public const string SaleCancelledReason = "Satış iptali";

    /// <summary>Seri satıcıyla hiç hizalanamadığında gönderim yapılmadan konan mesaj.</summary>
    public const string SeriesNotSyncedMessage = "e-Belge numarası verilmedi: seri satıcıyla hizalanamadı";

    /// <summary>Seri satıcıda kullanılmış; devralma onayı gerekiyor.</summary>
    public const string SeriesNeedsAdoptionMessage = "e-Belge numarası verilmedi: seri satıcıda kullanılmış, Ayarlar > e-Belge'den devralma onayı gerekiyor";

    /// <summary>Seri başka bir kurulum tarafından kullanılıyor.</summary>
    public const string SeriesConflictMessage = "e-Belge numarası verilmedi: seri başka bir kurulum tarafından kullanılıyor (satıcıda son {vendorLast}, bu kurulumda {local}); farklı önek seçin ya da seriyi devralın";

    /// <summary>
    /// Job error category used while a series that has never been aligned with the vendor also
    /// fails to align now.
    /// </summary>
    public const string SeriesSyncCategory = "SeriesSync";

    /// <summary>
    /// Job category for a series waiting on an adoption decision; it is also part of the key that
    /// keeps the blocked warning to one log line.
    /// </summary>
    public const string SeriesAdoptionCategory = "SeriesAdoption";

    /// <summary>
    /// Job category for a series conflict wait; ForgetSeriesWarnings clears it together with the
    /// adoption category.
    /// </summary>
    public const string SeriesConflictCategory = "SeriesConflict";

    /// <summary>Belgenin kimlik parmak izi güncel ayarlarla uyuşmadığında konan kalıcı mesaj
    /// (satıcıya çağrı yapılmaz).</summary>
    public const string EnvironmentChangedMessage = "e-Belge ortamı/firma değişti; belge eski ortama ait — gönderilmedi, muhasebeyle kontrol edin.";

    public const string BurnedNumberMessage = "Satıcıya iletilmemiş; numara yakıldı";

    /// <summary>
    /// Document statuses from which retries and outcomes may move a document. Cancelled, Sent,
    /// Accepted and ManualAction are absent, so transitions filtered by this set leave settled
    /// documents untouched.
    /// </summary>
    private static readonly string[] Retryable = { "Pending", "Indeterminate", "Sending", "Error" };

    /// <summary>
    /// Documents, sales, jobs with their leases, tenant settings and series counters all live in
    /// these stores; apart from the warning sets below, the dispatcher keeps no job state between
    /// passes.
    /// </summary>
    private readonly SaleEInvoiceDocumentStore _docs;
    private readonly EInvoiceJobStore _jobs;
    private readonly EInvoiceSettingsStore _settings;
    private readonly EInvoiceSeries _series;
    private readonly IHizliEConnectApi _api;
    /// <summary>
    /// All timestamps come from this provider, so tests can move time to make jobs due or to reach
    /// the 72-hour cutoff.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<EInvoiceDispatcher> _log;
    /// <summary>
    /// Lease used while the send call is in flight: the configured send timeout plus
    /// SendLeaseMargin. A 60-second timeout gives 3 minutes, so the lease outlives a call that runs
    /// all the way to its timeout.
    /// </summary>
    private readonly TimeSpan _sendLease;
    /// <summary>Kiraya kayıt için benzersiz işçi kimliği (makine:süreç:üretilme).</summary>
    private readonly string _owner = $"{Environment.MachineName}:{Environment.ProcessId}:{Guid.NewGuid():N}";
    /// <summary>
    /// Kanal kapalı/kimlik yok uyarısı tenant başına süreç ömründe bir kez yazılır.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _notConfiguredLogged =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Holds tenant|series|category keys whose series-blocked warning has already been logged;
    /// ForgetSeriesWarnings removes them once the series syncs again.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _seriesBlockedLogged =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Only the send timeout is read from the options, and it is turned into the send lease here;
    /// later changes to the options do not reach this instance.
    /// </summary>
    public EInvoiceDispatcher(SaleEInvoiceDocumentStore docs, EInvoiceJobStore jobs,
        EInvoiceSettingsStore settings, EInvoiceSeries series, IHizliEConnectApi api, HizliEConnectOptions options,
        TimeProvider clock, ILogger<EInvoiceDispatcher> log)
    {
        _docs = docs;
        _jobs = jobs;
        _settings = settings;
        _series = series;
        _api = api;
        _clock = clock;
        _log = log;
        _sendLease = TimeSpan.FromSeconds(options.SendTimeoutSeconds) + SendLeaseMargin;
    }

    /// <summary>
    /// Vakti gelmiş işleri (en fazla <see cref="MaxJobsPerRun"/>) kirayla sahiplenip işler.
    /// <paramref name="asOf"/> verilirse vade eşiği o andır; verilmezse şimdiki an.
    /// </summary>
    /// <returns>Sahiplenilip işlenen iş sayısı.</returns>
    public async Task<int> RunDueAsync(CancellationToken ct, DateTimeOffset? asOf = null)
    {
        // Due-ness is judged at asOf when it is given, while lease and claim times still use the
        // real clock, so a caller can run jobs scheduled up to a later moment.
        var now = _clock.GetUtcNow();
        var threshold = asOf ?? now;
        var processed = 0;
        // Only ids are listed and each is claimed separately below, so a job listed here may
        // already have been taken by another worker.
        var dueIds = await _jobs.ListDueAsync(threshold, now, MaxJobsPerRun, ct);
        foreach (var id in dueIds)
        {
            // Cancellation is checked between jobs, so a pass stops before claiming the next job
            // rather than in the middle of one.
            ct.ThrowIfCancellationRequested();
            var job = await _jobs.TryClaimAsync(id, _owner, threshold, now, Lease, ct);
            // Null means another owner won the claim or the job is no longer due; such ids are not
            // counted in the returned total.
            if (job is null) continue;
            processed++;
            try
            {
                // Unknown kinds are finished as Rejected so they leave the due list instead of
                // being claimed again on every pass.
                switch (job.Kind)
                {
                    case "ISSUE":
                        await IssueAsync(job, ct);
                        break;
                    case "STATUS":
                        await StatusAsync(job, ct);
                        break;
                    case "CANCEL":
                        await CancelAsync(job, ct);
                        break;
                    default:
                        await FinishAsync(job, "Rejected", "Bilinmeyen iş türü.", "Unknown", ct);
                        break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter lets cancellation of this pass's own token propagate. Any other
                // failure, including a cancellation that comes from elsewhere, lands here and is
                // retried with backoff as a counted attempt.
                _log.LogError(ex, "e-Belge işi işlenirken beklenmeyen hata; geri çekilmeyle yeniden denenecek. job={JobId} kind={Kind} sale={SaleId}",
                    job.Id, job.Kind, job.SaleId);
                try
                {
                    // Backoff takes Attempts+1 because this failure is counted: a job with 2
                    // attempts gets Backoff(3), which is 2 minutes.
                    await RescheduleAsync(job, Now() + Backoff(job.Attempts + 1), countAttempt: true,
                        lastError: "Beklenmeyen hata.", category: "Exception", ct);
                }
                catch (Exception inner) when (inner is not OperationCanceledException)
                {
                    // If rescheduling also fails, the job keeps its claim until the lease runs out
                    // and then becomes claimable again; the error is only logged so the pass moves
                    // on to the next job.
                    _log.LogError(inner, "e-Belge işi yeniden zamanlanamadı (kira dolunca yeniden alınır). job={JobId}", job.Id);
                }
            }
        }

        // The count includes jobs whose handler threw, since they were claimed.
        return processed;
    }

    private DateTimeOffset Now() => _clock.GetUtcNow();

    /// <summary>
    /// Maps a count of failed attempts to a delay. 1 gives index 0 (30 s) and 4 gives index 3 (5
    /// min). 0 or less clamps to 30 s, and 7 or more stays at 60 min.
    /// </summary>
    internal static TimeSpan Backoff(long failedAttempts) =>
        RetryBackoff[(int)Math.Clamp(failedAttempts - 1, 0, RetryBackoff.Length - 1)];

    /// <summary>
    /// İşi kirayla SAHİBİ olarak bitirir. Kira başkasına geçtiyse yazım yapılmaz ve uyarı loglanır.
    /// </summary>
    private async Task FinishAsync(EInvoiceJobRow job, string status, string? lastError, string? category, CancellationToken ct, bool countAttempt = false)
    {
        // The store write only applies while this owner holds the job. False means another owner
        // has it; nothing is thrown, so the handler ends normally.
        var ok = await _jobs.FinishAsync(job.Id, _owner, status, lastError, category, Now(), ct, countAttempt);
        if (!ok)
            _log.LogWarning("e-Belge işi bitirilmedi: iş artık bu işçide değil (kira kaybedildi ya da yeniden tetiklendi); yazım yok sayıldı. job={JobId} kind={Kind}", job.Id, job.Kind);
    }

    /// <summary>
    /// İşi kirayla SAHİBİ olarak yeniden zamanlar (kira kaybedildiyse <b>hiç yazmaz</b>).
    /// </summary>
    private async Task RescheduleAsync(EInvoiceJobRow job, DateTimeOffset next, bool countAttempt, string? lastError, string? category, CancellationToken ct)
    {
        // Uses the same owner condition as FinishAsync. countAttempt decides whether the attempt
        // counter advances, which feeds the next Backoff and the MaxAttempts limit.
        var ok = await _jobs.RescheduleAsync(job.Id, _owner, next, countAttempt, lastError, category, Now(), ct);
        if (!ok)
            _log.LogWarning("e-Belge işi yeniden zamanlanmadı: iş artık bu işçide değil (kira kaybedildi ya da yeniden tetiklendi); yazım yok sayıldı. job={JobId} kind={Kind}", job.Id, job.Kind);
    }

    // ---------------------------------------------------------------------
    // Gönderim
    // ---------------------------------------------------------------------

    private async Task IssueAsync(EInvoiceJobRow job, CancellationToken ct)
    {
        // Each branch below ends by finishing or rescheduling the job, except the lease-loss
        // branch, which leaves the job untouched for its new owner.
        var doc = await _docs.GetBySaleAsync(job.SaleId, ct);
        if (doc is null)
        {
            // A job with no document cannot make progress, so it is rejected rather than retried.
            await FinishAsync(job, "Rejected", "e-Belge kaydı yok.", "NoDocument", ct);
            return;
        }

        // Zaten iletilmiş belge tekrar gönderilmez.
        if (doc.Status is "Sent" or "Accepted")
        {
            // The job closes as Done without a new send, so a duplicate ISSUE job does not reach
            // the vendor a second time.
            await FinishAsync(job, "Done", null, null, ct);
            return;
        }

        if (doc.Status is "Cancelled" or "ManualAction")
        {
            // Cancelled and ManualAction documents are either settled or waiting for a person, so
            // issuing is refused.
            await FinishAsync(job, "Rejected", $"Belge durumu {doc.Status}; gönderilmedi.", "DocumentState", ct);
            return;
        }

        var sale = await _docs.GetSaleAsync(job.SaleId, ct);
        // A missing sale is handled the same way as a cancelled one.
        if (sale is null || sale.Status == "Cancelled")
        {
            await StopIssueForCancelledSaleAsync(job, doc, ct);
            return;
        }

        if (sale.Status == "Draft")
        {
            // Draft sales are postponed 30 seconds without counting an attempt, so waiting for the
            // sale to complete never uses up retries.
            await RescheduleAsync(job, Now() + DraftSaleDelay, countAttempt: false,
                lastError: "Satış henüz tamamlanmadı.", category: "SaleDraft", ct);
            return;
        }

        var settings = await _settings.GetAsync(doc.TenantId, ct);
        // Missing settings, a disabled channel and missing credentials all take the same wait
        // path, which does not count an attempt.
        if (settings is null || !settings.IsEnabled || !settings.HasCredentials)
        {
            await WaitNotConfiguredAsync(job, doc.TenantId, ct);
            return;
        }

        // The fingerprint stored on the document must match the current settings; a mismatch stops
        // the job before any vendor call.
        if (!EInvoiceSettingsStore.FingerprintMatches(doc.CredentialFingerprint, settings))
        {
            await EnvironmentChangedAsync(job, doc, ct);
            return;
        }

        // Numaralı belge önceki denemede gönderilmiş olabilir: önce satıcıda aranır.
        if (doc.IsNumbered)
        {
            // An earlier try may have reached the vendor with its result lost. Finding the
            // document by UUID marks it Sent instead of sending it again.
            var prior = await ReconcileAsync(doc, ct);
            if (prior.Found is not null)
            {
                await MarkSentAsync(job, doc, ct);
                return;
            }

            // Mutabakat yapılamadıysa gönderim denenmez; sonuç belirsiz kalır.
            if (!prior.Checked)
            {
                // This attempt is counted, so repeated lookup failures eventually reach
                // MaxAttempts and move the document to ManualAction.
                await RetryLaterAsync(job, doc, "Indeterminate",
                    prior.Message ?? "Mutabakat yapılamadı.", "Indeterminate", ct);
                return;
            }
        }

        // The stored JSON snapshot is checked against the sale's grand total before any number is
        // assigned or any vendor call is made.
        var payload = JsonSerializer.Deserialize<InputInvoiceModel>(doc.PayloadJson, EConnectJson.Options);
        var invalid = payload is null ? "e-Belge anlık görüntüsü okunamadı." : EInvoiceModelValidator.Validate(payload, sale.GrandTotal);
        if (invalid is not null)
        {
            // A validation failure moves the document to Error and rejects the job for good;
            // nothing retries it automatically.
            await _docs.TransitionAsync(doc.SaleId, Retryable, "Error", invalid, Now(), ct);
            await FinishAsync(job, "Rejected", invalid, "Validation", ct);
            _log.LogWarning("e-Belge doğrulaması düştü; satıcıya gönderilmedi. sale={SaleId}", doc.SaleId);
            return;
        }

        // Numarasız belgede seri gönderimden önce satıcıyla hizalanır.
        var issueLocal = TimeZoneInfo.ConvertTime(Now(), BusinessDay.ResolveTimeZone("Europe/Istanbul"));
        // The series is picked by the type prefix and by the year of Istanbul local time. A send
        // just after local midnight on New Year uses the new year's series even while UTC is still
        // in the old year.
        var prefix = doc.IsEArsiv ? settings.PrefixEArsiv : settings.PrefixEFatura;
        if (!doc.IsNumbered)
        {
            // The row is read before syncing so that everSynced reflects the state before this
            // attempt: it was aligned once and carries no conflict or adoption flag.
            var seriesRow = await _series.GetRowAsync(doc.TenantId, (int)doc.AppType, prefix, issueLocal.Year, ct);
            var everSynced = seriesRow is { SyncedAt: not null, HasConflict: false, NeedsAdoption: false };
            // Syncs only when the last alignment is older than one hour; a null result is treated
            // like success below.
            var sync = await _series.SyncIfStaleAsync(doc.TenantId, (int)doc.AppType, prefix, issueLocal.Year, SeriesSyncMaxAge, ct);
            if (sync is { IsBlocked: true })
            {
                // A blocked sync needs a user decision on a conflict or an adoption, so the job
                // waits without counting attempts.
                await WaitSeriesDecisionAsync(job, doc, sync, EInvoiceSeries.SeriesKey(prefix, issueLocal.Year), ct);
                return;
            }

            // Hizalama başarısızken seride bekleyen çakışma/devralma kararı varsa o beklenir.
            if (sync is { Ok: false } && seriesRow is { HasConflict: true } or { NeedsAdoption: true })
            {
                // The sync call failed, but the stored row still carries a conflict or adoption
                // flag, so the wait is built from the row's stored values.
                await WaitSeriesDecisionAsync(job, doc, BlockedFromRow(seriesRow), EInvoiceSeries.SeriesKey(prefix, issueLocal.Year), ct);
                return;
            }

            // A successful or absent sync result clears earlier blocked warnings for this series,
            // so a later block is logged again.
            if (sync is null || sync.Ok)
                ForgetSeriesWarnings(doc.TenantId, EInvoiceSeries.SeriesKey(prefix, issueLocal.Year));

            if (sync is { Ok: false })
            {
                var serieKey = EInvoiceSeries.SeriesKey(prefix, issueLocal.Year);
                // A series never aligned with the vendor does not hand out a number, so the send
                // is deferred as a counted Pending retry. A series aligned before falls through
                // and uses its local counter.
                if (!everSynced)
                {
                    _log.LogWarning("e-Belge serisi satıcıyla hiç hizalanmadı ve hizalanamadı; numara verilmedi, yeniden denenecek. seri={Series}", serieKey);
                    // The vendor message is masked before it is stored on the document and the
                    // job.
                    var maske = EInvoiceRedaction.Mask(sync.Message);
                    await RetryLaterAsync(job, doc, "Pending",
                        string.IsNullOrWhiteSpace(maske) ? $"{SeriesNotSyncedMessage}." : $"{SeriesNotSyncedMessage}: {maske}", SeriesSyncCategory, ct);
                    return;
                }

                _log.LogWarning("e-Belge serisi satıcıyla yeniden hizalanamadı; son hizalanmış yerel sayaçla devam. seri={Series}", serieKey);
            }
        }

        // Gönderim çağrısı boyunca kira uzatılır; kira kaybedildiyse çağrı yapılmaz.
        if (!await _jobs.RenewLeaseAsync(job.Id, _owner, Now() + _sendLease, Now(), ct))
        {
            // Lease renewal failed, meaning another owner holds the job, so this worker stops
            // without claiming a number, calling the vendor or writing the job.
            _log.LogWarning("e-Belge işinin kirası kaybedildi; gönderilmedi. job={JobId} sale={SaleId}", job.Id, doc.SaleId);
            return;
        }

        // Saved before the claim changes the document, so a transport failure below can keep an
        // earlier Indeterminate status instead of falling back to Pending.
        var priorStatus = doc.Status;
        // Moves the document into Sending from a retryable status, using the prefix and the local
        // issue time; claimMutex reports that the series refused to issue a number.
        var (claimed, claimMutex) = await _docs.TryBeginSendingAsync(doc.SaleId, Retryable, prefix, issueLocal, Now(), ct);
        if (claimMutex)
        {
            // Numara alınamadı: seri kullanıcı kararı bekliyor.
            var serial = await _series.GetRowAsync(doc.TenantId, (int)doc.AppType, prefix, issueLocal.Year, ct);
            // The row is reloaded so the conflict or adoption message shows its latest values.
            await WaitSeriesDecisionAsync(job, doc, BlockedFromRow(serial), EInvoiceSeries.SeriesKey(prefix, issueLocal.Year), ct);
            return;
        }

        // A null claim without the mutex flag means the document left the retryable states in the
        // meantime; rescheduling for now reruns every check on the next pass.
        if (claimed is null)
        {
            // Belge durumu arada değişti; güncel kayıtla yeniden değerlendirilir.
            await RescheduleAsync(job, Now(), countAttempt: false, lastError: "Belge durumu değişti.", category: "DocumentState", ct);
            return;
        }

        doc = claimed;
        // The payload is read again from the claimed row, so the send uses the snapshot as the
        // claim stored it, not the copy read before the claim.
        payload = JsonSerializer.Deserialize<InputInvoiceModel>(doc.PayloadJson, EConnectJson.Options)!;

        // The API takes a list; one payload is sent and only the first reply is looked at.
        var call = await _api.SendInvoiceModelAsync(doc.TenantId, [payload], ct);
        var reply = call.Ok ? call.Value?.FirstOrDefault() : null;

        // Success needs both a transport-level Ok and a first reply with IsSucceeded set.
        if (call.Ok && reply is not null && reply.IsSucceeded)
        {
            await MarkSentAsync(job, doc, ct);
            return;
        }

        if (call.Ok && reply is not null)
        {
            // A reply that arrived without success counts as a vendor rejection, which is still
            // checked with a lookup before it becomes final.
            await VendorRejectedAsync(job, doc, EInvoiceRedaction.Mask(reply.Message) ?? "Satıcı belgeyi reddetti.", ct);
            return;
        }

        switch (call.Outcome)
        {
            case EConnectCallOutcome.Rejected:
                await VendorRejectedAsync(job, doc, EInvoiceRedaction.Mask(call.Message) ?? "Satıcı belgeyi reddetti.", ct);
                break;
            // An Ok outcome that gets this far came with no usable reply. As with Indeterminate,
            // the document may have been stored, so it is looked up before any retry.
            case EConnectCallOutcome.Ok or EConnectCallOutcome.Indeterminate:
                // Belge gitmiş olabilir: önce satıcıda aranır.
                var reconciliation = await ReconcileAsync(doc, ct);
                if (reconciliation.Found is not null)
                {
                    await MarkSentAsync(job, doc, ct);
                    break;
                }

                await RetryLaterAsync(job, doc, "Indeterminate", EInvoiceRedaction.Mask(call.Message) ?? "Satıcıdan yanıt alınamadı; sonuç belirsiz.", "Indeterminate", ct);
                break;
            default:
                // Other outcomes count as not delivered and become a Pending retry, unless the
                // document was Indeterminate before this send, in which case it stays
                // Indeterminate. The outcome name becomes the job category.
                await RetryLaterAsync(job, doc,
                    priorStatus == "Indeterminate" ? "Indeterminate" : "Pending",
                    EInvoiceRedaction.Mask(call.Message) ?? "Satıcıya ulaşılamadı.", call.Outcome.ToString(), ct);
                break;
        }
    }

    /// <summary>
    /// Satıcının ret metni yerel kimliğin zaten kullanıldığını ima ediyor mu (kaba metin eşleşmesi).
    /// </summary>
    internal static bool LooksLikeDuplicateLocalId(string? message)
    {
        // Matching is a case-insensitive substring test, so a message containing "LOCALID"
        // matches, while null or an unrelated reason returns false.
        if (message is null) return false;
        return message.Contains("LocalId", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Local Id", StringComparison.OrdinalIgnoreCase)
            || message.Contains("daha önce", StringComparison.OrdinalIgnoreCase)
            || message.Contains("zaten", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A rejection is final only when a confirmed lookup shows the document absent and the text
    /// does not hint at a duplicate id. Otherwise the document may exist, so it is retried as
    /// Indeterminate.
    /// </summary>
    private async Task VendorRejectedAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, string vendorMessage, CancellationToken ct)
    {
        var reconciliation = await ReconcileAsync(doc, ct);
        if (reconciliation.Found is not null)
        {
            await MarkSentAsync(job, doc, ct);
            return;
        }

        // Mutabakat yapılamadıysa ya da ret yinelenen kimlik gibi görünüyorsa sonuç belirsiz sayılır.
        if (!reconciliation.Checked || LooksLikeDuplicateLocalId(vendorMessage))
        {
            await RetryLaterAsync(job, doc, "Indeterminate", vendorMessage, "Indeterminate", ct);
            return;
        }

        await RejectAsync(job, doc, vendorMessage, ct);
    }

    /// <summary>
    /// Marks the document Sent from any retryable status, closes the job with the attempt counted,
    /// and queues a STATUS job FirstStatusDelay later: a send at 12:00:00 UTC is first polled from
    /// 12:00:05.
    /// </summary>
    private async Task MarkSentAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, CancellationToken ct)
    {
        var now = Now();
        await _docs.TransitionAsync(doc.SaleId, Retryable, "Sent", null, now, ct, sentAtUtc: now);
        await FinishAsync(job, "Done", null, null, ct, countAttempt: true);
        await _jobs.UpsertAsync(doc.TenantId, doc.SaleId, "STATUS", now + FirstStatusDelay, now, ct);
        _log.LogInformation("e-Belge satıcıya iletildi. sale={SaleId} kind={Kind}", doc.SaleId, doc.Kind);

        // Gönderim sırasında satış iptal edilmiş olabilir.
        var current = await _docs.GetSaleAsync(doc.SaleId, ct);
        // The sale was cancelled while the send was in flight. An e-Arşiv document gets a CANCEL
        // job at once, while any other kind goes to ManualAction because its cancel is not done
        // through the API.
        if (current is null || current.Status == "Cancelled")
        {
            if (doc.IsEArsiv)
            {
                await _docs.SetCancelReasonAsync(doc.SaleId, SaleCancelledReason, now, ct);
                await _jobs.UpsertAsync(doc.TenantId, doc.SaleId, "CANCEL", now, now, ct);
            }
            else
            {
                await _docs.TransitionAsync(doc.SaleId, new[] { "Sent" }, "ManualAction",
                    "e-Fatura API ile iptal edilemez; satış iptal edildi — alıcıdan iade faturası ya da GİB portalı/itiraz süreci gerekir.", now, ct);
            }
        }
    }

    /// <summary>
    /// Permanent rejection: the document goes to Error and the job to Rejected with its attempt
    /// counted; nothing requeues it.
    /// </summary>
    private async Task RejectAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, string message, CancellationToken ct)
    {
        await _docs.TransitionAsync(doc.SaleId, Retryable, "Error", message, Now(), ct);
        await FinishAsync(job, "Rejected", message, "Rejected", ct, countAttempt: true);
        _log.LogWarning("e-Belge satıcı tarafından reddedildi (otomatik yeniden deneme yok). sale={SaleId}", doc.SaleId);
    }

    /// <summary>
    /// Shared retry path for issue failures; failed is the attempt number including this one. With
    /// MaxAttempts 5 and Attempts 4, failed is 5, so the job goes Dead and the document to
    /// ManualAction. With Attempts 1, failed is 2 and the job is rescheduled after Backoff(2),
    /// which is 1 minute.
    /// </summary>
    private async Task RetryLaterAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, string docStatus, string message, string category, CancellationToken ct)
    {
        var now = Now();
        var failed = job.Attempts + 1;
        if (failed >= job.MaxAttempts)
        {
            var terminalReason = $"Deneme hakkı bitti ({failed}): {message}";
            await _docs.TransitionAsync(doc.SaleId, Retryable, "ManualAction", terminalReason, now, ct);
            await FinishAsync(job, "Dead", message, category, ct, countAttempt: true);
            _log.LogWarning("e-Belge işi deneme hakkını bitirdi; elle müdahale gerekli. sale={SaleId} kind={Kind}",
                doc.SaleId, job.Kind);
            return;
        }

        // A Pending target is allowed only from Pending or Sending, so a document already
        // Indeterminate or in Error keeps that status; other targets use the full retryable set.
        var from = docStatus == "Pending" ? new[] { "Pending", "Sending" } : Retryable;
        await _docs.TransitionAsync(doc.SaleId, from, docStatus, message, now, ct);
        await RescheduleAsync(job, now + Backoff(failed), countAttempt: true, lastError: message, category, ct);
    }

    /// <summary>
    /// Handles an issue job whose sale is gone or cancelled; the issue job itself is rejected at
    /// the end on both branches.
    /// </summary>
    private async Task StopIssueForCancelledSaleAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, CancellationToken ct)
    {
        var now = Now();
        if (!doc.IsNumbered)
        {
            // Numara atanmamış belge satıcıya çağrı yapılmadan iptal edilir.
            await _docs.TransitionAsync(doc.SaleId, Retryable, "Cancelled",
                "Satış iptal edildi; belge gönderilmedi.", now, ct, cancelledAtUtc: now, cancelReason: SaleCancelledReason);
        }
        else
        {
            // Numaralı belge satıcıda olabilir: karar iptal işine bırakılır.
            if (string.IsNullOrWhiteSpace(doc.CancelReason))
                await _docs.SetCancelReasonAsync(doc.SaleId, SaleCancelledReason, now, ct);

            await _jobs.UpsertAsync(doc.TenantId, doc.SaleId, "CANCEL", now, now, ct);
        }

        await FinishAsync(job, "Rejected", "Satış iptal edildi.", "SaleIsCancelled", ct);
    }

    /// <summary>
    /// Warns once per tenant per process, then postpones the job five minutes without counting an
    /// attempt, so an unconfigured channel can keep waiting without ever reaching MaxAttempts.
    /// </summary>
    private async Task WaitNotConfiguredAsync(EInvoiceJobRow job, string tenantId, CancellationToken ct)
    {
        if (_notConfiguredLogged.TryAdd(tenantId, 0))
            _log.LogWarning("e-Belge kanalı kapalı ya da kimlik tanımlı değil; bekleyen e-Belge işleri kanal açılınca gönderilecek. tenant={TenantId}", tenantId);
        await RescheduleAsync(job, Now() + NotConfiguredDelay, countAttempt: false, "e-Belge kanalı kapalı ya da kimlik tanımlı değil.", "NotConfigured", ct);
    }

    /// <summary>
    /// Seri kullanıcı kararı bekliyor (çakışma ya da devralma): belge Pending'e alınır, iş deneme
    /// sayılmadan <see cref="SeriesDecisionDelay"/> sonrasına ertelenir. Uyarı tenant/seri/durum
    /// başına bir kez loglanır.
    /// </summary>
    private async Task WaitSeriesDecisionAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, EInvoiceSeriesSyncResult sync, string seriesKey, CancellationToken ct)
    {
        // A conflict message fills in both sequence values, and a missing vendor value shows as
        // "?".
        var conflict = sync.Kind == EInvoiceSeriesSyncKind.Conflict;
        var message = conflict
            ? SeriesConflictMessage.Replace("{vendorLast}", sync.VendorLast is { } vendorLast ? EInvoiceSeries.FormatSequence(vendorLast) : "?", StringComparison.Ordinal)
                .Replace("{local}", EInvoiceSeries.FormatSequence(sync.LocalBefore), StringComparison.Ordinal)
            : SeriesNeedsAdoptionMessage;
        var category = conflict ? SeriesConflictCategory : SeriesAdoptionCategory;
        // The log key joins tenant, series key and category, so a conflict and an adoption on the
        // same series each log once.
        if (_seriesBlockedLogged.TryAdd($"{doc.TenantId}|{seriesKey}|{category}", 0))
            _log.LogWarning("e-Belge serisi kullanıcı kararı bekliyor; numara verilmedi. seri={Series} durum={Kind} satıcı={VendorLast} yerel={Local}",
                seriesKey, sync.Kind, sync.VendorLast, sync.LocalBefore);
        var decidedAtUtc = Now();
        // Only documents in Pending or Sending are put back to Pending, which is how a claimed
        // Sending document gives up its state while it waits.
        await _docs.TransitionAsync(doc.SaleId, new[] { "Pending", "Sending" }, "Pending", message, decidedAtUtc, ct);
        await RescheduleAsync(job, decidedAtUtc + SeriesDecisionDelay, countAttempt: false, lastError: message, category, ct);
    }

    /// <summary>
    /// Rebuilds a blocked sync result from a stored series row. A conflict flag gives a Conflict
    /// result carrying the conflict vendor value, or the plain vendor value when that is null.
    /// Anything else, including a null row, gives NeedsAdoption, and a null row makes the local
    /// sequence 0.
    /// </summary>
    private static EInvoiceSeriesSyncResult BlockedFromRow(EInvoiceSeriesRow? row)
    {
        var local = row?.LastSeq ?? 0;
        return row is { HasConflict: true }
            ? new EInvoiceSeriesSyncResult(EInvoiceSeriesSyncKind.Conflict, local, row.ConflictVendorLast ?? row.VendorLast, local, null)
            : new EInvoiceSeriesSyncResult(EInvoiceSeriesSyncKind.NeedsAdoption, local, row?.VendorLast, local, null);
    }

    /// <summary>
    /// Seri için loglanmış devralma/çakışma uyarılarını unutur; sorun yeniden çıkarsa uyarı tekrar yazılır.
    /// </summary>
    public void ForgetSeriesWarnings(string tenantId, string seriesKey)
    {
        _seriesBlockedLogged.TryRemove($"{tenantId}|{seriesKey}|{SeriesAdoptionCategory}", out _);
        _seriesBlockedLogged.TryRemove($"{tenantId}|{seriesKey}|{SeriesConflictCategory}", out _);
    }

    /// <summary>
    /// Reads the once-only warning state with the same key format used when the warning is logged.
    /// </summary>
    internal bool IsSeriesWarningLogged(string tenantId, string seriesKey, string category)
    {
        return _seriesBlockedLogged.ContainsKey($"{tenantId}|{seriesKey}|{category}");
    }

    /// <summary>
    /// Belge eski ortama/firmaya ait: satıcıya çağrı yapılmaz, belge elle müdahaleye alınır.
    /// </summary>
    private async Task EnvironmentChangedAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, CancellationToken ct)
    {
        // All non-final statuses, plus Sent and Accepted, move to ManualAction, so even a
        // delivered document is flagged once the environment or company has changed.
        var now = Now();
        await _docs.TransitionAsync(doc.SaleId, new[]
        {
            "Pending", "Sending", "Indeterminate",
            "Error", "Sent", "Accepted",
        }, "ManualAction", EnvironmentChangedMessage, now, ct);
        // The job ends as Done rather than Rejected, with the message kept as its last error, and
        // no other job is queued here.
        await FinishAsync(job, "Done", EnvironmentChangedMessage, "EnvironmentChanged", ct);
        _log.LogWarning("e-Belge başka bir ortam/firmaya ait; gönderilmedi (elle müdahale). sale={SaleId} kind={Kind}", doc.SaleId, job.Kind);
    }

    /// <summary>
    /// Belgeyi GUID ile satıcıda arar; bulunursa satıcı durumu kaydedilir.
    /// </summary>
    private async Task<Reconciliation> ReconcileAsync(SaleEInvoiceDocumentRow doc, CancellationToken ct)
    {
        // Looks the document up by its UUID under the list app type that matches its kind.
        var call = await _api.GetDocumentListGuidAsync(doc.TenantId, EInvoiceKinds.ListAppType(doc.AppType), [doc.Uuid], ct);
        // Checked is false when the call failed or the vendor reported no success; Found is then
        // null and Message carries the masked reason.
        if (!call.Ok || call.Value?.IsSucceeded != true)
            return new Reconciliation(false, null, EInvoiceRedaction.Mask(call.Message ?? call.Value?.Message));

        // Checked with no match means the vendor answered and the UUID was not in the list;
        // callers treat that as proof the document was not delivered.
        var found = call.Value.Documents?.FirstOrDefault(d => string.Equals(d.Uuid, doc.Uuid, StringComparison.OrdinalIgnoreCase));
        // A match has its vendor status recorded on the document before callers act on it.
        if (found is not null)
            await _docs.RecordVendorStatusAsync(doc.SaleId, found, Now(), ct);

        return new Reconciliation(true, found, null);
    }

    /// <summary>
    /// Polls a Sent document until a final vendor status or the 72-hour cutoff. Each poll is a
    /// counted attempt, and the attempt count also picks the polling delay.
    /// </summary>
    private async Task StatusAsync(EInvoiceJobRow job, CancellationToken ct)
    {
        var doc = await _docs.GetBySaleAsync(job.SaleId, ct);
        // Any status other than Sent ends polling, which covers documents cancelled or accepted
        // through another path.
        if (doc is null || doc.Status != "Sent")
        {
            await FinishAsync(job, "Done", null, null, ct);
            return;
        }

        var settings = await _settings.GetAsync(doc.TenantId, ct);
        if (settings is null || !settings.IsEnabled || !settings.HasCredentials)
        {
            await WaitNotConfiguredAsync(job, doc.TenantId, ct);
            return;
        }

        if (!EInvoiceSettingsStore.FingerprintMatches(doc.CredentialFingerprint, settings))
        {
            await EnvironmentChangedAsync(job, doc, ct);
            return;
        }

        var reconciliation = await ReconcileAsync(doc, ct);

        var now = Now();
        if (reconciliation.Found is { } found)
        {
            switch (found.Status)
            {
                // Status codes in this pair move the document from Sent to Accepted.
                case 7 or 12:
                    await _docs.TransitionAsync(doc.SaleId, new[] { "Sent" }, "Accepted", null, now, ct);
                    await FinishAsync(job, "Done", null, null, ct, countAttempt: true);
                    return;
                // Status codes in this pair move the document to Cancelled, with the vendor's
                // explanation masked.
                case 11 or 19:
                    await _docs.TransitionAsync(doc.SaleId, new[] { "Sent" }, "Cancelled", EInvoiceRedaction.Mask(found.StatusExp), now, ct, cancelledAtUtc: now);
                    await FinishAsync(job, "Done", null, null, ct, countAttempt: true);
                    return;
                // Status codes in this pair need a person: the reason joins the status, envelope
                // and general vendor texts. Any other code falls through to the cutoff check and
                // the next poll.
                case 5 or 9:
                    var reason = EInvoiceRedaction.Mask(JoinMessages(found.StatusExp, found.EnvelopeExp, found.Message)) ?? "GİB belgeyi reddetti.";
                    await _docs.TransitionAsync(doc.SaleId, new[] { "Sent" }, "ManualAction", reason, now, ct);
                    await FinishAsync(job, "Done", reason, "VendorError", ct, countAttempt: true);
                    return;
            }
        }
        else if (reconciliation.Checked)
        {
            // A lookup that was answered but found no match only updates the last-checked time.
            await _docs.TouchCheckedAsync(doc.SaleId, now, ct);
        }

        // 72 saat içinde sonuç alınamayan belge elle kontrole bırakılır.
        if (doc.SentAtUtc is { } sentAt && now - sentAt >= StatusGiveUpAfter)
        {
            // A document sent at 09:00 and polled at 09:00 three days later is 72 hours on, so it
            // moves to ManualAction and the job goes Dead.
            await _docs.TransitionAsync(doc.SaleId, new[] { "Sent" }, "ManualAction",
                "72 saat içinde GİB sonucu alınamadı (durum belirsiz); satıcı portalından kontrol edin.", now, ct);
            await FinishAsync(job, "Dead", "72 saat sonuçsuz.", "StatusTimeout", ct, countAttempt: true);
            return;
        }

        // The attempt count picks the delay: 0 gives 30 s, 1 gives 2 min, 2 gives 10 min, and 3 or
        // more stays at 1 hour.
        var delay = StatusPollBackoff[(int)Math.Clamp(job.Attempts, 0, StatusPollBackoff.Length - 1)];
        // A confirmed lookup clears the last error and category, while a failed one keeps its
        // masked message.
        await RescheduleAsync(job, now + delay, countAttempt: true, lastError: reconciliation.Checked ? null : reconciliation.Message ?? "Durum sorgulanamadı.", category: reconciliation.Checked ? null : "StatusQuery", ct);
    }

    /// <summary>
    /// (" A ", "A", null) gives "A", and ("x", "y") gives "x — y". All blank gives null, so the
    /// caller's fallback text applies.
    /// </summary>
    private static string? JoinMessages(params string?[] parts)
    {
        var joined = string.Join(" — ", parts
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim())
            .Distinct(StringComparer.Ordinal));
        return joined.Length != 0 ? joined : null;
    }

    /// <summary>
    /// A document with no number and no delivery is cancelled locally. Otherwise the cancel waits
    /// out an in-flight send, checks settings and fingerprint, and confirms a numbered but unsent
    /// document with the vendor. Only e-Arşiv documents get a vendor cancel call.
    /// </summary>
    private async Task CancelAsync(EInvoiceJobRow job, CancellationToken ct)
    {
        var doc = await _docs.GetBySaleAsync(job.SaleId, ct);
        var now = Now();
        if (doc is null)
        {
            await FinishAsync(job, "Rejected", "e-Belge kaydı yok.", "NoDocument", ct);
            return;
        }

        // Already cancelled: the job ends at once without a vendor call, so a repeated cancel job
        // does nothing further.
        if (doc.Status == "Cancelled")
        {
            await FinishAsync(job, "Done", null, null, ct);
            return;
        }

        var unsent = !doc.IsNumbered
            && doc.Status is not ("Sent" or "Accepted");
        if (unsent)
        {
            // Numarasız ve gönderilmemiş belge yerelde iptal edilir.
            await CancelLocallyAsync(job, doc, "Belge satıcıya gönderilmeden iptal edildi.", now, ct);
            return;
        }

        // An issue job in Sending with a live lease may be mid-call, so the cancel waits 30 s
        // without counting an attempt. Once that lease has expired, the cancel goes ahead.
        if (doc.Status == "Sending"
            && await _jobs.GetAsync(doc.SaleId, "ISSUE", ct) is
                { Status: "Sending", ClaimedUntilUtc: { } until }
            && until > now)
        {
            await RescheduleAsync(job, now + CancelWhileSendingDelay, countAttempt: false,
                lastError: "Belge gönderiliyor; iptal bekliyor.", category: "DocumentSending", ct);
            return;
        }

        var settings = await _settings.GetAsync(doc.TenantId, ct);
        if (settings is null || !settings.IsEnabled || !settings.HasCredentials)
        {
            await WaitNotConfiguredAsync(job, doc.TenantId, ct);
            return;
        }

        if (!EInvoiceSettingsStore.FingerprintMatches(doc.CredentialFingerprint, settings))
        {
            await EnvironmentChangedAsync(job, doc, ct);
            return;
        }

        // Numara alındı ama belge iletilmemiş olabilir: önce satıcıda aranır.
        if (doc.Status is not ("Sent" or "Accepted"))
        {
            var prior = await ReconcileAsync(doc, ct);
            // The lookup was not confirmed, so the number may or may not be at the vendor and the
            // cancel is retried later.
            if (!prior.Checked)
            {
                await RetryCancelLaterAsync(job, doc, prior.Message ?? "Mutabakat yapılamadı.", "Indeterminate", ct);
                return;
            }
            if (prior.Found is null)
            {
                // Satıcıda yok: numara yakılır, belge yerelde iptal edilir.
                await CancelLocallyAsync(job, doc, $"Satıcıya iletilmemiş; numara yakıldı ({doc.InvoiceId}).", now, ct);
                return;
            }

            // Found at the vendor: the document moves to Sent from exactly its current status. If
            // that transition fails, the status changed in the meantime, so the job reruns now.
            var accepted = await _docs.TransitionAsync(doc.SaleId, new[] { doc.Status }, "Sent",
                null, now, ct, sentAtUtc: now);
            if (!accepted)
            {
                await RescheduleAsync(job, now, countAttempt: false, lastError: "Belge durumu değişti.", category: "DocumentState", ct);
                return;
            }

            // Any waiting issue job for this sale is rejected, so it does not send the document
            // again.
            await _jobs.RejectPendingAsync(doc.SaleId, "ISSUE", "Belge satıcıda bulundu; iptal işleniyor.", now, ct);
            // If the vendor already lists the document as cancelled, the local record is brought
            // in line without a cancel call.
            if (prior.Found.Status is 11 or 19)
            {
                await MarkCancelledAsync(job, doc, ct);
                return;
            }

            // The in-memory row is updated because the later transitions use doc.Status as their
            // only source state and must match the Sent row just written.
            doc.Status = "Sent";
        }

        // Documents that are not e-Arşiv move to ManualAction and the job is rejected, with no
        // vendor call.
        if (!doc.IsEArsiv)
        {
            // e-Fatura API üzerinden iptal edilemez; elle müdahaleye bırakılır.
            await _docs.TransitionAsync(doc.SaleId, new[] { doc.Status }, "ManualAction",
                "e-Fatura API ile iptal edilemez; satış iptal edildi — alıcıdan iade faturası ya da GİB portalı/itiraz süreci gerekir.", now, ct);
            await FinishAsync(job, "Rejected", "e-Fatura API ile iptal edilemez; satış iptal edildi — alıcıdan iade faturası ya da GİB portalı/itiraz süreci gerekir.", "EFatura", ct);
            return;
        }

        // The cancel date is formatted in Istanbul local time, and an empty stored reason falls
        // back to SaleCancelledReason.
        var cancelLocal = TimeZoneInfo.ConvertTime(now, BusinessDay.ResolveTimeZone("Europe/Istanbul"));
        var call = await _api.CancelDocumentAsync(doc.TenantId, new CancelDocumentInput
        {
            AppType = 3,
            DocumentUuid = doc.Uuid,
            CancelReason = string.IsNullOrWhiteSpace(doc.CancelReason) ? SaleCancelledReason : doc.CancelReason!,
            CancelDate = SaleInvoiceModelMapper.FormatDate(cancelLocal),
            FaturaNo = doc.InvoiceId,
        }, ct);

        // Success needs both transport Ok and IsSucceeded in the body.
        if (call.Ok && call.Value?.IsSucceeded == true)
        {
            await MarkCancelledAsync(job, doc, ct);
            return;
        }

        // A Rejected outcome, or any readable body without success, is final: the document goes to
        // ManualAction and the job is rejected with its attempt counted.
        if (call.Outcome is EConnectCallOutcome.Rejected || (call.Ok && call.Value is not null))
        {
            // Satıcı iptali reddetti: elle müdahaleye bırakılır.
            var vendorMessage = EInvoiceRedaction.Mask(call.Message ?? call.Value?.Message) ?? "Satıcı iptali reddetti.";
            await _docs.TransitionAsync(doc.SaleId, new[] { doc.Status }, "ManualAction",
                $"e-Arşiv iptali reddedildi: {vendorMessage}", now, ct);
            await FinishAsync(job, "Rejected", vendorMessage, "Rejected", ct, countAttempt: true);
            return;
        }

        // An indeterminate call is followed by a lookup. Only a status from the cancelled pair
        // counts as done; anything else falls through to a retry.
        if (call.Outcome == EConnectCallOutcome.Indeterminate)
        {
            // İptal uygulanmış olabilir: önce durum sorgulanır.
            var prior = await ReconcileAsync(doc, ct);
            if (prior.Found?.Status is 11 or 19)
            {
                await MarkCancelledAsync(job, doc, ct);
                return;
            }
        }

        // Transport failures and unresolved indeterminate calls are retried with the shared
        // backoff.
        await RetryCancelLaterAsync(job, doc, EInvoiceRedaction.Mask(call.Message) ?? "Satıcıya ulaşılamadı.", call.Outcome.ToString(), ct);
    }

    /// <summary>
    /// Cancels only from the document's current status; losing that race reschedules the job for
    /// now so it reads the document again. On success, any pending issue job is rejected so the
    /// document is not sent afterwards.
    /// </summary>
    private async Task CancelLocallyAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, string message, DateTimeOffset now, CancellationToken ct)
    {
        var accepted = await _docs.TransitionAsync(doc.SaleId, new[] { doc.Status }, "Cancelled",
            message, now, ct, cancelledAtUtc: now, cancelReason: doc.CancelReason ?? SaleCancelledReason);
        if (!accepted)
        {
            await RescheduleAsync(job, now, countAttempt: false, lastError: "Belge durumu değişti.", category: "DocumentState", ct);
            return;
        }

        await _jobs.RejectPendingAsync(doc.SaleId, "ISSUE", "İptal edildi.", now, ct);
        await FinishAsync(job, "Done", null, null, ct);

        if (doc.IsNumbered)
            _log.LogWarning("e-Belge numarası satıcıya iletilmeden iptal edildi (seride boşluk). sale={SaleId}", doc.SaleId);
    }

    /// <summary>
    /// Accepts several source states because a cancel can be confirmed after a send, a lookup or a
    /// manual hold. The pending STATUS job is rejected so polling stops.
    /// </summary>
    private async Task MarkCancelledAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, CancellationToken ct)
    {
        var now = Now();
        await _docs.TransitionAsync(doc.SaleId, new[] { "Sent", "Accepted", "Indeterminate", "Sending", "ManualAction" },
            "Cancelled", null, now, ct, cancelledAtUtc: now);
        await FinishAsync(job, "Done", null, null, ct, countAttempt: true);
        await _jobs.RejectPendingAsync(doc.SaleId, "STATUS", "Belge iptal edildi.", now, ct);
        _log.LogInformation("e-Arşiv belgesi iptal edildi. sale={SaleId}", doc.SaleId);
    }

    /// <summary>
    /// Unlike RetryLaterAsync, this leaves the document status as it is until attempts run out;
    /// then the document moves to ManualAction from its current status and the job goes Dead.
    /// </summary>
    private async Task RetryCancelLaterAsync(EInvoiceJobRow job, SaleEInvoiceDocumentRow doc, string message, string category, CancellationToken ct)
    {
        var now = Now();
        var failed = job.Attempts + 1;
        if (failed >= job.MaxAttempts)
        {
            await _docs.TransitionAsync(doc.SaleId, new[] { doc.Status }, "ManualAction",
                $"e-Belge iptali yapılamadı: {message}", now, ct);
            await FinishAsync(job, "Dead", message, category, ct, countAttempt: true);
            return;
        }

        await RescheduleAsync(job, now + Backoff(failed), countAttempt: true, lastError: message, category, ct);
    }

    /// <summary>
    /// Checked tells whether the vendor answered, Found is the matching document when it did, and
    /// Message holds the masked failure text when it did not.
    /// </summary>
    private sealed record Reconciliation(bool Checked, EConnectDocument? Found, string? Message);
}
