/*
 * Completes a sale whose fiscal document is stuck half-printed on the device by changing its
 * device-card payment to cash or to an externally collected card. TryIdempotentRepeatAsync answers
 * a repeat request for a sale that is already fiscally completed, using the alternative-completion
 * audit counts. LoadAlternativeCandidateAsync checks the sale, its channel, its card amount, its
 * shift and its device profile without a transaction and builds an AlternativeCandidate.
 * VerifyActiveDocumentAsync and ApplyAlternativePaymentAsync take that candidate; the first checks
 * the device's open document, and the second rechecks the sale inside one database transaction and
 * rewrites every related record together. Rejections come back as code and message pairs instead
 * of exceptions.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// Returns null when the caller should go on with the normal path: the sale is missing,
    /// cancelled or not FiscalCompleted, or no alternative completion is recorded for it. Otherwise
    /// it returns either a success outcome for the same method or a rejection for a different one.
    /// </summary>
    private async Task<AlternativeCompletionOutcome?> TryIdempotentRepeatAsync(System.Data.IDbConnection conn, string saleId, string method, CancellationToken ct)
    {
        var sale = await conn.QuerySingleOrDefaultAsync<AltSaleRow>(
            new CommandDefinition("SELECT id AS Id, status AS Status, fiscal_status AS FiscalStatus FROM sales WHERE id=@Id", new { Id = saleId }, cancellationToken: ct));
        if (sale is null || sale.Status == "Cancelled" || sale.FiscalStatus != "FiscalCompleted")
        {
            return null;
        }

        // Runs outside any transaction. The first tuple item is a per-method count of completions;
        // the second item, the prior change count, is not needed here.
        var (clean, _) = await ReadAlternativeAuditAsync(conn, null, saleId, ct);
        // Example: counts {CASH: 1} with method CASH gives the idempotent success. The same counts
        // with the external card method fall through to the conflict check below.
        if (clean.GetValueOrDefault(method) > 0)
        {
            // Aynı yöntemle zaten tamamlanmış: idempotent başarı, fiş no fiscal_transactions'tan okunur.
            var receiptNo = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition("SELECT fiscal_receipt_no FROM fiscal_transactions WHERE sale_id=@Id AND status='FiscalCompleted' ORDER BY started_at DESC, id DESC LIMIT 1", new { Id = saleId }, cancellationToken: ct));
            // The receipt number can be null if no completed fiscal transaction row exists; the
            // success outcome is still returned.
            _log.LogInformation("Başka ödemeyle tamamlama TEKRARI (zaten tamamlanmış): saleId={SaleId} yöntem={Method}", saleId, method);
            return new AlternativeCompletionOutcome(
                true, null, null,
                new FiscalOutcome("FiscalCompleted", receiptNo, null, false, false, null, null, false, default(FiscalCondition), null, null),
                false, false, method, 0, "Bu satışın yazarkasadaki belgesi bu ödemeyle ZATEN tamamlanmış; yazarkasa serbest.", true, null);
        }
        // The default pair from FirstOrDefault has a null key, so the pattern match only succeeds
        // when some other method has a positive count.
        if (clean.FirstOrDefault(kv => kv.Key != method && kv.Value > 0).Key is { } conflict)
        {
            // Any conflicting method other than cash gets the external-card wording.
            return AlternativeCompletionOutcome.Reject("ALREADY_COMPLETED_OTHER_METHOD", conflict == FiscalCoordinator.AlternativeMethodCash
                ? "Bu satışın belgesi NAKİT ile zaten tamamlanmış; ödeme yeniden değiştirilemez."
                : "Bu satışın belgesi harici kart ile zaten tamamlanmış; ödeme yeniden değiştirilemez.");
        }
        // Reached when the sale is fiscally completed but has no alternative completion recorded
        // at all.
        return null;
    }

    /// <summary>
    /// Builds a not-eligible result that carries the reject code, message and card amount; both
    /// flags are false and the last value is null.
    /// </summary>
    private static AlternativeCompletionEligibility Ineligible(string code, string message, long amount)
        => new(false, code, message, false, false, amount, null);

    /// <summary>
    /// The amount defaults to 0 for rejections made before the card amount is known, such as a
    /// missing sale.
    /// </summary>
    private static AlternativeCandidate Rejected(string code, string message, long amount = 0)
        => new() { Reject = new AltReject(code, message), AmountMinor = amount };

    /// <summary>
    /// Shared by the loader and by the transactional recheck, so both apply the same rules. It
    /// passes only a Completed or Draft sale whose fiscal status is FiscalFailed or
    /// FiscalRecoveryRequired. Cancelled is tested first so that a cancelled sale gets its own
    /// message. Example: Completed with FiscalCompleted gives SALE_NOT_PENDING_FISCAL with the
    /// "already issued" text.
    /// </summary>
    private static AltReject? SaleStateReject(string status, string? fiscalStatus)
    {
        if (status == "Cancelled")
        {
            return new AltReject("SALE_CANCELLED",
                "Bu satış iptal edilmiş; ödemesi değiştirilemez. Yazarkasadaki belgeyi \"Yazarkasayı Optimize Et\" ile çözün.");
        }
        if (status is not ("Completed" or "Draft"))
        {
            return new AltReject("SALE_NOT_PENDING_FISCAL", "Bu satışın ödemesi bu yolla değiştirilemez.");
        }
        if (fiscalStatus is not ("FiscalFailed" or "FiscalRecoveryRequired"))
        {
            return new AltReject("SALE_NOT_PENDING_FISCAL",
                fiscalStatus == "FiscalCompleted" ? "Bu satışın mali fişi zaten kesilmiş." : "Bu satış yazarkasada takılı bir belge beklemiyor.");
        }
        return null;
    }

    /// <summary>
    /// Returns false for a blank shift id or a missing shift row, and true only for an existing
    /// shift whose status is not Open. The optional transaction lets the applier run the same check
    /// under its lock.
    /// </summary>
    private static async Task<bool> ShiftClosedAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, string? shiftId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(shiftId)) return false;
        var status = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition("SELECT status FROM shifts WHERE id=@Id", new { Id = shiftId }, tx, cancellationToken: ct));
        return status is not null && status != "Open";
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure wins. The card amount is computed
    /// right after the sale lookup, so every later rejection can report it.
    /// </summary>
    private async Task<AlternativeCandidate> LoadAlternativeCandidateAsync(System.Data.IDbConnection conn, string saleId, CancellationToken ct)
    {
        var sale = await conn.QuerySingleOrDefaultAsync<AltSaleRow>(new CommandDefinition(@"SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, terminal_id AS TerminalId,
       grand_total AS GrandTotal, total_discount AS TotalDiscount, fiscal_status AS FiscalStatus,
       status AS Status, sale_channel AS SaleChannel, shift_id AS ShiftId
  FROM sales WHERE id=@Id", new { Id = saleId }, cancellationToken: ct));
        if (sale is null) return Rejected("SALE_NOT_FOUND", "Satış bulunamadı.");
        // Counts only device card legs: method CARD, not externally collected and okc_disi=0, net
        // of change. COALESCE turns an empty set into 0. Example: legs of 500 and 300, with no
        // change given on either, give 800.
        var amount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(" + _dialect.AsLong("SUM(amount - change_given)") + ", 0) FROM sale_payments\r\n WHERE sale_id=@Id AND method='CARD' AND externally_collected=0 AND okc_disi=0",
            new { Id = saleId }, cancellationToken: ct));

        if (SaleStateReject(sale.Status, sale.FiscalStatus) is { } saleReject) return Rejected(saleReject.Code, saleReject.Message, amount);

        string? restaurantCheckId = null;
        // A restaurant sale must have its check and must not be a Delivery check. A sale with a
        // null channel passes, and any other channel is rejected.
        if (sale.SaleChannel == "restaurant")
        {
            var check = await conn.QuerySingleOrDefaultAsync<AltCheckRow>(new CommandDefinition(
                "SELECT id AS Id, check_type AS CheckType FROM restaurant_checks WHERE sale_id=@Id AND tenant_id=@TenantId",
                new { Id = saleId, TenantId = sale.TenantId }, cancellationToken: ct));
            if (check is null)
            {
                return Rejected("RESTAURANT_CHECK_NOT_FOUND", "Satışın adisyonu bulunamadı; ödeme tutarlı değiştirilemez. \"Devam Ettir\" ile kartla tamamlayın.", amount);
            }
            if (check.CheckType == "Delivery")
            {
                return Rejected("CHANNEL_NOT_SUPPORTED", "Paket servis adisyonunda ödeme yöntemi bu yolla değiştirilemez (kurye/beyan bağlı). \"Devam Ettir\" ile kartla tamamlayın.", amount);
            }
            restaurantCheckId = check.Id;
        }
        else if (sale.SaleChannel is not null)
        {
            return Rejected("CHANNEL_NOT_SUPPORTED", "Bu kanaldan gelen satışın ödemesi bu yolla değiştirilemez. \"Devam Ettir\" ile kartla tamamlayın.", amount);
        }
        // This follows the channel checks, so an unsupported channel is reported ahead of a zero
        // amount.
        if (amount <= 0)
        {
            return Rejected("NO_DEVICE_CARD_PAYMENT", "Satışta yazarkasada çekilecek kart ödemesi yok; belge \"Devam Ettir\" ile tamamlanır.", amount);
        }
        if (await ShiftClosedAsync(conn, null, sale.ShiftId, ct))
        {
            return Rejected(ShiftClosedReject.Code, ShiftClosedReject.Message, amount);
        }

        // Picks the newest fiscal transaction that was dispatched, got a device document id or
        // completed. Ties on started_at are broken by id.
        var last = await conn.QuerySingleOrDefaultAsync<LastTxRow>(new CommandDefinition(
            @"SELECT id AS Id, device_transaction_id AS DeviceTransactionId,
       device_document_id AS DeviceDocumentId, device_profile_id AS DeviceProfileId
  FROM fiscal_transactions WHERE sale_id=@Id AND (dispatched_at IS NOT NULL OR device_document_id IS NOT NULL OR status='FiscalCompleted')
 ORDER BY started_at DESC, id DESC LIMIT 1", new { Id = saleId }, cancellationToken: ct));
        if (last is null || string.IsNullOrWhiteSpace(last.DeviceDocumentId))
        {
            return Rejected("NO_DEVICE_DOCUMENT", "Bu satışa ait yazarkasada açık bir belge kaydı yok.", amount);
        }
        // A transaction with no profile id is reported as an unsupported device, with the same
        // message as a wrong driver.
        if (string.IsNullOrWhiteSpace(last.DeviceProfileId))
        {
            return Rejected("NOT_SUPPORTED_DEVICE", "Bu seçenek yalnız Hugin S1 yazarkasada kullanılabilir.", amount);
        }
        // Resolves the exact profile recorded on the transaction. Null means the profile could not
        // be resolved.
        var device = await ResolveDeviceExactAsync(conn, last.DeviceProfileId, ct);
        if (device is null)
        {
            return Rejected("FISCAL_PROFILE_NOT_FOUND",
                "Bu satışın mali cihaz profili bulunamadı (silinmiş ya da pasif). Ayarlar ▸ Mali Cihaz'dan profili kontrol edin.", amount);
        }
        // The driver key must match exactly, including case.
        if (!string.Equals(device.DriverKey, HuginPcLinkDriverKey, StringComparison.Ordinal))
        {
            return Rejected("NOT_SUPPORTED_DEVICE", "Bu seçenek yalnız Hugin S1 yazarkasada kullanılabilir.", amount);
        }

        // Sale and Device are set only on this success path; the verifier and the applier depend
        // on that through their null-forgiving accesses.
        return new AlternativeCandidate
        {
            Sale = new SaleRow(sale.Id, sale.TenantId, sale.BranchId, sale.TerminalId, sale.GrandTotal, sale.TotalDiscount, sale.FiscalStatus),
            SaleStatus = sale.Status, ShiftId = sale.ShiftId, TxId = last.Id, DeviceTxId = last.DeviceTransactionId,
            DeviceDocumentId = last.DeviceDocumentId, DeviceProfileId = last.DeviceProfileId, RestaurantCheckId = restaurantCheckId,
            Device = device, AmountMinor = amount
        };
    }

    /// <summary>
    /// Reads the device's live state. Only a document that is readable, present, idle, the same id,
    /// owned by this sale, printing and with no collected EFT yields ActiveCheck(null). Each failed
    /// check gives a distinct reject.
    /// </summary>
    private async Task<ActiveCheck> VerifyActiveDocumentAsync(System.Data.IDbConnection conn, AlternativeCandidate candidate, CancellationToken ct)
    {
        // Assumes a candidate that came from the success path of the loader, where Device is
        // non-null.
        var fd = await candidate.Device!.GetActiveDocumentAsync(ct);
        if (!fd.IsSuccess)
        {
            // The device's user message is appended in parentheses only when it is not blank.
            return new ActiveCheck(new AltReject("DEVICE_UNREADABLE", "Yazarkasanın durumu okunamadı"
                + (string.IsNullOrWhiteSpace(fd.Error?.UserMessage) ? "" : $" ({fd.Error.UserMessage})")
                + ". Kağıt bitti / pil düşük olabilir: sorunu giderip tekrar deneyin."));
        }
        var doc = fd.Value;
        if (doc is null)
        {
            return new ActiveCheck(new AltReject("NO_ACTIVE_DOCUMENT",
                "Yazarkasada açık belge görünmüyor; \"Devam Ettir\" ya da \"Yazarkasayı Optimize Et\" ile durumu çözün."));
        }
        if (doc.DeviceProcessing)
        {
            return new ActiveCheck(new AltReject("FISCAL_DEVICE_PROCESSING", "Yazarkasa belgeyi hâlâ işliyor. Bitmesini bekleyip tekrar deneyin."));
        }
        // Document ids are compared without regard to case.
        if (!string.Equals(doc.DocumentId, candidate.DeviceDocumentId, StringComparison.OrdinalIgnoreCase))
        {
            return new ActiveCheck(new AltReject("DOCUMENT_MISMATCH",
                "Yazarkasadaki açık belge bu satışa ait değil; bu satışın ödemesi değiştirilmedi."));
        }
        // Belge kimliği tutsa da açık belgenin sahibi bu satış olmalı.
        var owner = await FindOpenDocumentOwnerAsync(conn, doc, ct);
        // A document with no known owner is treated the same as one owned by another sale.
        if (owner is null || owner.SaleId != candidate.Sale!.id)
        {
            return new ActiveCheck(new AltReject("DOCUMENT_MISMATCH",
                "Yazarkasadaki açık belge bu satışa ait değil; bu satışın ödemesi değiştirilmedi."));
        }
        // A document whose printing has not started is sent to the cancel path, not changed here.
        if (!doc.PrintStarted)
        {
            return new ActiveCheck(new AltReject("DOCUMENT_NOT_HALF_PRINTED",
                "Yazarkasadaki belgenin baskısı başlamamış (ör. kart zaman aşımı): bu belge güvenle iptal edilebilir. " +
                "\"İptal Et\" ile yazarkasadaki belgeyi iptal edip satışı geri alın (cancel-active güvenli yol)."));
        }
        // Any collected EFT entry blocks the change, because switching the payment then would
        // collect twice.
        if (doc.CollectedEft.Count > 0)
        {
            return new ActiveCheck(new AltReject("CARD_ALREADY_COLLECTED",
                "Yazarkasadaki belgede kart ZATEN çekilmiş; çift tahsilat olmaması için ödeme değiştirilemez. \"Devam Ettir\" ile tamamlayın."));
        }
        return new ActiveCheck(null);
    }

    /// <summary>
    /// All writes share one transaction. Sale state, shift and payment legs are reread under it
    /// because they may have changed since the candidate was loaded. Every reject path rolls back
    /// before it returns, and an exception rolls back and is rethrown.
    /// </summary>
    private async Task<AltChange> ApplyAlternativePaymentAsync(
        System.Data.IDbConnection conn, AlternativeCandidate candidate, string method, AuthenticatedScope scope,
        DateTimeOffset now, CancellationToken ct)
    {
        var sale = candidate.Sale!;
        var saleId = sale.id;
        // One correction id ties together the cash transfer, the audit entry, the event and the
        // returned snapshot.
        var correctionId = Ulid.NewUlid(now);
        using var tx = conn.BeginTransaction();
        try
        {
            var current = await conn.QuerySingleOrDefaultAsync<AltSaleRow>(new CommandDefinition(
                "SELECT id AS Id, status AS Status, fiscal_status AS FiscalStatus, shift_id AS ShiftId FROM sales WHERE id=@Id",
                new { Id = saleId }, tx, cancellationToken: ct));
            if (current is null) { tx.Rollback(); return new AltChange(new AltReject("SALE_NOT_FOUND", "Satış bulunamadı."), null); }
            if (SaleStateReject(current.Status, current.FiscalStatus) is { } stateReject)
            { tx.Rollback(); return new AltChange(stateReject, null); }
            if (await ShiftClosedAsync(conn, tx, current.ShiftId, ct))
            { tx.Rollback(); return new AltChange(ShiftClosedReject, null); }

            // Legs are reread inside the transaction in id order, with the same filter the loader
            // used.
            var legs = (await conn.QueryAsync<AltLegRow>(new CommandDefinition(
                @"SELECT id AS Id, amount AS Amount, change_given AS ChangeGiven, payment_method_kod AS PaymentMethodKod
  FROM sale_payments WHERE sale_id=@Id AND method='CARD' AND externally_collected=0 AND okc_disi=0
 ORDER BY id", new { Id = saleId }, tx, cancellationToken: ct))).AsList();
            if (legs.Count == 0)
            { tx.Rollback(); return new AltChange(new AltReject("NO_DEVICE_CARD_PAYMENT", "Satışta yazarkasada çekilecek kart ödemesi kalmamış (başka bir işlem değiştirmiş olabilir)."), null); }
            // This recomputed amount, not candidate.AmountMinor, is used for the check comparison,
            // the transfer, the audit and the snapshot.
            var amount = legs.Sum(l => l.Amount - l.ChangeGiven);
            var ids = legs.Select(l => l.Id).ToArray();

            // Cash turns the legs into CASH and clears their payment code; external card only sets
            // externally_collected. The WHERE clause repeats the filter so that a leg changed in
            // the meantime is not updated.
            var affected = await conn.ExecuteAsync(new CommandDefinition(
                method == AlternativeMethodCash
                    ? "UPDATE sale_payments SET method='CASH', externally_collected=0, payment_method_kod=NULL WHERE id IN @Ids AND method='CARD' AND externally_collected=0 AND okc_disi=0"
                    : "UPDATE sale_payments SET externally_collected=1 WHERE id IN @Ids AND method='CARD' AND externally_collected=0 AND okc_disi=0",
                new { Ids = ids }, tx, cancellationToken: ct));
            // Example: two ids but one affected row means another writer touched a leg, so
            // everything is rolled back.
            if (affected != ids.Length)
            { tx.Rollback(); return new AltChange(new AltReject("PAYMENT_CHANGED_CONCURRENTLY", "Satışın ödemesi bu sırada değişti; tekrar deneyin."), null); }

            string[] checkPaymentIds = [];
            IReadOnlyList<AltCheckPaymentRow> checkPayments = [];
            // Only restaurant sales have a check id, so other sales skip the check-payment step.
            if (candidate.RestaurantCheckId is { } checkId)
            {
                // Takes posted card payments that are not externally collected, leaving out any
                // whose payment code matches a sale payment marked okc_disi=1.
                var cps = (await conn.QueryAsync<AltCheckPaymentRow>(new CommandDefinition(
                    @"SELECT id AS Id, tendered_amount AS Tendered, change_amount AS Change, payment_method_kod AS PaymentMethodKod
  FROM restaurant_check_payments
 WHERE check_id=@CheckId AND status='Posted' AND payment_kind='Payment' AND method='CARD' AND externally_collected=0
   AND (payment_method_kod IS NULL OR payment_method_kod NOT IN (
        SELECT okc.payment_method_kod FROM sale_payments okc
         WHERE okc.sale_id=@SaleId AND okc.okc_disi=1 AND okc.payment_method_kod IS NOT NULL))",
                    new { CheckId = checkId, SaleId = saleId }, tx, cancellationToken: ct))).AsList();
                // Example: a sale amount of 800 against check payments of 1000 tendered with 200
                // change matches. Any other total rolls back with no change made.
                if (cps.Sum(c => c.Tendered - c.Change) != amount)
                {
                    // Adisyonun kart ödemeleri satışın kart tutarıyla eşleşmiyorsa hiçbir şey değiştirilmez.
                    tx.Rollback();
                    _log.LogWarning("Takılı belge: adisyon kart ödemeleri satışla eşleşmiyor, ödeme DEĞİŞTİRİLMEDİ. saleId={SaleId} checkId={CheckId} satış={SaleAmount} adisyon={CheckAmount}",
                        saleId, checkId, amount, cps.Sum(c => c.Tendered - c.Change));
                    return new AltChange(new AltReject("RESTAURANT_PAYMENTS_MISMATCH", "Adisyonun kart ödemeleri satışla eşleşmiyor; ödeme güvenle değiştirilemez. \"Devam Ettir\" ile kartla tamamlayın."), null);
                }
                checkPaymentIds = cps.Select(c => c.Id).ToArray();
                checkPayments = cps;
                // Check payments get the same change as the sale legs, and their row_version is
                // incremented.
                if (checkPaymentIds.Length > 0)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        method == AlternativeMethodCash
                            ? "UPDATE restaurant_check_payments SET method='CASH', externally_collected=0, payment_method_kod=NULL, row_version=row_version+1 WHERE id IN @Ids"
                            : "UPDATE restaurant_check_payments SET externally_collected=1, row_version=row_version+1 WHERE id IN @Ids",
                        new { Ids = checkPaymentIds }, tx, cancellationToken: ct));
                }
            }

            // When a pending outbox payload exists, its payments are patched to the new method. A
            // null result from the patch leaves the row untouched.
            var pendingBefore = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT payload_json FROM sale_pending_outbox WHERE sale_id=@Id", new { Id = saleId }, tx, cancellationToken: ct));
            string? patched = null;
            if (pendingBefore is not null)
            {
                patched = PatchPendingPayloadPayments(pendingBefore, method);
                if (patched is not null)
                {
                    await conn.ExecuteAsync(new CommandDefinition("UPDATE sale_pending_outbox SET payload_json=@Payload WHERE sale_id=@Id", new { Id = saleId, Payload = patched }, tx, cancellationToken: ct));
                }
            }
            // Uses the recomputed amount and the rechecked shift. The result may be null, which
            // the audit records as KasaTransfer false.
            var kasaTransfer = await WriteAlternativeKasaTransferAsync(conn, tx, candidate, method, amount, current.ShiftId, correctionId, scope, now, ct);
            // Read before this correction's audit row is inserted, so priorChanges + 1 is this
            // correction's sequence number. Example: no earlier corrections gives 1.
            var (_, priorChanges) = await ReadAlternativeAuditAsync(conn, tx, saleId, ct);
            // The before side always records a device card; the after side records the chosen
            // method, the document, the check payment ids and the correction id.
            await CariLedger.InsertAuditAsync(conn, tx, _dialect, scope, AuditApplied, "Sale", saleId,
                new
                {
                    Method = "CARD",
                    ExternallyCollected = false,
                    Amount = amount,
                    Legs = legs.Select(l => new { PaymentId = l.Id, l.Amount, l.PaymentMethodKod }),
                    CheckPayments = checkPayments.Select(c => new { PaymentId = c.Id, c.PaymentMethodKod })
                },
                new
                {
                    Method = method == AlternativeMethodCash ? AlternativeMethodCash : "CARD",
                    ExternallyCollected = method == AlternativeMethodExternalCard,
                    AlternativeMethod = method,
                    Amount = amount,
                    DocumentId = candidate.DeviceDocumentId,
                    RestaurantCheckId = candidate.RestaurantCheckId,
                    CheckPaymentIds = checkPaymentIds,
                    CorrectionId = correctionId,
                    KasaTransfer = kasaTransfer is not null
                }, now, ct);
            // Bekleyen outbox payload'u yamalandıysa ayrıca düzeltme olayı yayınlanmaz.
            var emitEvent = pendingBefore is null || patched is null;
            // The event is emitted when there was no pending payload or when patching it returned
            // null.
            if (emitEvent)
            {
                await SalePaymentsCorrectedEvents.EmitAsync(conn, tx, _dialect, sale.tenant_id, sale.branch_id, sale.terminal_id,
                    saleId, correctionId, priorChanges + 1, "ALTERNATIVE_COMPLETION", candidate.RestaurantCheckId, now, ct);
            }
            // Commits only after payments, check payments, outbox, transfer, audit and event are
            // all written.
            tx.Commit();
            // The snapshot keeps the original outbox payload and the event flag along with the
            // changed legs and check payments.
            return new AltChange(null,
                new AlternativePaymentSnapshot(saleId, sale.tenant_id, sale.branch_id, sale.terminal_id, correctionId, method,
                    candidate.DeviceDocumentId, amount, legs, candidate.RestaurantCheckId, checkPayments, pendingBefore, kasaTransfer,
                    emitEvent, current.ShiftId));
        }
        catch
        {
            // Rolls back any partial writes before the exception propagates.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }
}
