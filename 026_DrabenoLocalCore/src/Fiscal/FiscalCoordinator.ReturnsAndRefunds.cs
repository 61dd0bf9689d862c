/*
 * Handles the fiscal work that follows a sale: checking whether a completed sale can be cancelled
 * on its device, printing a fiscal return document for returned lines, refunding card payments
 * through the fiscal device, and settling an interrupted device transaction. Each public path
 * opens its own connection, finds the device from a fiscal_transactions row or from terminal
 * resolution, and takes an exclusive device lock with no wait before calling the driver. Driver
 * failures and exceptions from the device call become outcome statuses with manual-action messages
 * and are not thrown. RecoverAsync reads the device's view of a transaction and writes the
 * matching status locally. CompleteAfterReceiptAsync records a printed receipt and reports success
 * even if recording fails.
 */
using System.Collections.Concurrent;
using System.Data;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Drabeno.Primitives;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// Returns true only when four checks pass: the newest FiscalCompleted transaction for the sale
    /// has a device transaction id, its profile resolves to a device, that device advertises basic
    /// cancel, and the driver class itself implements the cancel method.
    /// </summary>
    public async Task<bool> CanCancelCompletedSaleOnDeviceAsync(string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // ORDER BY started_at DESC LIMIT 1 picks the newest completed attempt. A sale with no
        // completed row yields null, so the method returns false.
        var row = await conn.QuerySingleOrDefaultAsync<CompletedSaleRow>(new CommandDefinition(
            """
            SELECT device_transaction_id AS DeviceTxId, device_profile_id AS DeviceProfileId,
                   fiscal_reference AS FiscalReference, fiscal_receipt_no AS FiscalReceiptNo
              FROM fiscal_transactions
             WHERE sale_id=@SaleId AND status='FiscalCompleted'
             ORDER BY started_at DESC LIMIT 1
            """, new { SaleId = saleId }, cancellationToken: ct));
        if (row?.DeviceTxId is null)
        {
            return false;
        }

        // Uses the profile stored on the transaction row rather than the caller's terminal, so the
        // check applies to the device recorded for that sale.
        var device = await ResolveDeviceExactAsync(conn, row.DeviceProfileId, ct);
        if (device is null || !device.Capabilities.HasFlag(FiscalDeviceCapabilities.SupportsBasicCancel))
        {
            return false;
        }

        // Sürücü iptali gerçekten kendisi uygulamalı; arayüzün varsayılan gövdesi sayılmaz.
        var map = device.GetType().GetInterfaceMap(typeof(IFiscalDevice));
        // FindIndex gives -1 when no interface method has that name, which makes the result false.
        // If the target method is declared on IFiscalDevice itself, the driver is only inheriting
        // the default interface body, and that also counts as unsupported.
        var index = Array.FindIndex(map.InterfaceMethods, m => m.Name == "CancelCompletedSaleAsync");
        return index >= 0 && map.TargetMethods[index].DeclaringType != typeof(IFiscalDevice);
    }

    /// <summary>
    /// Tamamlanmış bir satışın iade edilen satırları için cihazda mali iade belgesi keser.
    /// </summary>
    public async Task<FiscalReturnOutcome> ReturnOnDeviceAsync(
        string tenantId, string saleId, IReadOnlyList<FiscalReturnLine> returnedLines, string refundMethod,
        CancellationToken ct)
    {
        // An empty return list exits before any connection is opened.
        if (returnedLines.Count == 0)
        {
            return FiscalReturnOutcome.NotApplicable;
        }

        using var conn = _factory.Create();
        conn.Open();
        if (!await IsIntegrationEnabledAsync(conn, tenantId, ct))
        {
            return FiscalReturnOutcome.NotApplicable;
        }

        // Same newest-completed-row query as in CanCancelCompletedSaleOnDeviceAsync. It gives the
        // original receipt number, the device transaction id and the profile that the return
        // document must refer to.
        var tx = await conn.QuerySingleOrDefaultAsync<CompletedSaleRow>(new CommandDefinition(
            """
            SELECT device_transaction_id AS DeviceTxId, device_profile_id AS DeviceProfileId,
                   fiscal_reference AS FiscalReference, fiscal_receipt_no AS FiscalReceiptNo
              FROM fiscal_transactions
             WHERE sale_id=@SaleId AND status='FiscalCompleted'
             ORDER BY started_at DESC LIMIT 1
            """, new { SaleId = saleId }, cancellationToken: ct));
        if (tx?.DeviceProfileId is null)
        {
            // Fiş bu sistem-dışı bir cihazda kesildiyse iade de oradan bilinçli olarak yapılabilir.
            // Onu otomatik tercih etmiyoruz.
            return FiscalReturnOutcome.NotApplicable;
        }
        var device = await ResolveDeviceExactAsync(conn, tx.DeviceProfileId, ct);
        // A device without original-document return support gives NotApplicable rather than a
        // warning, so the caller is not blocked.
        if (device is null || !device.Capabilities.HasFlag(FiscalDeviceCapabilities.SupportsOriginalDocumentReturn))
        {
            return FiscalReturnOutcome.NotApplicable;
        }

        var lines = new List<FiscalItem>(returnedLines.Count);
        var lineNo = 1;
        foreach (var line in returnedLines)
        {
            lines.Add(new FiscalItem(
                lineNo++, line.ProductName, new QuantityScaled(line.QuantityScaled),
                line.Unit, new MoneyMinor(line.UnitPriceMinor), new VatRateBp(line.VatRateBp)));
        }

        // The refund total is the sum of each line's RefundAmountMinor, not quantity times unit
        // price. For example, lines refunding 1500 and 250 give a single payment of 1750.
        var refundTotal = returnedLines.Sum(l => l.RefundAmountMinor);
        // Card is chosen only when refundMethod equals "CARD" ignoring case. Null or any other
        // value falls to Cash.
        var payments = new[] { new FiscalPayment(
            string.Equals(refundMethod, "CARD", StringComparison.OrdinalIgnoreCase) ? FiscalPaymentMethod.Card : FiscalPaymentMethod.Cash,
            new MoneyMinor(refundTotal), null, true) };

        // The request reference is "FRT" plus the sale id, so every return for the same sale
        // carries the same reference.
        var request = new RefundRequest(
            saleId, tx.FiscalReceiptNo, "FRT" + saleId, lines, payments, OriginalDeviceTransactionId: tx.DeviceTxId);

        // A wait of TimeSpan.Zero means a device busy with another operation returns Blocked at
        // once instead of queuing. The lock is taken only after all database reads and the request
        // are ready.
        var _deviceBusy = await _deviceActivity.TryAcquireExclusiveAsync(tx.DeviceProfileId, TimeSpan.Zero, ct);
        if (_deviceBusy is null)
        {
            return new FiscalReturnOutcome(FiscalReturnStatus.Blocked, null,
                "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.");
        }
        // The hold lasts until the method returns, so it covers the driver call and the result
        // handling.
        using var _deviceBusyHold = _deviceBusy.Hold();

        FiscalResult<FiscalReceipt> result;
        try
        {
            result = await device.RefundSaleAsync(request, ct);
        }
        catch (Exception ex)
        {
            // An exception from the driver is logged and turned into WarnAndProceed, so the caller
            // carries on and the user is told to do the return manually.
            _log.LogError(ex, "Mali iade cihaz çağrısı beklenmedik hata. saleId={SaleId}", saleId);
            return new FiscalReturnOutcome(FiscalReturnStatus.WarnAndProceed, null,
                "Mali iade belgesi kesilemedi (cihaza ulaşılamadı); iadeyi cihazdan elle yapın.");
        }

        if (result.IsSuccess)
        {
            _log.LogInformation("Mali iade belgesi kesildi. saleId={SaleId} belge={ReceiptNo}", saleId, result.Value?.FiscalReceiptNo);
            return new FiscalReturnOutcome(FiscalReturnStatus.Returned, result.Value?.FiscalReceiptNo, null);
        }

        var error = result.Error;
        // Blocked only for a mapped DeviceUnavailable error whose code is not that one excluded
        // code. Every other failure, including an unmapped DeviceUnavailable, becomes
        // WarnAndProceed with the driver's user message.
        var blocked = error.Kind == FiscalErrorKind.DeviceUnavailable &&
                      error.Code != "PAVO_161_RETURN_APP_MISSING" && !error.Unmapped;
        _log.LogWarning("Mali iade belgesi kesilemedi. saleId={SaleId} kod={Code} bloke={Blocked} detay={Detail}",
            saleId, error.Code, blocked, error.TechnicalDetailMasked);
        return new FiscalReturnOutcome(
            blocked ? FiscalReturnStatus.Blocked : FiscalReturnStatus.WarnAndProceed, null, error.UserMessage);
    }

    /// <summary>
    /// Kart ödemelerinin iadesini mali cihaz üzerinden yapar; cihaz çözülemezse elle iade
    /// uyarısı döner.
    /// </summary>
    public async Task<CardRefundOutcome> RefundCardsAsync(
        string tenantId, string branchId, string terminalId, string originalSaleId, string originalReceiptNo,
        IReadOnlyList<CardRefundDetail> cardRefunds, CancellationToken ct)
    {
        // An empty refund list exits before any database or device work.
        if (cardRefunds.Count == 0)
        {
            return new CardRefundOutcome(CardRefundStatus.SkippedNoAction, null, null);
        }

        using var conn = _factory.Create();
        conn.Open();
        if (!await IsIntegrationEnabledAsync(conn, tenantId, ct))
        {
            return new CardRefundOutcome(CardRefundStatus.SkippedIntegrationDisabled, null, null);
        }

        // Resolves the device from the given tenant, branch and terminal. Any result other than
        // Resolved with a profile id gives SkippedNoDevice and a manual-refund message.
        var resolution = await ResolveDeviceAsync(conn, tenantId, branchId, terminalId,
            null, ct, null);
        if (resolution.Kind != DeviceResolveKind.Resolved || resolution.ProfileId is null)
        {
            _log.LogWarning(
                "Kart iadesi cihazsız kaydedilecek: fişi kesen kasada cihaz profili çözülemedi. saleId={SaleId} terminalId={TerminalId} kind={Kind}",
                originalSaleId, terminalId, resolution.Kind);
            return new CardRefundOutcome(CardRefundStatus.SkippedNoDevice,
                "Kart iadesi cihazdan yapılamadı (fişi kesen kasada mali cihaz tanımlı değil); elle iade edin.", null);
        }
        var device = resolution.Device;

        // A busy device is reported as DeviceDeclined, since the outcome type has no separate busy
        // status.
        var _deviceBusy = await _deviceActivity.TryAcquireExclusiveAsync(resolution.ProfileId, TimeSpan.Zero, ct);
        if (_deviceBusy is null)
        {
            return new CardRefundOutcome(CardRefundStatus.DeviceDeclined,
                "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.", null);
        }
        using var _deviceBusyHold = _deviceBusy.Hold();

        // Cihazda basımı başlamamış, tahsilatı olmayan ve cihazın o an işlemediği askıda bir
        // belge varsa (başka bir bekleyen satışa ait değilse) iade öncesi iptal edilir.
        var stuckDoc = default(ActiveFiscalDocument);
        {
            // If the active-document read fails, stuckDoc stays null and the cleanup is skipped.
            // The refund still goes ahead.
            var activeRes = await device.GetActiveDocumentAsync(ct);
            if (activeRes.IsSuccess)
            {
                stuckDoc = activeRes.Value;
            }
            // A document counts as dirty only if printing has not started, no EFT or cash has been
            // collected, and the device is not processing it. Anything else is left untouched.
            var dirty = activeRes.IsSuccess
                && stuckDoc is not null
                && !stuckDoc.PrintStarted
                && stuckDoc.CollectedEft.Count == 0
                && !stuckDoc.HasCollectedCash
                && !stuckDoc.DeviceProcessing;
            if (dirty)
            {
                // A dirty document that belongs to another pending sale is left in place, so
                // cleanup never cancels someone else's sale in progress.
                var foreignPending = await IsForeignPendingSaleAsync(conn, device, stuckDoc, ct);
                if (!foreignPending)
                {
                    // On a successful cancel, the local owner row, if one is found, is marked
                    // cancelled with the cancel document number. A failed cancel is only logged,
                    // and the refund is still attempted.
                    var cancelRes = await device.CancelActiveDocumentAsync(ct);
                    if (cancelRes.IsSuccess)
                    {
                        var clearedNo = cancelRes.Value?.CancelDocumentNo;
                        var stuckOwner = await FindOpenDocumentOwnerAsync(conn, stuckDoc, ct);
                        if (stuckOwner is not null)
                        {
                            await MarkDeviceDocumentCancelledAsync(conn, stuckOwner, clearedNo, ct);
                        }
                        _log.LogInformation("Kart iadesi öncesi cihazdaki basılmamış belge iptal edildi. doc={Doc} saleId={SaleId} iptalBelgeNo={CancelNo}", stuckDoc.DocumentId, stuckOwner?.SaleId, clearedNo);
                    }
                    else
                    {
                        _log.LogWarning("Kart iadesi öncesi takılı belge temizlenemedi. doc={Doc} code={Code}", stuckDoc.DocumentId, cancelRes.Error?.Code);
                    }
                }
            }
        }

        // The request has no items or payments; the card refunds travel as their own argument. The
        // reference is "FRF" plus the original sale id, which keeps it distinct from the "FRT"
        // return reference.
        var request = new RefundRequest(
            originalSaleId, originalReceiptNo, "FRF" + originalSaleId,
            Array.Empty<FiscalItem>(), Array.Empty<FiscalPayment>(), cardRefunds);

        FiscalResult<FiscalReceipt> result;
        try { result = await device.RefundSaleAsync(request, ct); }
        catch (Exception ex)
        {
            _log.LogError(ex, "Kart iadesi cihaz çağrısı beklenmedik hata. saleId={SaleId}", originalSaleId);
            return new CardRefundOutcome(CardRefundStatus.DeviceUnreachable, "Kart iadesi cihazdan yapılamadı; elle iade edin.", null);
        }

        if (result.IsSuccess)
        {
            // The device's FiscalReference is preferred as the returned reference. The receipt
            // number is used only when FiscalReference is null.
            return new CardRefundOutcome(CardRefundStatus.Refunded, null, result.Value?.FiscalReference ?? result.Value?.FiscalReceiptNo);
        }

        var kind = result.Error.Kind;
        _log.LogWarning("Kart iadesi cihazdan yapılamadı. saleId={SaleId} kind={Kind} code={Code} detail={Detail}",
            originalSaleId, kind, result.Error.Code, result.Error.TechnicalDetailMasked);
        // These five error kinds give DeviceDeclined with the driver's own message. Every other
        // kind gives DeviceUnreachable with a generic manual-refund message.
        var declined = kind is FiscalErrorKind.DeviceError or FiscalErrorKind.VatRejected
            or FiscalErrorKind.UserCancelled or FiscalErrorKind.Conflict or FiscalErrorKind.CriticalPrinter;
        return declined
            ? new CardRefundOutcome(CardRefundStatus.DeviceDeclined, result.Error.UserMessage, null)
            : new CardRefundOutcome(CardRefundStatus.DeviceUnreachable, "Kart iadesi cihazdan yapılamadı; elle iade edin.", null);
    }

    /// <summary>
    /// Yarıda kalan bir mali işlemin sonucunu cihazdan okur ve yerel kayıtları buna göre
    /// günceller. Sonuç belirsizse satış otomatik geri alınmaz.
    /// </summary>
    private async Task<FiscalOutcome> RecoverAsync(
        string saleId, string deviceTxId, IFiscalDevice device, CancellationToken ct,
        FiscalError? trigger = null, bool quietUncertain = false, bool trackCardOutcome = true)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Both lookups use the device transaction id. requestId is null when no local row exists,
        // and that is handled after the device has been asked.
        var requestId = await conn.ExecuteScalarAsync<string>(
            "SELECT id FROM fiscal_transactions WHERE device_transaction_id=@Tx", new { Tx = deviceTxId });
        var deviceDocumentId = await conn.ExecuteScalarAsync<string>(
            "SELECT device_document_id FROM fiscal_transactions WHERE device_transaction_id=@Tx", new { Tx = deviceTxId });
        var recovery = await device.RecoverInterruptedTransactionAsync(deviceTxId, deviceDocumentId, ct);
        if (!recovery.IsSuccess || recovery.Value is null)
        {
            // If recovery fails, the sale always moves to FiscalRecoveryRequired. The transaction
            // row is updated too only when a row exists and the error carries the out-of-window
            // code.
            await SetSaleFiscalStatusAsync(conn, saleId, "FiscalRecoveryRequired", ct, recovery.Error, null);
            var outOfWindow = recovery.Error?.Code == HuginRecoverOutOfWindowCode;
            if (requestId is not null && outOfWindow)
            {
                await conn.ExecuteAsync(
                    """
                    UPDATE fiscal_transactions
                       SET status='FiscalRecoveryRequired', device_response_code=@Code, error_message_masked=@Detail
                     WHERE id=@Id
                    """,
                    new { Id = requestId, Code = HuginRecoverOutOfWindowCode, Detail = recovery.Error!.TechnicalDetailMasked });
            }
            // The triggering error, when given, takes precedence over the recovery error for the
            // returned code and condition.
            var error = trigger ?? recovery.Error;
            return new FiscalOutcome("FiscalRecoveryRequired", null,
                outOfWindow
                    ? recovery.Error!.UserMessage
                    : "Yazarkasadaki işlemin sonucu okunamadı. Bağlantıyı kontrol edip “Cihazdaki İşlemi Kontrol Et”e tekrar basın; kart çekilmiş olabilir, emin olmadan iptal etmeyin.",
                false, false, error?.Code, null, false, ConditionOf(device, error));
        }

        var outcome = recovery.Value;
        // The device answered, but with no local row the result cannot be recorded, so the sale is
        // parked in FiscalRecoveryRequired whatever the device reported.
        if (requestId is null)
        {
            _log.LogError("Kurtarma: fiscal_transactions kaydı yok. saleId={SaleId} deviceTx={DeviceTx} cihazDurumu={State}",
                saleId, deviceTxId, outcome.ResolvedState);
            await SetSaleFiscalStatusAsync(conn, saleId, "FiscalRecoveryRequired", ct, null, null);
            return new FiscalOutcome("FiscalRecoveryRequired", null, "Mali işlem kaydı bulunamadı.",
                false, false, trigger?.Code, null, false, ConditionOf(device, trigger));
        }

        if (outcome.ResolvedState == FiscalSaleState.Completed)
        {
            // A completed state with a receipt follows the normal receipt-recording path, so
            // nothing is printed again. Card success is noted only when trackCardOutcome is set.
            if (outcome.Receipt is not null)
            {
                _log.LogInformation("Kurtarma başarılı: cihazda fiş zaten kesilmiş, tekrar kesilmedi. saleId={SaleId}", saleId);
                var recovered = await CompleteAfterReceiptAsync(conn, requestId, saleId, outcome.Receipt, null, null, device);
                if (trackCardOutcome) await NoteRecoveredCardSuccessAsync(conn, requestId, saleId, device);
                return recovered;
            }

            _log.LogInformation("Kurtarma: cihaz belgeyi SUCCESS (fiş no'suz) bildirdi → FiscalCompleted. saleId={SaleId}", saleId);
            // Without a receipt number, the row and the sale are set to FiscalCompleted in one
            // database transaction. On failure it rolls back and rethrows to TryPostReceiptAsync.
            await TryPostReceiptAsync(saleId, "mali sonucun kaydı (fiş no'suz)", async none =>
            {
                using var tx = conn.BeginTransaction();
                try
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE fiscal_transactions SET status='FiscalCompleted', finished_at=@Now, device_response_code='OK' WHERE id=@Id",
                        new { Id = requestId, Now = _clock.GetUtcNow() }, tx, cancellationToken: none));
                    await SetSaleFiscalStatusAsync(conn, tx, saleId, "FiscalCompleted", none, null, null);
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            });
            await MarkExternalCardRecordedAsCashAfterReceiptAsync(conn, saleId, device);
            if (trackCardOutcome) await NoteRecoveredCardSuccessAsync(conn, requestId, saleId, device);
            return new FiscalOutcome("FiscalCompleted", null, null, false, false, null, null, false, default);
        }

        // The failure update targets every row of the sale that holds a device document id, plus
        // this request's own row even if it has none. It clears their document ids.
        var ownRowWithoutDocument = requestId;
        // Of the failed outcomes, only this Cancelled branch sets true in the eighth argument,
        // together with the DefiniteRejection class.
        if (outcome.ResolvedState == FiscalSaleState.Cancelled)
        {
            await SetSaleFiscalStatusAsync(conn, saleId, "FiscalFailed", ct, null, null);
            await conn.ExecuteAsync(
                "UPDATE fiscal_transactions SET status='FiscalFailed', finished_at=@Now, device_document_id=NULL WHERE sale_id=@Sid AND (device_document_id IS NOT NULL OR id=@OwnRow)",
                new { Sid = saleId, Now = _clock.GetUtcNow(), OwnRow = ownRowWithoutDocument });
            _log.LogInformation("Kurtarma: cihaz belgeyi CANCELLED bildirdi → yerel satış otomatik geri alınacak. saleId={SaleId}", saleId);
            return new FiscalOutcome("FiscalFailed", null, outcome.Explanation, false, false, null, "DefiniteRejection", true, default);
        }

        // Uncertain leaves the sale in FiscalRecoveryRequired with no rollback. quietUncertain
        // only lowers the log level to Debug.
        if (outcome.ResolvedState == FiscalSaleState.Uncertain)
        {
            await SetSaleFiscalStatusAsync(conn, saleId, "FiscalRecoveryRequired", ct, null, null);
            await conn.ExecuteAsync(
                "UPDATE fiscal_transactions SET status='FiscalRecoveryRequired' WHERE id=@Id",
                new { Id = requestId });
            _log.Log(quietUncertain ? LogLevel.Debug : LogLevel.Warning,
                "Kurtarma: sonuç BELİRSİZ, satış 'Mali Fiş Bekliyor'da bırakıldı (otomatik geri alma YOK). saleId={SaleId} açıklama={Explanation}",
                saleId, outcome.Explanation);
            return new FiscalOutcome("FiscalRecoveryRequired", null, outcome.Explanation, false, false,
                "FISCAL_OUTCOME_UNCERTAIN", "UnknownRejection", false, default);
        }

        // Any other resolved state is treated like a failure. Unlike Cancelled, it carries the
        // trigger code and condition and gives no rejection class.
        await SetSaleFiscalStatusAsync(conn, saleId, "FiscalFailed", ct, null, null);
        await conn.ExecuteAsync(
            "UPDATE fiscal_transactions SET status='FiscalFailed', finished_at=@Now, device_document_id=NULL WHERE sale_id=@Sid AND (device_document_id IS NOT NULL OR id=@OwnRow)",
            new { Sid = saleId, Now = _clock.GetUtcNow(), OwnRow = ownRowWithoutDocument });
        return new FiscalOutcome("FiscalFailed", null, "Mali fiş kesilemedi. Satış kaydedildi ancak mali işlem tamamlanmadı.",
            false, false, trigger?.Code, null, false, ConditionOf(device, trigger));
    }

    /// <summary>
    /// Cihazın kestiği fişin sonucunu kaydeder. Kayıt yazılamasa bile çağırana başarı döner;
    /// satır mutabakatla cihaz gerçeğine göre kapanır.
    /// </summary>
    private async Task<FiscalOutcome> CompleteAfterReceiptAsync(
        IDbConnection conn, string requestId, string saleId, FiscalReceipt receipt,
        List<PaymentRow>? payments, IReadOnlyList<CardPaymentRef>? cardRefs, IFiscalDevice device)
    {
        // The first attempt uses the caller's connection. If it is not recorded, a second attempt
        // opens a fresh connection, in case the first connection is the problem.
        var recorded = await TryPostReceiptAsync(saleId, "mali sonucun kaydı",
            none => SucceedAsync(conn, requestId, saleId, receipt, none));
        if (!recorded)
        {
            recorded = await TryPostReceiptAsync(saleId, "mali sonucun kaydı (taze bağlantı)", async none =>
            {
                using var repair = _factory.Create();
                repair.Open();
                await SucceedAsync(repair, requestId, saleId, receipt, none);
            });
        }
        // Success is still returned when both attempts fail, because reporting failure after a
        // printed receipt could lead to a second receipt or a wrong rollback.
        if (!recorded)
        {
            _log.LogCritical(
                "MALİ FİŞ KESİLDİ ama sonucu veritabanına YAZILAMADI. Satış 'FiscalProcessing' kalır; mutabakat cihaz gerçeğine göre kapatacak. Çağırana BAŞARILI dönülüyor (aksi hâlde çift fiş / haksız geri alma olurdu). saleId={SaleId} fişNo={ReceiptNo} işlem={RequestId}",
                saleId, receipt.FiscalReceiptNo, requestId);
        }

        // Card bank references are saved only when payments are passed. The recovery path passes
        // null, so it skips this step.
        if (payments is not null)
        {
            await TryPostReceiptAsync(saleId, "kart banka referansları",
                none => PersistCardRefsAsync(conn, payments, cardRefs, none));
        }

        await MarkExternalCardRecordedAsCashAfterReceiptAsync(conn, saleId, device);
        // The last argument flags whether the driver key belongs to a mock device model.
        return new FiscalOutcome("FiscalCompleted", receipt.FiscalReceiptNo, null, false, false, null, null, false,
            default, MockFiscalReceipt.IsMockDeviceModel(device.DriverKey));
    }
}
