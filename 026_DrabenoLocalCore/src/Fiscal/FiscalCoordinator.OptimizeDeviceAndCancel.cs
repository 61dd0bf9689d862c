/*
 * Resolves a document left open on a terminal's fiscal device, and cancels already completed sales
 * on the device. OptimizeDeviceAsync opens its own connection, resolves the device and takes a
 * non-waiting exclusive hold on its profile. It then reads the active document and either
 * finalizes it with its local sale, sends it down the cash cancel path or cancels it outright.
 * When the device shows no usable document, ResolveFromLocalRecordAsync works instead from the
 * terminal's newest unresolved fiscal_transactions row. The lookup helpers match a device document
 * to a local transaction by device transaction id when one is present, otherwise by device
 * document id, and take the newest row by started_at.
 */
using System.Data;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// Returns document_no of the sale joined to the newest fiscal transaction matching the device
    /// document, preferring DeviceTransactionId over DocumentId; returns null when both keys are
    /// blank or nothing matches.
    /// </summary>
    private static async Task<string?> FindPendingDocumentSaleAsync(IDbConnection conn, ActiveFiscalDocument doc, CancellationToken ct)
    {
        // Whitespace counts as missing, so a DeviceTransactionId of " " falls through to
        // DocumentId.
        var byTx = !string.IsNullOrWhiteSpace(doc.DeviceTransactionId);
        // With both keys blank, this returns null without running a query.
        if (!byTx && string.IsNullOrWhiteSpace(doc.DocumentId)) return null;
        var key = byTx ? doc.DeviceTransactionId! : doc.DocumentId!;
        // ORDER BY started_at DESC LIMIT 1 picks the latest attempt when several transactions
        // share a device key, so QuerySingleOrDefault never sees more than one row.
        return await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            byTx ? "SELECT s.document_no\r\n  FROM fiscal_transactions ft\r\n  JOIN sales s ON s.id = ft.sale_id\r\n WHERE ft.device_transaction_id=@Key\r\n ORDER BY ft.started_at DESC LIMIT 1"
                 : "SELECT s.document_no\r\n  FROM fiscal_transactions ft\r\n  JOIN sales s ON s.id = ft.sale_id\r\n WHERE ft.device_document_id=@Key\r\n ORDER BY ft.started_at DESC LIMIT 1",
            new { Key = key }, cancellationToken: ct));
    }

    /// <summary>
    /// Cihaz askıdaki belgenin sahibini sorgulayabiliyorsa ve bu kurulumda o belgeye ait mali işlem kaydı
    /// yoksa belge başka bir kuruluma aittir; Optimize ona dokunmaz.
    /// </summary>
    private static async Task<bool> IsForeignPendingSaleAsync(IDbConnection conn, IFiscalDevice device, ActiveFiscalDocument doc, CancellationToken ct)
    {
        // Both conditions must hold. A device without the owner-lookup capability always yields
        // false, so its document is handled locally even when no transaction matches it.
        if (device.Capabilities.HasFlag(FiscalDeviceCapabilities.FiscalDocumentOwnerLookup)
            && await FindOpenDocumentOwnerAsync(conn, doc, ct) is null)
            return true;
        return false;
    }

    /// <summary>
    /// Returns the newest fiscal_transactions row for the document, using the same key preference
    /// as the lookup above; the column aliases fill StuckOwnerRow. Callers use the row to judge
    /// ownership and to finalize or cancel.
    /// </summary>
    private static Task<StuckOwnerRow?> FindOpenDocumentOwnerAsync(IDbConnection conn, ActiveFiscalDocument doc, CancellationToken ct)
    {
        var byTx = !string.IsNullOrWhiteSpace(doc.DeviceTransactionId);
        return conn.QuerySingleOrDefaultAsync<StuckOwnerRow>(new CommandDefinition(
            byTx ? "SELECT sale_id AS SaleId, id AS TxId, device_transaction_id AS DeviceTxId,\r\n       device_document_id AS DeviceDocumentId, device_profile_id AS DeviceProfileId\r\n  FROM fiscal_transactions\r\n WHERE device_transaction_id=@Key\r\n ORDER BY started_at DESC LIMIT 1"
                 : "SELECT sale_id AS SaleId, id AS TxId, device_transaction_id AS DeviceTxId,\r\n       device_document_id AS DeviceDocumentId, device_profile_id AS DeviceProfileId\r\n  FROM fiscal_transactions\r\n WHERE device_document_id=@Key\r\n ORDER BY started_at DESC LIMIT 1",
            new { Key = byTx ? doc.DeviceTransactionId! : doc.DocumentId! }, cancellationToken: ct));
    }

    /// <summary>
    /// Kasaya bağlı mali cihazdaki askıda belgeyi çözer: yarım-basılı ya da kartlı belge yerel satışıyla
    /// tamamlanır, nakitli belge kendi yolundan iptal edilir, basılmamış belge iptal edilir. Cihazda açık
    /// belge yoksa son yerel mali işlem kaydına bakılır.
    /// </summary>
    public async Task<DeviceOptimizeResult> OptimizeDeviceAsync(
        string tenantId, string branchId, string terminalId, string? deviceProfileId = null, CancellationToken ct = default)
    {
        // This call owns the connection and disposes it at the end; every helper below runs on it.
        using var conn = _factory.Create();
        conn.Open();
        var resolved = await ResolveDeviceAsync(conn, tenantId, branchId, terminalId, deviceProfileId, ct);
        // Only these two kinds end with None; every other kind continues and dereferences Device.
        if (resolved.Kind == DeviceResolveKind.NoDeviceForTerminal || resolved.Kind == DeviceResolveKind.NoFiscalDevice)
            return DeviceOptimizeResult.None("Bu kasaya tanımlı mali cihaz yok.");
        var device = resolved.Device!;
        // A zero timeout means no waiting: if another operation holds the profile, for example one
        // waiting for a card, this returns FISCAL_DEVICE_BUSY at once instead of queueing.
        var deviceBusy = await _deviceActivity.TryAcquireExclusiveAsync(resolved.ProfileId, TimeSpan.Zero, ct);
        if (deviceBusy is null)
            return DeviceOptimizeResult.Failed("Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.", "FISCAL_DEVICE_BUSY");
        // The hold lasts until the method returns, so the device stays reserved through the
        // local-record fallback, finalization and cancellation.
        using var _ = deviceBusy.Hold();
        // A failed read returns the device's error code, and falls back to a generic message when
        // UserMessage is null.
        var result = await device.GetActiveDocumentAsync(ct);
        if (!result.IsSuccess)
            return DeviceOptimizeResult.Failed(result.Error!.UserMessage ?? "Cihaz durumu okunamadı.", result.Error.Code);
        var active = result.Value;
        // A document owned by another installation is logged and then treated as absent. Control
        // therefore goes to the local-record path and never cancels or finalizes the other sale.
        if (active is not null && await IsForeignPendingSaleAsync(conn, device, active, ct))
        {
            _log.LogWarning("Optimize: yazarkasadaki askıda satış bu kuruluma ait değil, dokunulmadı. doc={Doc} orderNo={OrderNo}",
                active.DocumentId, active.DeviceTransactionId);
            active = null;
        }
        // This check comes after the ownership check, so only a local document that the device is
        // still processing blocks the call.
        if (active is not null && active.DeviceProcessing)
            return DeviceOptimizeResult.Failed(
                "Yazarkasa önceki satışı hâlâ işliyor (fiş yazdırılıyor ya da belge hazırlanıyor). Bitmesini bekleyip tekrar deneyin.",
                "FISCAL_DEVICE_PROCESSING");
        if (active is null)
        {
            return await ResolveFromLocalRecordAsync(conn, tenantId, branchId, terminalId, ct);
        }
        // The owner can be null here, when the device lacks owner lookup or no local transaction
        // matches.
        var owner = await FindOpenDocumentOwnerAsync(conn, active, ct);
        // Once printing has started or a card payment is collected, cancelling is ruled out and
        // the document must be completed. For example, one collected EFT entry with no owner
        // returns STUCK_DOC_NO_LOCAL_SALE and tells the operator to finish on the device.
        if (active.PrintStarted || active.CollectedEft.Count > 0)
        {
            if (owner is null)
                return DeviceOptimizeResult.Failed(
                    active.CollectedEft.Count > 0 ? "Cihazda çekili kartlı ödeme içeren açık bir belge var ancak yerel satışı bulunamadı. Cihaz ekranından belgeyi tamamlayın (iptal etmeyin — çekili kart iptal edilemez)."
                        : "Cihazda yarım-basılı bir belge var ancak yerel satışı bulunamadı. Cihaz ekranından belgeyi tamamlayın (iptal etmeyin — cihazı kilitler).",
                    "STUCK_DOC_NO_LOCAL_SALE");
            return await FinalizeStuckDocumentAsync(conn, owner, active.DocumentId, ct);
        }
        // Collected cash takes its own cancel path, which receives the owner even when it is null.
        if (active.HasCollectedCash)
            return await CancelPendingCashSaleAsync(conn, device, active, owner, ct);

        // Remaining case: nothing printed, no card and no cash, so a plain cancel is attempted.
        var cancel = await device.CancelActiveDocumentAsync(ct);
        if (cancel.IsSuccess)
        {
            var cancelNo = cancel.Value?.CancelDocumentNo;
            // The local record is marked only when an owner exists; otherwise the device cancel is
            // only logged.
            if (owner is not null) await MarkDeviceDocumentCancelledAsync(conn, owner, cancelNo, ct);
            _log.LogInformation("Cihaz belgesi iptal edildi. saleId={SaleId} durum={Status} iptalBelgeNo={CancelNo}",
                owner?.SaleId, cancel.Value?.DocumentStatus, cancelNo);
            return DeviceOptimizeResult.Cancelled(owner?.SaleId, "Cihazdaki basılmamış açık belge iptal edildi; yazarkasa serbest.", cancelNo);
        }
        // If the device refuses to cancel because a payment already exists, and the owner is
        // known, the document is completed instead. Without an owner, the device error is
        // returned.
        if (ConditionOf(device, cancel.Error) == FiscalCondition.AlreadyPayment && owner is not null)
            return await FinalizeStuckDocumentAsync(conn, owner, active.DocumentId, ct);
        return DeviceOptimizeResult.Failed(cancel.Error!.UserMessage ?? "Cihazdaki belge iptal edilemedi.", cancel.Error.Code);
    }

    /// <summary>
    /// Cihazdaki yarım belgeyi yerel satışıyla tamamlar. Satışın mali fişi zaten kesilmişse yalnız sonucu
    /// döndürür; aksi halde belge numarası benimsenip satış cihazdaki belgenin üstünden sürdürülür.
    /// </summary>
    private async Task<DeviceOptimizeResult> FinalizeStuckDocumentAsync(
        IDbConnection conn, StuckOwnerRow owner, string deviceDocumentId, CancellationToken ct)
    {
        // Completes the stuck document: it loads the sale, skips the device when the receipt is
        // already issued, then resumes the sale on the device's open document.
        var sale = await conn.QuerySingleOrDefaultAsync<SaleRow>(new CommandDefinition(
            "SELECT id, tenant_id, branch_id, terminal_id, grand_total, total_discount, fiscal_status FROM sales WHERE id=@Id",
            new { Id = owner.SaleId }, cancellationToken: ct));
        if (sale is null) return DeviceOptimizeResult.Failed("Satış bulunamadı.", "SALE_NOT_FOUND");
        // The sale status is read separately. "Cancelled" passes into Finalized and chooses the
        // reconciliation wording of the success message.
        var saleStatus = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT status FROM sales WHERE id=@Id", new { Id = sale.id }, cancellationToken: ct));
        var wasCancelled = saleStatus == "Cancelled";
        // The receipt is already issued, so this only reads its number from the completed
        // transaction and returns without calling the device.
        if (sale.fiscal_status == "FiscalCompleted")
        {
            var receiptNo = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT fiscal_receipt_no FROM fiscal_transactions WHERE sale_id=@Id AND status='FiscalCompleted'",
                new { Id = sale.id }, cancellationToken: ct));
            return DeviceOptimizeResult.Finalized(sale.id, receiptNo, wasCancelled, "Belge zaten tamamlanmış; yazarkasa serbest.");
        }

        // The device comes from the profile recorded on the transaction, not from the terminal's
        // current assignment.
        var device = await ResolveDeviceExactAsync(conn, owner.DeviceProfileId, ct);
        if (device is null)
            return DeviceOptimizeResult.Failed("Belgenin mali cihaz profili bulunamadı (silinmiş ya da pasif). Ayarlar ▸ Mali Cihaz'dan profili kontrol edin.", "FISCAL_PROFILE_NOT_FOUND");
        // The device document id is adopted only when the local record has none, so an id already
        // stored is never overwritten.
        if (string.IsNullOrWhiteSpace(owner.DeviceDocumentId))
            await AdoptOpenDocumentIdAsync(conn, owner.TxId, deviceDocumentId, ct);
        var outcome = await ResumeSaleAsync(
            conn, sale, owner.TxId, owner.DeviceTxId, deviceDocumentId, device, ct);
        // Any status other than FiscalCompleted returns Failed, and the with-expression attaches
        // the sale id so the caller can still locate the sale.
        if (outcome.FiscalStatus != "FiscalCompleted")
            return DeviceOptimizeResult.Failed(
                outcome.UserMessage ?? "Yarım-basılı belge tamamlanamadı. Kağıt takılı mı kontrol edip tekrar deneyin.",
                outcome.ErrorCode) with { SaleId = sale.id };
        return DeviceOptimizeResult.Finalized(sale.id, outcome.ReceiptNo, wasCancelled,
            wasCancelled
                ? $"Yarım fiş tamamlandı (No: {outcome.ReceiptNo}); yazarkasa serbest. Satış iptalliydi → mutabakat uygulanıyor."
                : $"Yarım fiş tamamlandı (No: {outcome.ReceiptNo}); yazarkasa serbest.");
    }

    /// <summary>
    /// Cihazda açık belge görünmüyor: kasanın belge numarası taşıyan son çözülmemiş mali işlem kaydı üzerinden
    /// sonuç cihaza sorulur, yarım-basılı kayıt tamamlanır ya da belge iptal edilir.
    /// </summary>
    private async Task<DeviceOptimizeResult> ResolveFromLocalRecordAsync(
        IDbConnection conn, string tenantId, string branchId, string terminalId, CancellationToken ct)
    {
        // Picks the terminal's newest transaction that has a device document id and is
        // FiscalFailed, FiscalRecoveryRequired or FiscalProcessing. device_response_code is also
        // read, as Code, for the classification below.
        var row = await conn.QuerySingleOrDefaultAsync<StuckOwnerRow>(new CommandDefinition(
            "SELECT sale_id AS SaleId, id AS TxId, device_transaction_id AS DeviceTxId,\r\n       device_document_id AS DeviceDocumentId, device_profile_id AS DeviceProfileId,\r\n       device_response_code AS Code\r\n  FROM fiscal_transactions\r\n WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId\r\n   AND device_document_id IS NOT NULL\r\n   AND status IN ('FiscalFailed','FiscalRecoveryRequired','FiscalProcessing')\r\n ORDER BY started_at DESC LIMIT 1",
            new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId }, cancellationToken: ct));
        // A blank stored document id is treated the same as no row.
        if (row is null || string.IsNullOrWhiteSpace(row.DeviceDocumentId))
            return DeviceOptimizeResult.None("Cihazda çözülecek açık belge bulunamadı; yazarkasa serbest görünüyor. Cihaz hâlâ uygun değilse gün sonu (Z) raporu, tarih/saat veya gün açılışını kontrol edin.");

        // This may be null. Each capability check below is then skipped, and control reaches the
        // cancel attempt.
        var recordedDevice = await ResolveDeviceExactAsync(conn, row.DeviceProfileId, ct);
        // Owner-lookup devices are queried through RecoverAsync and never cancelled here.
        // Completed maps to Finalized, recovery required maps to Failed (default code
        // FISCAL_OUTCOME_UNCERTAIN), and any other status maps to Cancelled with no cancel
        // document number.
        if (recordedDevice is not null && recordedDevice.Capabilities.HasFlag(FiscalDeviceCapabilities.FiscalDocumentOwnerLookup))
        {
            var saleStatus = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT status FROM sales WHERE id=@Id", new { Id = row.SaleId }, cancellationToken: ct));
            var wasCancelled = saleStatus == "Cancelled";
            var recovered = await RecoverAsync(row.SaleId, row.DeviceTxId, recordedDevice, ct);
            return recovered.FiscalStatus switch
            {
                "FiscalCompleted" => DeviceOptimizeResult.Finalized(row.SaleId, recovered.ReceiptNo, wasCancelled,
                    $"Satış yazarkasada tamamlanmış (No: {recovered.ReceiptNo ?? "-"}); kayıt güncellendi, yazarkasa serbest."),
                "FiscalRecoveryRequired" => DeviceOptimizeResult.Failed(
                    recovered.UserMessage ?? "Yazarkasadaki işlemin sonucu kesin değil; satışı geri almadan önce cihazı kontrol edin.",
                    recovered.ErrorCode ?? "FISCAL_OUTCOME_UNCERTAIN"),
                _ => DeviceOptimizeResult.Cancelled(row.SaleId,
                    "Yazarkasada bu satışa ait askıda işlem yok, mali fiş kesilmemiş. Satışı 'Mali Fiş Bekliyor'dan çözebilirsiniz.", null),
            };
        }

        // A stored code that the device classifies as PrintStarted means a half-printed document,
        // which is completed rather than cancelled. A null device gives null, which never equals
        // PrintStarted.
        if (recordedDevice?.ClassifyStoredCode(row.Code) == FiscalCondition.PrintStarted)
            return await FinalizeStuckDocumentAsync(conn, row, row.DeviceDocumentId, ct);

        // A non-null result from the consultation is final; null falls through to the cancel
        // attempt.
        if (recordedDevice is not null && recordedDevice.Capabilities.HasFlag(FiscalDeviceCapabilities.OutcomeQueryBeforeCancel))
        {
            var consulted = await ConsultDocumentOutcomeBeforeCancelAsync(conn, row, recordedDevice, ct);
            if (consulted is not null)
                return consulted;
        }

        var cancel = await CancelActiveDocumentCoreAsync(tenantId, branchId, terminalId, row.DeviceProfileId, true, ct);
        if (cancel.IsSuccess)
        {
            var cancelNo = cancel.Value?.CancelDocumentNo;
            // Unlike the owner-based call in OptimizeDeviceAsync, this marks the cancellation by
            // sale id.
            await MarkDeviceDocumentCancelledAsync(conn, row.SaleId, cancelNo, ct);
            _log.LogInformation("Cihaz belgesi iptal edildi (yerel kayıttan). saleId={SaleId} iptalBelgeNo={CancelNo}",
                row.SaleId, cancelNo);
            return DeviceOptimizeResult.Cancelled(row.SaleId,
                "Cihazdaki basılmamış açık belge iptal edildi; yazarkasa serbest. Satışı 'Mali Fiş Bekliyor'dan çözebilirsiniz.", cancelNo);
        }
        // As in OptimizeDeviceAsync, a refusal because payment already exists switches to
        // finalization. Here the row always supplies the owner.
        if (ConditionOf(recordedDevice, cancel.Error) == FiscalCondition.AlreadyPayment)
            return await FinalizeStuckDocumentAsync(conn, row, row.DeviceDocumentId, ct);
        return DeviceOptimizeResult.Failed(cancel.Error!.UserMessage ?? "Cihazdaki belge iptal edilemedi.", cancel.Error.Code);
    }

    /// <summary>
    /// İptal denemeden önce belgenin sonucu cihaza sorulur. Tamamlanmışsa satış tamamlanır, cihazda iptal
    /// edilmişse iptal benimsenir; sonuç belirsizse iptal edilmez. Null dönüşü, mevcut iptal yoluna devam demektir.
    /// </summary>
    private async Task<DeviceOptimizeResult?> ConsultDocumentOutcomeBeforeCancelAsync(
        IDbConnection conn, StuckOwnerRow row, IFiscalDevice device, CancellationToken ct)
    {
        // Three outcomes: completed ends in Finalized, a device-confirmed cancel ends in
        // Cancelled, and any other failed result returns null so the caller proceeds to cancel;
        // every remaining status is treated as uncertain and stops.
        var saleStatus = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT status FROM sales WHERE id=@Id", new { Id = row.SaleId }, cancellationToken: ct));
        var wasCancelled = saleStatus == "Cancelled";
        // RecoverAsync uses the device passed in, which is the profile recorded on the row, not
        // the terminal's current device.
        var recovered = await RecoverAsync(row.SaleId, row.DeviceTxId, device, ct);
        if (recovered.FiscalStatus == "FiscalCompleted")
        {
            _log.LogWarning("İptal öncesi cihaz sorgusu: belge cihazda SUCCESS → satış iptal edilmedi, tamamlandı. saleId={SaleId} doc={Doc} fişNo={ReceiptNo} satışİptalliydi={WasCancelled}",
                row.SaleId, row.DeviceDocumentId, recovered.ReceiptNo, wasCancelled);
            return DeviceOptimizeResult.Finalized(row.SaleId, recovered.ReceiptNo, wasCancelled,
                $"Satış yazarkasada TAMAMLANMIŞ: mali fiş kesildi (kartlıysa ödeme alındı){(recovered.ReceiptNo is null ? "" : $" (No: {recovered.ReceiptNo})")}. Kayıt güncellendi, yazarkasa serbest. Satışı TEKRAR GİRMEYİN.");
        }
        if (recovered.FiscalStatus == "FiscalFailed")
        {
            // Adopting the cancel the device already made avoids sending a second cancel command
            // for the same document.
            if (recovered.DeviceConfirmedCancelled)
            {
                _log.LogInformation("İptal öncesi cihaz sorgusu: belge cihazda CANCELLED → iptal sonucu benimsendi, cihaza yeniden iptal gönderilmedi. saleId={SaleId} doc={Doc}",
                    row.SaleId, row.DeviceDocumentId);
                return DeviceOptimizeResult.Cancelled(row.SaleId,
                    "Yazarkasadaki belge iptal edilmiş; mali fiş kesilmedi, yazarkasa serbest. Satışı 'Mali Fiş Bekliyor'dan çözebilirsiniz.", null);
            }
            _log.LogInformation("İptal öncesi cihaz sorgusu: belge cihazda tamamlanmamış (listede yok / sonlanmış) → mevcut iptal yolu. saleId={SaleId} doc={Doc}",
                row.SaleId, row.DeviceDocumentId);
            return null;
        }
        // Any other status, such as FiscalRecoveryRequired, is treated as uncertain: nothing is
        // cancelled and FISCAL_OUTCOME_UNCERTAIN is returned. The message depends on whether
        // ErrorCode equals HuginRecoverOutOfWindowCode.
        _log.LogWarning("İptal öncesi cihaz sorgusu: sonuç BELİRSİZ → iptal edilmedi, satış 'Mali Fiş Bekliyor'da. saleId={SaleId} doc={Doc} durum={Status} code={Code}",
            row.SaleId, row.DeviceDocumentId, recovered.FiscalStatus, recovered.ErrorCode);
        return DeviceOptimizeResult.Failed(
            recovered.ErrorCode == HuginRecoverOutOfWindowCode
                ? "Bu satışın belgesi yazarkasanın son belgeler listesinde yok; yetkili kararı bekliyor (Mali Fiş Bekliyor). Yazarkasa serbest."
                : "Yazarkasadaki satışın sonucu okunamadı; kart çekilmiş olabilir. Cihazı kontrol edin, emin olmadan satışı iptal etmeyin. Satış 'Mali Fiş Bekliyor'da bekliyor; bağlantı düzelince tekrar deneyin.",
            "FISCAL_OUTCOME_UNCERTAIN");
    }

    /// <summary>
    /// Mali fişi kesilmiş satışı cihaz üzerinden iptal eder ve başarılı iptalin belge numarasını yerel mali
    /// işlem kaydına yazar.
    /// </summary>
    public async Task<FiscalCancelOutcome> CancelCompletedSaleOnDeviceAsync(string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Reads the newest completed transaction for the sale; its device transaction id and
        // fiscal reference identify the receipt to the device.
        var row = await conn.QuerySingleOrDefaultAsync<CompletedSaleRow>(new CommandDefinition(
            "SELECT device_transaction_id AS DeviceTxId, device_profile_id AS DeviceProfileId,\r\n       fiscal_reference AS FiscalReference, fiscal_receipt_no AS FiscalReceiptNo\r\n  FROM fiscal_transactions\r\n WHERE sale_id=@SaleId AND status='FiscalCompleted'\r\n ORDER BY started_at DESC LIMIT 1",
            new { SaleId = saleId }, cancellationToken: ct));
        // A missing row and a row without a device transaction id both return FISCAL_TX_NOT_FOUND.
        if (row?.DeviceTxId is null)
            return new FiscalCancelOutcome(false, null, "Bu satışın mali işlem kaydı bulunamadı; cihazdan iptal edilemez.", "FISCAL_TX_NOT_FOUND");
        var device = await ResolveDeviceExactAsync(conn, row.DeviceProfileId, ct);
        if (device is null)
            return new FiscalCancelOutcome(false, null, "Satışın mali cihaz profili bulunamadı (silinmiş ya da pasif).", "FISCAL_PROFILE_NOT_FOUND");
        // The capability is checked before the hold is taken, so an unsupported device is never
        // reserved.
        if (!device.Capabilities.HasFlag(FiscalDeviceCapabilities.CompletedSaleCancel))
            return new FiscalCancelOutcome(false, null, "Bu mali cihaz, mali fişi kesilmiş satışın cihaz üzerinden iptalini desteklemiyor.", "FISCAL_CANCEL_COMPLETED_NOT_SUPPORTED");
        // Same non-waiting exclusive hold as OptimizeDeviceAsync, kept until return.
        var deviceBusy = await _deviceActivity.TryAcquireExclusiveAsync(row.DeviceProfileId, TimeSpan.Zero, ct);
        if (deviceBusy is null)
            return new FiscalCancelOutcome(false, null, "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.", "FISCAL_DEVICE_BUSY");
        using var _ = deviceBusy.Hold();

        var result = await device.CancelCompletedSaleAsync(
            row.DeviceTxId, row.FiscalReference, ct);
        if (!result.IsSuccess)
        {
            // On failure, the code, the recovery flag and the masked detail are logged, and the
            // local record is left unchanged.
            _log.LogWarning("Cihazdan satış iptali başarısız. saleId={SaleId} kod={Code} kurtarma={Recovery} detay={Detail}",
                saleId, result.Error!.Code, result.Error.RequiresRecovery, result.Error.TechnicalDetailMasked);
            return new FiscalCancelOutcome(false, null, result.Error.UserMessage, result.Error.Code);
        }
        var cancelDocumentNo = result.Value?.CancelDocumentNo;
        // Stamps device_response_code with the cancel number, for example "0042" becomes
        // "CANCELLED:0042" and null becomes "CANCELLED:-". Status stays FiscalCompleted, and every
        // completed row for the sale is updated.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fiscal_transactions SET device_response_code=@Code WHERE sale_id=@SaleId AND status='FiscalCompleted'",
            new { Code = ("CANCELLED:" + (cancelDocumentNo ?? "-")), SaleId = saleId }, cancellationToken: ct));
        _log.LogInformation("Cihazdan satış iptali onaylandı. saleId={SaleId} durum={Status} iptalBelgeNo={CancelNo}",
            saleId, result.Value?.DocumentStatus, cancelDocumentNo);
        // Success carries the cancel document number, with no message or code.
        return new FiscalCancelOutcome(true, cancelDocumentNo, null, null);
    }
}
