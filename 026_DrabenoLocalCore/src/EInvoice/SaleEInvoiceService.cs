/*
 * Holds the rules and state changes for a sale's e-document: it builds the status response,
 * decides whether resend, cancel and download are allowed, and queues ISSUE and CANCEL jobs. State
 * lives in document rows and job rows. Actions first change the document row through conditional
 * transitions, then upsert a job and call the worker signal so background processing picks it up.
 * The service itself makes no vendor calls. After an operator action succeeds, it reads the state
 * again through GetResponseAsync, so the caller sees the view after the change.
 * HandleSaleCancelledAsync is the sale-cancellation hook and catches every failure.
 */
using Drabeno.LocalCore.EInvoice.HizliEConnect;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// Satışın e-Belge (e-Fatura/e-Arşiv) durumu; yeniden gönder; e-Belge iptali.
/// <c>GET/POST /sales/{id}/einvoice</c> bundan okur.
/// </summary>
/// <remarks>
/// <para>Yalnız <c>Error</c> ya da gönderilmemiş <c>ManualAction</c> belge yeniden gönderilir; diğer durumlarda
/// ResendAsync işi yayınlamaz.</para>
/// </remarks>
public sealed class SaleEInvoiceService
{
    /// <summary>e-Fatura iptali API'dan yapılamaz — portal/itiraz yolu gerekir.</summary>
    public const string EFaturaCancelManualMessage =
        "e-Fatura API ile iptal edilemez; satış iptal edildi — alıcıdan iade faturası ya da GİB portalı/itiraz süreci gerekir.";

    /// <summary>Belge var ama gönderim sonucu belirsiz — operatör portalı kontrol etmeli.</summary>
    public const string IndeterminateCancelMessage =
        "Satış iptal edildi; e-Belge gönderim sonucu belirsiz — satıcı portalından kontrol edin.";

    private readonly SaleEInvoiceDocumentStore _docs;
    private readonly EInvoiceJobStore _jobs;
    private readonly EInvoiceSettingsStore _settings;
    /// <summary>
    /// Notify is called after each job upsert so the worker wakes without waiting for its next
    /// cycle.
    /// </summary>
    private readonly EInvoiceWorkerSignal _signal;
    /// <summary>
    /// The only source of "now" for transitions, job due times and cancel timestamps.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<SaleEInvoiceService> _log;

    public SaleEInvoiceService(
        SaleEInvoiceDocumentStore docs, EInvoiceJobStore jobs, EInvoiceSettingsStore settings,
        EInvoiceWorkerSignal signal, TimeProvider clock, ILogger<SaleEInvoiceService> log)
    {
        _docs = docs;
        _jobs = jobs;
        _settings = settings;
        _signal = signal;
        _clock = clock;
        _log = log;
    }

    // ---- read -------------------------------------------------------------

    public async Task<SaleEInvoiceResponse?> GetResponseAsync(string tenantId, string saleId, CancellationToken ct)
    {
        // Only this lookup is scoped by tenantId. The job and sale reads that follow use saleId
        // alone and rely on this check having passed.
        SaleEInvoiceDocumentRow? doc = await _docs.GetAsync(tenantId, saleId, ct);
        if (doc is null) return null;

        IReadOnlyList<EInvoiceJobRow> jobs = await _jobs.ListForSaleAsync(saleId, ct);
        SaleForEInvoiceRow? sale = await _docs.GetSaleAsync(saleId, ct);
        bool fingerprintMatches = await FingerprintMatchesAsync(doc, ct);
        return ToResponse(doc, jobs, sale, fingerprintMatches);
    }

    /// <summary>
    /// Belgenin imzalandığı bağlantı, geçerli ayardaki bağlantıyla aynı mı. Ayarlı değilse karşılaştırma
    /// anlamsız; parmak izi boş olan satırlar da eşleşmiş sayılır.
    /// </summary>
    private async Task<bool> FingerprintMatchesAsync(SaleEInvoiceDocumentRow doc, CancellationToken ct)
    {
        // Rows without a stored fingerprint always count as matching, so they are never blocked
        // from resend on this ground.
        if (string.IsNullOrEmpty(doc.CredentialFingerprint)) return true;
        EInvoiceSettingsRow? settings = await _settings.GetAsync(doc.TenantId, ct);
        // The fingerprint is compared only when the tenant has settings with credentials;
        // otherwise the result is true.
        return settings is null || !settings.HasCredentials
            || EInvoiceSettingsStore.FingerprintMatches(doc.CredentialFingerprint, settings);
    }

    internal static SaleEInvoiceResponse ToResponse(
        SaleEInvoiceDocumentRow doc, IReadOnlyList<EInvoiceJobRow> jobs, SaleForEInvoiceRow? sale,
        bool fingerprintMatches = true)
    {
        // Attempts come from the first ISSUE job, or 0 when there is none.
        EInvoiceJobRow? issueJob = jobs.FirstOrDefault(static j => j.Kind == "ISSUE");
        // The pattern applies to Status only: a CANCEL job counts as live when its status is
        // Pending or Sending.
        bool cancelJobLive = jobs.Any(static j => j.Kind == "CANCEL" && j.Status is "Pending" or "Sending");
        // Takes the earliest next-attempt time among Pending jobs of any kind. Min over nullable
        // values yields null when no Pending job has a time.
        DateTimeOffset? nextAttempt = jobs
            .Where(static j => j.Status == "Pending")
            .Select(static j => j.NextAttemptAtUtc)
            .Where(static t => t is not null)
            .Min();

        // CanCancel mirrors the operator cancel path: the document must be e-Arşiv, have no live
        // CANCEL job, and be Pending, Sent or Accepted. VendorStatus is sent as an int or null.
        return new SaleEInvoiceResponse(
            doc.SaleId, doc.Kind, doc.Status, doc.InvoiceId, doc.Uuid, doc.SendType, doc.DestinationAlias, doc.IssueDate,
            doc.VendorStatus.HasValue ? (int)doc.VendorStatus.Value : null, doc.VendorStatusText, doc.LastMessage,
            doc.SentAtUtc, EInvoiceSettingsStore.ParseTime(doc.LastCheckedAt), EInvoiceSettingsStore.ParseTime(doc.CancelledAt), doc.CancelReason,
            Attempts: (int)(issueJob?.Attempts ?? 0),
            NextAttemptAtUtc: nextAttempt,
            CanResend: CanResend(doc, sale, fingerprintMatches),
            CanCancel: doc.IsEArsiv && !cancelJobLive
                && doc.Status is "Pending" or "Sent" or "Accepted",
            CanDownload: CanDownload(doc));
    }

    /// <summary>
    /// All of these must hold: the sale exists and is not Cancelled, the fingerprint matches,
    /// VendorStatus is not 5 or 9, and the status is Error, or ManualAction with SentAt unset. For
    /// example, a ManualAction row whose SentAt is set returns false, as does any row whose sale is
    /// missing.
    /// </summary>
    internal static bool CanResend(SaleEInvoiceDocumentRow doc, SaleForEInvoiceRow? sale, bool fingerprintMatches = true)
    {
        // İptal edilmiş satışın belgesi yeniden gönderilmez; imza bağlantısı değiştiyse de gönderilmez.
        return (sale is not null && sale.Status != "Cancelled" && fingerprintMatches) &&
               doc.VendorStatus is not (5 or 9)
               && (doc.Status == "Error" || (doc.Status == "ManualAction" && doc.SentAt is null));
    }

    /// <summary>
    /// A Cancelled document is downloadable only if it was sent first, because SentAt must be set
    /// for every status.
    /// </summary>
    internal static bool CanDownload(SaleEInvoiceDocumentRow doc) =>
        doc.SentAt is not null && doc.Status is "Sent" or "Accepted" or "Cancelled";

    // ---- resend -----------------------------------------------------------

    public async Task<(SaleEInvoiceActionOutcome Outcome, SaleEInvoiceResponse? Response)> ResendAsync(
        string tenantId, string saleId, CancellationToken ct)
    {
        // The same checks as the GET response run here again, so a stale CanResend flag on the
        // client cannot trigger a resend.
        SaleEInvoiceDocumentRow? doc = await _docs.GetAsync(tenantId, saleId, ct);
        if (doc is null) return (SaleEInvoiceActionOutcome.NotFound, null);

        SaleForEInvoiceRow? sale = await _docs.GetSaleAsync(saleId, ct);
        bool fingerprintMatches = await FingerprintMatchesAsync(doc, ct);
        if (!CanResend(doc, sale, fingerprintMatches))
        {
            return (SaleEInvoiceActionOutcome.NotAllowed, null);
        }

        DateTimeOffset now = _clock.GetUtcNow();
        // Yalnız koşullu geçiş — okuma ile geçiş arasında durum değişmişse iş yayınlanmaz.
        bool moved = await _docs.TransitionAsync(saleId, ["Error", "ManualAction"], "Pending", lastMessage: null, now, ct);
        // False when another request changed the status after CanResend was read; no job is
        // written in that case.
        if (!moved)
        {
            return (SaleEInvoiceActionOutcome.NotAllowed, null);
        }
        // The ISSUE job is written only after the row is Pending. Its due time is now, so the
        // worker can take it at once.
        await _jobs.UpsertAsync(doc.TenantId, saleId, "ISSUE", now, now, ct);
        _signal.Notify();

        // The response is read again after the change; it can be null if the row disappeared in
        // the meantime.
        SaleEInvoiceResponse? response = await GetResponseAsync(tenantId, saleId, ct);
        return (SaleEInvoiceActionOutcome.Ok, response);
    }

    // ---- cancel (operator-driven) ------------------------------------------

    public async Task<(SaleEInvoiceActionOutcome Outcome, SaleEInvoiceResponse? Response)> RequestCancelAsync(
        string tenantId, string saleId, string? reason, CancellationToken ct)
    {
        SaleEInvoiceDocumentRow? doc = await _docs.GetAsync(tenantId, saleId, ct);
        if (doc is null) return (SaleEInvoiceActionOutcome.NotFound, null);
        // This check comes before the reason check, so an e-Fatura request with an empty reason
        // gets NotSupported, not ReasonRequired.
        if (!doc.IsEArsiv) return (SaleEInvoiceActionOutcome.NotSupported, null);

        string trimmed = reason?.Trim() ?? string.Empty;
        // A reason made only of whitespace counts as missing; the stored reason is the trimmed
        // text.
        if (trimmed.Length == 0) return (SaleEInvoiceActionOutcome.ReasonRequired, null);

        DateTimeOffset now = _clock.GetUtcNow();

        // Numaralanmamış bekleyen belge sağlayıcıya gitmemiştir: doğrudan iptal edilir, ISSUE işi reddedilir.
        switch (doc.Status)
        {
            case "Pending" when !doc.IsNumbered:
                // Geçiş koşullu — durum bu arada değiştiyse iptal yapılmaz.
                if (!await _docs.TransitionAsync(saleId, ["Pending"], "Cancelled", lastMessage: "Belge satıcıya gönderilmeden iptal edildi.", now, ct,
                        cancelledAtUtc: now, cancelReason: trimmed))
                    return (SaleEInvoiceActionOutcome.NotAllowed, null);
                // Rejects the queued ISSUE job so the worker does not send a document that is
                // already Cancelled.
                await _jobs.RejectPendingAsync(saleId, "ISSUE", "İptal edildi.", now, ct);
                break;

            // A numbered Pending document may already have reached the vendor, so it goes through
            // a CANCEL job like Sent and Accepted do.
            case "Pending":
            case "Sent":
            case "Accepted":
            {
                // Bekleyen ya da çalışan bir iptal işi varsa ikincisi yazılmaz.
                EInvoiceJobRow? existing = await _jobs.GetAsync(saleId, "CANCEL", ct);
                // A repeated request while a cancel is Pending or Sending still returns Ok. The
                // stored reason is left unchanged and no second job is written.
                if (existing is { Status: "Pending" or "Sending" }) break;
                if (doc.Status == "Pending")
                {
                    // Only a numbered Pending document still has an ISSUE job to stop; Sent and
                    // Accepted skip this step.
                    await _jobs.RejectPendingAsync(saleId, "ISSUE", "İptal istendi.", now, ct);
                }
                // The reason is stored before the job is queued, so it is already on the row when
                // the worker runs.
                await _docs.SetCancelReasonAsync(saleId, trimmed, now, ct);
                await _jobs.UpsertAsync(doc.TenantId, saleId, "CANCEL", now, now, ct);
                _signal.Notify();
                break;
            }

            // Error, ManualAction, Indeterminate, Cancelled and any other status give NotAllowed;
            // the sale-cancel hook below is the only path that acts on Error or Indeterminate.
            default:
                return (SaleEInvoiceActionOutcome.NotAllowed, null);
        }

        SaleEInvoiceResponse? response = await GetResponseAsync(tenantId, saleId, ct);
        return (SaleEInvoiceActionOutcome.Ok, response);
    }

    // ---- the sale-cancel hook ----------------------------------------------

    public Task OnSaleCancelledAsync(string saleId)
        => HandleSaleCancelledAsync(saleId, CancellationToken.None);

    /// <summary>
    /// Satış iptali sırasında belgeyi işler. <b>Asla satış iptalini bozmaz</b> — hata olursa yalnız log yazar
    /// ve belgeyi ManualAction'a çekmeye çalışır.
    /// </summary>
    internal async Task HandleSaleCancelledAsync(string saleId, CancellationToken ct)
    {
        // Everything is inside try so no exception reaches the sale-cancel caller.
        try
        {
            // Looked up by sale only; unlike the operator actions, this hook does no tenant check.
            SaleEInvoiceDocumentRow? doc = await _docs.GetBySaleAsync(saleId, ct);
            if (doc is null) return;

            DateTimeOffset now = _clock.GetUtcNow();
            switch (doc.Status)
            {
                case "Pending" when !doc.IsNumbered:
                case "Error" when !doc.IsNumbered:
                    // Numaralanmamış belge satıcıya gitmemiştir: doğrudan iptal edilir.
                    if (!await _docs.TransitionAsync(saleId, ["Pending", "Error"], "Cancelled",
                            lastMessage: "Satış iptal edildi; belge gönderilmedi.", now, ct,
                            cancelledAtUtc: now, cancelReason: "Satış iptali"))
                        break;
                    // Runs only after the transition succeeded. If the status changed first, the
                    // method breaks and leaves the row and jobs as they are.
                    await _jobs.RejectPendingAsync(saleId, "ISSUE", "Satış iptal edildi.", now, ct);
                    break;

                // A numbered Pending or Error document is treated as possibly sent: its ISSUE job
                // is stopped and a CANCEL job is queued.
                case "Pending":
                case "Error":
                    // Numaralanmış belge gitmiş olabilir: iptal işi yayınlanır.
                    await _jobs.RejectPendingAsync(saleId, "ISSUE", "Satış iptal edildi.", now, ct);
                    await _docs.SetCancelReasonAsync(saleId, "Satış iptali", now, ct);
                    await _jobs.UpsertAsync(doc.TenantId, saleId, "CANCEL", now, now, ct);
                    _signal.Notify();
                    break;

                // An Indeterminate document gets the same handling as a numbered Pending or Error
                // one.
                case "Indeterminate":
                    await _jobs.RejectPendingAsync(saleId, "ISSUE", "Satış iptal edildi.", now, ct);
                    await _docs.SetCancelReasonAsync(saleId, "Satış iptali", now, ct);
                    await _jobs.UpsertAsync(doc.TenantId, saleId, "CANCEL", now, now, ct);
                    _signal.Notify();
                    break;

                // Statuses not listed here, such as Cancelled or ManualAction, fall through with
                // no action.
                case "Sent" or "Accepted":
                    // Only e-Arşiv gets an automatic CANCEL job; this branch does not reject an
                    // ISSUE job.
                    if (doc.IsEArsiv)
                    {
                        await _docs.SetCancelReasonAsync(saleId, "Satış iptali", now, ct);
                        await _jobs.UpsertAsync(doc.TenantId, saleId, "CANCEL", now, now, ct);
                        _signal.Notify();
                    }
                    else
                    {
                        await _jobs.RejectPendingAsync(saleId, "ISSUE", "Satış iptal edildi.", now, ct);
                        // e-Fatura cannot be cancelled through the API, so the row moves to
                        // ManualAction with the manual message. The move happens only if the
                        // status is still the one read above, and its result is not checked.
                        await _docs.TransitionAsync(saleId, [doc.Status], "ManualAction", EFaturaCancelManualMessage, now, ct);
                    }
                    break;
            }
        }
        catch (Exception e)
        {
            // The error is logged and not rethrown, so sale cancellation goes ahead.
            _log.LogError(e, "Satış iptal edildi ama e-Belge iptal adımı yapılamadı (satış iptali ETKİLENMEDİ). sale={SaleId}", saleId);
            // Belge iptalsiz kalmasın diye ManualAction'a çek.
            try
            {
                // Any row still in one of these five active statuses moves to ManualAction. A row
                // already Cancelled or ManualAction is left alone. CancellationToken.None is used
                // so this fallback is not skipped by cancellation.
                await _docs.TransitionAsync(saleId, ["Pending", "Error", "Sent", "Accepted", "Indeterminate"],
                    "ManualAction", "Satış iptal edildi; e-Belge iptali otomatik yapılamadı — kontrol edin.", _clock.GetUtcNow(), CancellationToken.None);
            }
            catch (Exception e2)
            {
                // A second failure is only logged; the method still completes without throwing.
                _log.LogError(e2, "e-Belge ManualAction işaretlenemedi. sale={SaleId}", saleId);
            }
        }
    }
}
