/*
 * Issues a cash fiscal receipt on a fiscal device for the cash-collected part of a credit sale, or
 * closes the credit row without a receipt when the sale was cancelled, the credit was collected by
 * card, or the terminal has no device. IssueCreditCollectionReceiptAsync loads the
 * credit_fiscal_pending row joined with its sale and returns early for settled statuses. Otherwise
 * it works out the cash amount, resolves a device, takes an exclusive lock on it, re-reads the row
 * and marks it Uncertain before it drives the device through begin, items, discount, payment and
 * complete. CreditReceiptIssuedAsync and CreditReceiptFailedAsync record the result. row_version
 * and status serve as optimistic-concurrency checks across these steps.
 */
using System.Data;
using System.Linq;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// Veresiye tahsilat fişi. Fiş yalnız nakit tahsil edilen kısım için kesilir;
    /// tamamı kartla tahsil edildiyse ya da bu kasada mali cihaz yoksa veresiye
    /// mali fişsiz kapatılır (CardClosed / NotRequired).
    /// </summary>
    public async Task<CreditCollectionReceiptOutcome> IssueCreditCollectionReceiptAsync(
        string saleId,
        string cariId,
        string? terminalId,
        CancellationToken ct)
    {
        // One connection serves every query in the call, including those made after the device
        // lock is taken, and is disposed when the method returns.
        using var conn = _factory.Create();
        conn.Open();

        // Null when no pending row exists for this sale and cari pair, or when the inner join
        // finds no matching sale.
        var row = await LoadCreditRowAsync(conn, saleId, cariId, ct);
        if (row is null)
        {
            return new CreditCollectionReceiptOutcome(
                saleId, cariId, null, "NotFound", null, "Veresiye kaydı bulunamadı.", null);
        }

        // A row that is already Fiscalized returns its stored receipt number and never touches the
        // device, so repeating the call is harmless.
        if (row.Status == "Fiscalized")
        {
            return new CreditCollectionReceiptOutcome(
                saleId, cariId, row.DocumentNo, row.Status, row.FiscalReceiptNo, null, null);
        }

        // CardClosed, NotRequired and Invoiced are settled states; each returns its outcome and
        // leaves the row unchanged.
        if (row.Status == "CardClosed")
        {
            return new CreditCollectionReceiptOutcome(
                saleId, cariId, row.DocumentNo, row.Status, null, CardClosedMessage, null);
        }

        if (row.Status == "NotRequired")
        {
            return NoDeviceClosedOutcome(saleId, cariId, row.DocumentNo);
        }

        if (row.Status == "Invoiced")
        {
            return InvoicedOutcome(saleId, cariId, row.DocumentNo);
        }

        // Satış iptal edilmiş/iade edilmiş ise veresiye artık geçerli değil — fiş kesilmez.
        if (row.SaleStatus is not ("Completed" or "PartiallyRefunded") || row.Status == "Cancelled")
        {
            // Reached when the sale is no longer Completed or PartiallyRefunded, or when the row
            // is already Cancelled; either way the row is written as Cancelled.
            await SetCreditRowAsync(conn, row, "Cancelled", null, ct);
            return new CreditCollectionReceiptOutcome(
                saleId, cariId, row.DocumentNo, "Cancelled", null,
                "Satış iptal edilmiş; mali fiş kesilmez.", null);
        }

        // Tamamen tahsil edilmemiş veresiye için fiş kesilmez.
        if (row.Status == "Open")
        {
            // Nothing is written and the row stays Open. Example: a credit of 10000 with 6000
            // allocated reports a remaining 4000, formatted by Kurus.
            return new CreditCollectionReceiptOutcome(
                saleId, cariId, row.DocumentNo, "NotDue", null,
                "Bu satışın veresiyesi henüz tamamen tahsil edilmedi (kalan "
                + Kurus(row.CreditAmount - row.AllocatedAmount) + ").", null);
        }

        // Due veya Uncertain dışındaki durumlar için fiş kesilmez.
        if (row.Status is not ("Due" or "Uncertain"))
        {
            // Any status other than Due or Uncertain that reaches this point is refused with
            // CREDIT_RECEIPT_NOT_DUE.
            return new CreditCollectionReceiptOutcome(
                saleId, cariId, row.DocumentNo, row.Status, null,
                "Bu veresiye satırı için mali fiş kesilmez.",
                "CREDIT_RECEIPT_NOT_DUE");
        }

        // Fiş, borç tutarıyla sınırlı olarak nakit tahsil edilen tutar kadar kesilir.
        var allocatedAmount = row.CreditAmount;
        // allocatedAmount holds CreditAmount, so the cap is the full credit amount and not
        // AllocatedAmount. Example: credit 5000 with non-reversed NAKIT allocations of 3000 gives
        // 3000; cash allocations of 6000 are capped to 5000.
        var cashAmount = Math.Min(
            allocatedAmount,
            await conn.ExecuteScalarAsync<long>(
                new CommandDefinition(@$"SELECT {_dialect.AsLong("COALESCE(SUM(amount),0)")} FROM credit_fiscal_allocations
 WHERE sale_id=@SaleId AND cari_id=@CariId AND reversed=0 AND payment_method=@Nakit",
                    new { SaleId = saleId, CariId = cariId, Nakit = "NAKIT" },
                    cancellationToken: ct)));

        // Nakit tahsilat yoksa (tamamı kartla) fiş kesilmez; satır CardClosed olur.
        if (cashAmount <= 0 && row.Status == "Due")
        {
            // Applies only to Due rows. An Uncertain row with no cash goes on to the device path,
            // because an earlier attempt may already have reached the device.
            await SetCreditRowAsync(conn, row, "CardClosed", null, ct);
            _log.LogInformation(
                "Veresiye kartla tahsil edildi; ÖKC'ye gönderilmedi. " +
                "saleId={SaleId} cariId={CariId} tutar={Amount}",
                saleId, cariId, row.CreditAmount);
            return new CreditCollectionReceiptOutcome(
                saleId, cariId, row.DocumentNo, "CardClosed", null, CardClosedMessage, null);
        }

        // The row status is left as it is, so the same call can succeed once the integration is
        // enabled.
        if (!await IsIntegrationEnabledAsync(conn, row.TenantId, ct))
        {
            return new CreditCollectionReceiptOutcome(
                saleId, cariId, row.DocumentNo, row.Status, null,
                "Mali cihaz entegrasyonu kapalı; tahsilat fişi kesilmedi.",
                "FISCAL_INTEGRATION_DISABLED");
        }

        // Sale tenant and branch drive device resolution; the same tenant_id is later used for the
        // variant-naming setting.
        var sale = await conn.QuerySingleAsync<SaleRow>(new CommandDefinition(
            "SELECT id, tenant_id, branch_id, terminal_id, grand_total, total_discount, fiscal_status FROM sales WHERE id=@Id",
            new { Id = saleId },
            cancellationToken: ct));

        IFiscalDevice? device;
        string? profileId;
        // A row that has a device transaction id, and that is either Uncertain or holds an open
        // device document, must continue on the same profile's device. A different device could
        // not recover or finish that document.
        if (row.DeviceTxId is not null &&
            (row.Status == "Uncertain" || !string.IsNullOrWhiteSpace(row.DeviceDocumentId)))
        {
            // Önceki deneme cihaza gittiyse aynı profilin cihazıyla devam edilir;
            // cihaz çözümlenemiyorsa fişsiz kapatılmaz.
            profileId = row.DeviceProfileId;
            // If the device is not found, the row stays as it is and is not closed without a
            // receipt, because a receipt may already exist on the earlier device.
            device = await ResolveDeviceExactAsync(conn, profileId, ct);
            if (device is null)
            {
                return new CreditCollectionReceiptOutcome(
                    saleId, cariId, row.DocumentNo, row.Status, null,
                    "Önceki denemenin mali cihaz profili bulunamadı ya da pasif. " +
                    "Ayarlar ▸ Mali Cihaz'ı kontrol edin.",
                    "FISCAL_PROFILE_NOT_FOUND");
            }
        }
        else
        {
            // Resolves by tenant, branch and the requested terminal. Only NoFiscalDevice leads to
            // closing the row without a receipt.
            var resolution = await ResolveDeviceAsync(conn, sale.tenant_id, sale.branch_id, terminalId, null, ct);
            if (resolution.Kind == DeviceResolveKind.NoFiscalDevice)
            {
                // Bu kasada cihaz tanımlı değil → veresiye mali fişsiz kapanır (NotRequired).
                return await CloseCreditRowWithoutDeviceAsync(conn, row, ct);
            }
            // An ambiguous or unknown terminal is reported and does not close the row, because a
            // device may exist elsewhere.
            if (resolution.Kind is DeviceResolveKind.SelectedTerminalNotFound or DeviceResolveKind.Ambiguous
                || resolution.Device is null)
            {
                return new CreditCollectionReceiptOutcome(
                    saleId, cariId, row.DocumentNo, row.Status, null,
                    "Bu kasaya mali cihaz tanımlı değil; tahsilat fişi kesilemedi. " +
                    "Fişi mali cihazlı kasadan kesin.",
                    "FISCAL_NO_DEVICE_FOR_TERMINAL");
            }
            device = resolution.Device;
            profileId = resolution.ProfileId;
            LogSingleCardPreAddPilot(resolution);
        }

        // Enter is disposed when the method ends. The exclusive wait is bounded by SaleBusyWait
        // and gets CancellationToken.None, so the caller's token does not cut that wait short.
        using var deviceBusy = _deviceActivity.Enter(profileId);
        var exclusive = await _deviceActivity.TryAcquireExclusiveAsync(profileId, SaleBusyWait, CancellationToken.None);
        if (exclusive is null)
        {
            return new CreditCollectionReceiptOutcome(
                saleId, cariId, row.DocumentNo, row.Status, null,
                "Mali cihaz başka bir işlemde. Birkaç saniye sonra tekrar deneyin.",
                "FISCAL_DEVICE_BUSY");
        }
        // The exclusive hold lasts until the method returns, so it covers the whole device
        // sequence and the final database writes.
        using var _ = exclusive.Hold();
        // From here on the caller's token is not passed on, so cancellation cannot interrupt the
        // device sequence or its bookkeeping partway.
        var deviceCt = CancellationToken.None;

        // Kilit alınırken satır değiştiyse başka bir deneme araya girmiştir.
        // Önceki denemenin sonucu belirsizse yeni baskıdan önce cihaza sorulur.
        var current = await LoadCreditRowAsync(conn, saleId, cariId, deviceCt);
        // A second read under the lock catches an attempt that finished or started while this call
        // waited. The earlier snapshot is compared against it field by field.
        if (current is null || ChangedSince(row, current))
        {
            return ConcurrentAttemptOutcome(current ?? row);
        }
        // A stored BatteryLow condition skips recovery and leaves the open document in place so it
        // can be resumed below. Other Uncertain rows ask the device what happened to the earlier
        // transaction.
        if (row.Status == "Uncertain" && row.DeviceTxId is not null &&
            ConditionOf(device, StoredError(row.LastErrorCode)) != FiscalCondition.BatteryLow)
        {
            var recovered = await device.RecoverInterruptedTransactionAsync(
                row.DeviceTxId, row.DeviceDocumentId, deviceCt);
            // A failed query, or a state that is still unresolved, returns Uncertain and leaves
            // the row unchanged so no second receipt is printed.
            if (!recovered.IsSuccess || recovered.Value is null
                || recovered.Value.ResolvedState == FiscalSaleState.Uncertain)
            {
                return new CreditCollectionReceiptOutcome(
                    saleId, cariId, row.DocumentNo, "Uncertain", null,
                    "Yazarkasadaki önceki tahsilat fişinin sonucu okunamadı. Fiş kesilmiş " +
                    "olabilir; cihazı kontrol edip tekrar deneyin.",
                    recovered.Error?.Code ?? "FISCAL_OUTCOME_UNCERTAIN");
            }
            if (recovered.Value.ResolvedState == FiscalSaleState.ReceiptIssued)
            {
                // The earlier attempt did print a receipt, so it is recorded as Fiscalized and no
                // new printing takes place.
                return await CreditReceiptIssuedAsync(conn, row, profileId, recovered.Value.Receipt);
            }
            // NotStarted: hiçbir şey yazılmadı — yeni baskı yapılacak.
            row.DeviceDocumentId = null;
        }

        // Clearing DeviceDocumentId after a NotStarted recovery forces the fresh-transaction
        // branch below.
        string txId;
        string? resumeDocumentId = null;
        if (!string.IsNullOrWhiteSpace(row.DeviceDocumentId) && row.DeviceTxId is not null)
        {
            // Açık kalan belge aynı işlem kimliğiyle sürdürülür.
            txId = row.DeviceTxId;
            // Resuming reuses the stored transaction id and document, and the attempts counter is
            // not incremented.
            resumeDocumentId = row.DeviceDocumentId;
        }
        else
        {
            // Sums attempts over every pending row of the sale, across all cari ids. Example: a
            // total of 2 gives the id FCC{saleId}#3.
            var nextAttempt =
                await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    $"SELECT {_dialect.AsLong("COALESCE(SUM(attempts),0)")} FROM credit_fiscal_pending WHERE sale_id=@Id",
                    new { Id = saleId },
                    cancellationToken: ct));
            txId = $"FCC{saleId}#{nextAttempt + 1}";
        }

        // The row is marked Uncertain before any device call, so an interruption while printing
        // leaves a record that the next attempt must check first. The row_version and status guard
        // makes the write fail if another attempt changed the row after the re-read.
        var attempted = await conn.ExecuteAsync(
            @"UPDATE credit_fiscal_pending
   SET status='Uncertain', device_tx_id=@TxId, device_profile_id=@ProfileId, device_document_id=@ResumeDoc,
       attempts = attempts + CASE WHEN @Fresh = 1 THEN 1 ELSE 0 END,
       updated_at=@Now, row_version=row_version+1
 WHERE sale_id=@SaleId AND cari_id=@CariId AND row_version=@SeenVersion AND status=@SeenStatus",
            new
            {
                TxId = txId,
                ProfileId = profileId,
                Fresh = resumeDocumentId is null ? 1 : 0,
                ResumeDoc = resumeDocumentId,
                Now = _clock.GetUtcNow(),
                SaleId = saleId,
                CariId = cariId,
                SeenVersion = current.RowVersion,
                SeenStatus = current.Status
            },
            commandTimeout: null);
        // Zero rows updated means another attempt won the race; its row state is reported and the
        // device is not used.
        if (attempted == 0)
        {
            var raced = await LoadCreditRowAsync(conn, saleId, cariId, deviceCt);
            return ConcurrentAttemptOutcome(raced ?? current);
        }

        // Passing resumeDocumentId lets the device continue an open document instead of starting a
        // new one.
        var begin = await device.BeginFiscalSaleAsync(new BeginFiscalSaleRequest(
            saleId, txId, terminalId, "POS", null, resumeDocumentId), deviceCt);
        if (!begin.IsSuccess || begin.Value is null)
        {
            // With keepDocument false, the stored document id is cleared unless the error leaves
            // the row Uncertain.
            return await CreditReceiptFailedAsync(conn, row, device, begin.Error, keepDocument: false);
        }
        FiscalSaleHandle handle = begin.Value;

        // Stores the device document id at once so a later attempt can resume or recover this
        // document if the sequence stops partway.
        if (!string.IsNullOrWhiteSpace(handle.DeviceDocumentId))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE credit_fiscal_pending SET device_document_id=@Doc WHERE sale_id=@SaleId AND cari_id=@CariId",
                new { Doc = handle.DeviceDocumentId, SaleId = saleId, CariId = cariId },
                cancellationToken: deviceCt));
        }

        // Each line's quantity is reduced by its returned quantity, and lines left at zero or less
        // are dropped, so refunded goods are not printed.
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            @$"SELECT sl.line_no, sl.product_name,
       {_dialect.AsLong($"sl.quantity - {ReturnedQuantityLedger.Sql(_dialect, "sl.id")}")} AS quantity,
       sl.unit, sl.unit_price, sl.vat_rate_bp, sl.variant_name, sl.tax_mode
  FROM sale_lines sl WHERE sl.sale_id=@Id ORDER BY sl.line_no", new { Id = saleId },
            cancellationToken: deviceCt))).Where(l => l.quantity > 0).ToList();
        // Gross is the sum of device unit price times remaining quantity, each product rounded
        // half-up, in minor units.
        var gross = lines.Aggregate(
            MoneyMinor.Zero,
            (sum, l) => sum + MoneyMath.MultiplyByQuantity(
                new MoneyMinor(FiscalLinePricing.DeviceUnitPrice(l.unit_price, l.vat_rate_bp, l.tax_mode)),
                new QuantityScaled(l.quantity), RoundingMode.HalfUp));

        // Fiş toplamı nakit tutarına eşitlenir; aradaki fark toplam indirimle düşülür.
        var discount = gross.Minor - cashAmount;
        // The total discount brings the receipt total down to the cash amount. Example: gross
        // 12000 and cash 10000 give a discount of 2000. Gross 8000 against cash 10000 gives a
        // negative discount, and no remaining lines also fails.
        if (lines.Count == 0 || discount < 0)
        {
            // The document is already open on the device, so it is cancelled before the failure is
            // recorded; otherwise it would stay open.
            await device.CancelSaleAsync(handle, deviceCt);
            return await CreditReceiptFailedAsync(
                conn, row, device,
                new FiscalError(
                    FiscalErrorKind.InvalidInput,
                    "CREDIT_RECEIPT_AMOUNT_MISMATCH",
                    "Satışın kalan kalemleri tahsil edilen veresiye tutarını karşılamıyor; tahsilat fişi kurulamadı. Yöneticinize başvurun.",
                    $"gross={gross.Minor} cash={cashAmount} credit={row.CreditAmount} lines={lines.Count}"),
                keepDocument: false);
        }

        // The setting decides whether the printed name includes the variant name.
        var showVariant = await VariantLineNaming.IsEnabledAsync(conn, null, sale.tenant_id, deviceCt);
        foreach (var line in lines)
        {
            // Items keep their sale line numbers. If any item fails, the whole document is
            // cancelled and no partial receipt remains.
            var item = await device.AddItemAsync(handle, new FiscalItem(
                (int)line.line_no,
                showVariant ? VariantLineNaming.FiscalName(line.product_name, line.variant_name, 32) : line.product_name,
                new QuantityScaled(line.quantity),
                line.unit,
                new MoneyMinor(FiscalLinePricing.DeviceUnitPrice(line.unit_price, line.vat_rate_bp, line.tax_mode)),
                new VatRateBp((int)line.vat_rate_bp)), deviceCt);
            if (!item.IsSuccess)
            {
                await device.CancelSaleAsync(handle, deviceCt);
                return await CreditReceiptFailedAsync(conn, row, device, item.Error, keepDocument: false);
            }
        }

        // No discount call is made when gross already equals the cash amount.
        if (discount > 0)
        {
            var discountResult = await device.ApplyTotalDiscountAsync(handle, new MoneyMinor(discount), deviceCt);
            if (!discountResult.IsSuccess)
            {
                await device.CancelSaleAsync(handle, deviceCt);
                return await CreditReceiptFailedAsync(conn, row, device, discountResult.Error, keepDocument: false);
            }
        }

        // A single cash payment for exactly the cash amount settles the receipt. Card collections
        // are not printed here.
        var pay = await device.AddPaymentAsync(handle, new FiscalPayment(
            FiscalPaymentMethod.Cash, new MoneyMinor(cashAmount), null, CollectOnDevice: true), deviceCt);
        if (!pay.IsSuccess)
        {
            await device.CancelSaleAsync(handle, deviceCt);
            return await CreditReceiptFailedAsync(conn, row, device, pay.Error, keepDocument: false);
        }

        var complete = await device.CompleteSaleAsync(handle, deviceCt);
        if (complete.IsSuccess && complete.Value is not null)
        {
            // Completion succeeded, so the receipt is recorded using the profile the attempt ran
            // on.
            return await CreditReceiptIssuedAsync(conn, row, profileId, complete.Value);
        }
        // A failed completion passes keepDocument true, because items and payment are already on
        // the device. CreditReceiptFailedAsync decides whether the document id is actually kept.
        return await CreditReceiptFailedAsync(conn, row, device, complete.Error, keepDocument: true);
    }

    /// Mali cihaz tanımlı değil ve satırın cihaz deneme geçmişi yok (device_tx_id NULL,
    /// attempts=0): veresiye NotRequired (mali fişsiz) kapanır. Koşullu UPDATE ile
    /// geçiş tekildir; deneme geçmişi olan satır cihazlı kasaya yönlendirilir.
    private async Task<CreditCollectionReceiptOutcome> CloseCreditRowWithoutDeviceAsync(
        IDbConnection conn, CreditPendingRow row, CancellationToken ct)
    {
        // Only Due rows can close without a device. An Uncertain row is reported with
        // NO_FISCAL_DEVICE and left unchanged.
        if (row.Status != "Due")
        {
            return new CreditCollectionReceiptOutcome(
                row.SaleId, row.CariId, row.DocumentNo, row.Status, null,
                "Bu kasada mali cihaz tanımlı değil; tahsilat fişi kesilmedi.",
                "NO_FISCAL_DEVICE");
        }
        // A row with any device history might already hold a printed receipt, so it is sent to a
        // terminal that has a device.
        if (HasDeviceAttemptHistory(row))
        {
            return DeviceHistoryNeedsDeviceTerminalOutcome(row);
        }
        // The WHERE clause repeats the history check alongside row_version and status. An attempt
        // that starts after the read therefore blocks the close.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE credit_fiscal_pending
   SET status=@Status, last_error_code=@Code, last_error_message=@Message,
       updated_at=@Now, row_version=row_version+1
 WHERE sale_id=@SaleId AND cari_id=@CariId AND row_version=@SeenVersion AND status=@SeenStatus
   AND device_tx_id IS NULL AND attempts=0",
            new
            {
                Status = "NotRequired",
                Code = "NO_FISCAL_DEVICE",
                Message = NoDeviceClosedMessage,
                Now = _clock.GetUtcNow(),
                SaleId = row.SaleId,
                CariId = row.CariId,
                SeenVersion = row.RowVersion,
                SeenStatus = row.Status
            },
            cancellationToken: ct));
        // On a lost race the row is re-read, falling back to the stale copy if it is gone. A Due
        // row that now has history gets the device-terminal message; any other change gets the
        // concurrent-attempt outcome.
        if (n == 0)
        {
            var current = await LoadCreditRowAsync(conn, row.SaleId, row.CariId, ct) ?? row;
            return current.Status == "Due" && HasDeviceAttemptHistory(current)
                ? DeviceHistoryNeedsDeviceTerminalOutcome(current)
                : ConcurrentAttemptOutcome(current);
        }
        _log.LogInformation(
            "Veresiye tahsilatı mali fişsiz kapandı: bu kasada mali cihaz yok " +
            "(NO_FISCAL_DEVICE). saleId={SaleId} cariId={CariId} tutar={Amount}",
            row.SaleId, row.CariId, row.CreditAmount);
        return NoDeviceClosedOutcome(row.SaleId, row.CariId, row.DocumentNo);
    }

    /// <summary>
    /// History means a transaction id was recorded, or the attempts counter was incremented at
    /// least once.
    /// </summary>
    private static bool HasDeviceAttemptHistory(CreditPendingRow row) =>
        row.DeviceTxId is not null || row.Attempts > 0;

    private static CreditCollectionReceiptOutcome
        DeviceHistoryNeedsDeviceTerminalOutcome(CreditPendingRow row) =>
        new(row.SaleId, row.CariId, row.DocumentNo, row.Status, null,
            DeviceHistoryNeedsDeviceTerminalMessage,
            "NO_FISCAL_DEVICE");

    /// <summary>
    /// Shared by the NotRequired early return and by a successful close, so both report the same
    /// status, message and code.
    /// </summary>
    private static CreditCollectionReceiptOutcome NoDeviceClosedOutcome(
        string saleId, string cariId, string? documentNo) =>
        new(saleId, cariId, documentNo, "NotRequired", null,
            NoDeviceClosedMessage, "NO_FISCAL_DEVICE");

    private async Task<CreditCollectionReceiptOutcome> CreditReceiptIssuedAsync(
        IDbConnection conn,
        CreditPendingRow row,
        string profileId,
        FiscalReceipt? receipt)
    {
        // The update has no row_version guard and no cancellation token. It clears the open
        // document and the stored errors, and COALESCE keeps the existing profile when none is
        // given.
        try
        {
            await conn.ExecuteAsync(
                @"UPDATE credit_fiscal_pending
   SET status='Fiscalized', fiscal_receipt_no=@ReceiptNo, fiscal_reference=@Reference,
       device_profile_id=COALESCE(@ProfileId, device_profile_id), device_document_id=NULL,
       last_error_code=NULL, last_error_message=NULL,
       fiscalized_at=@Now, updated_at=@Now, row_version=row_version+1
 WHERE sale_id=@SaleId AND cari_id=@CariId",
                new
                {
                    ReceiptNo = receipt?.FiscalReceiptNo,
                    Reference = receipt?.FiscalReference,
                    ProfileId = profileId,
                    Now = _clock.GetUtcNow(),
                    SaleId = row.SaleId,
                    CariId = row.CariId
                });
        }
        catch (Exception ex)
        {
            // Fiş kesildi ama kayıt yazılamadı; satır 'Uncertain' kalır, sonraki
            // denemede önce cihaza sorulur.
            _log.LogCritical(ex,
                "Veresiye tahsilat fişi KESİLDİ ama kaydı yazılamadı; satır 'Uncertain' " +
                "kaldı, sonraki deneme cihaza soracak. saleId={SaleId} cariId={CariId} " +
                "fiş={ReceiptNo}", row.SaleId, row.CariId, receipt?.FiscalReceiptNo);
        }
        _log.LogInformation(
            "Veresiye tahsilat fişi kesildi. saleId={SaleId} cariId={CariId} " +
            "tutar={Amount} fiş={ReceiptNo}",
            row.SaleId, row.CariId, row.CreditAmount, receipt?.FiscalReceiptNo);
        // Returns Fiscalized even when the database write failed, because the receipt exists on
        // the device.
        return new CreditCollectionReceiptOutcome(
            row.SaleId, row.CariId, row.DocumentNo, "Fiscalized", receipt?.FiscalReceiptNo, null, null);
    }

    private async Task<CreditCollectionReceiptOutcome> CreditReceiptFailedAsync(
        IDbConnection conn,
        CreditPendingRow row,
        IFiscalDevice device,
        FiscalError error,
        bool keepDocument)
    {
        // The document is kept only for a caller that allows it and a busy, paper-out or
        // battery-low condition. Example: completion fails with PaperOut and needs no recovery,
        // giving status Due, the document kept and the paper message.
        var cond = ConditionOf(device, error);
        // Açık belge yalnız cihaz meşgulken ya da kağıt/pil bittiğinde korunur;
        // sonraki denemede aynı fiş tamamlanır.
        var resumable = keepDocument &&
            (error.Kind == FiscalErrorKind.Busy || cond is FiscalCondition.PaperOut or FiscalCondition.BatteryLow);
        // An error that needs recovery or could not be mapped means a receipt may have been
        // printed, so the row becomes Uncertain rather than Due.
        var status = error.RequiresRecovery || error.Unmapped
            ? "Uncertain"
            : "Due";
        // The update has no version guard. An Uncertain row always keeps its document id so that
        // recovery can query it.
        await conn.ExecuteAsync(
            @"UPDATE credit_fiscal_pending
   SET status=@Status, last_error_code=@Code, last_error_message=@Message,
       device_document_id = CASE WHEN @KeepDoc = 1 THEN device_document_id ELSE NULL END,
       updated_at=@Now, row_version=row_version+1
 WHERE sale_id=@SaleId AND cari_id=@CariId",
            new
            {
                Status = status,
                Code = error.Code,
                Message = error.UserMessage,
                KeepDoc = resumable || status == "Uncertain" ? 1 : 0,
                Now = _clock.GetUtcNow(),
                SaleId = row.SaleId,
                CariId = row.CariId
            });
        _log.LogWarning(
            "Veresiye tahsilat fişi kesilemedi. saleId={SaleId} cariId={CariId} " +
            "durum={Status} kind={Kind} code={Code} detail={Detail}",
            row.SaleId, row.CariId, status, error.Kind, error.Code, error.TechnicalDetailMasked);
        // The Uncertain message takes precedence, then the battery or paper message for a
        // resumable document, then the device's own user message.
        var message = status == "Uncertain"
            ? "Yazarkasadaki tahsilat fişinin sonucu belirsiz; fiş kesilmiş olabilir. " +
              "Tekrar denediğinizde önce cihaza sorulur."
            : resumable
                ? FiscalSaleFlow.IsBatteryCode(error.Code)
                    ? "Yazarkasa şarj/pil bitti bildirdi; şarj edip tahsilat fişini tekrar " +
                      "deneyin; aynı fiş tamamlanır."
                    : "Yazarkasa kağıt bitti bildirdi. Kağıt varsa yazıcı kapağını ve " +
                      "kağıt sensörünü kontrol edip tahsilat fişini tekrar deneyin; kağıt " +
                      "yoksa takın. Aynı fiş tamamlanır."
                : error.UserMessage;
        return new CreditCollectionReceiptOutcome(
            row.SaleId, row.CariId, row.DocumentNo, status, null, message, error.Code);
    }

    /// <summary>
    /// Joins sales for SaleStatus and DocumentNo, so a pending row whose sale is missing loads as
    /// null.
    /// </summary>
    private static Task<CreditPendingRow?> LoadCreditRowAsync(
        IDbConnection conn, string saleId, string cariId, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<CreditPendingRow>(
            new CommandDefinition(
                @"SELECT p.sale_id AS SaleId, p.cari_id AS CariId, p.tenant_id AS TenantId, p.branch_id AS BranchId,
       p.credit_amount AS CreditAmount, p.allocated_amount AS AllocatedAmount, p.status AS Status,
       p.attempts AS Attempts, p.device_profile_id AS DeviceProfileId, p.device_tx_id AS DeviceTxId,
       p.device_document_id AS DeviceDocumentId, p.last_error_code AS LastErrorCode,
       p.fiscal_receipt_no AS FiscalReceiptNo, p.row_version AS RowVersion,
       s.status AS SaleStatus, s.document_no AS DocumentNo
  FROM credit_fiscal_pending p
  JOIN sales s ON s.id = p.sale_id
 WHERE p.sale_id=@SaleId AND p.cari_id=@CariId",
                new { SaleId = saleId, CariId = cariId },
                cancellationToken: ct));

    /// <summary>
    /// Any write that bumps row_version counts as a change, and the field comparisons also catch
    /// edits made without one, such as the document id update done after begin.
    /// </summary>
    private static bool ChangedSince(CreditPendingRow seen, CreditPendingRow current) =>
        current.RowVersion != seen.RowVersion
        || current.Status != seen.Status
        || current.CreditAmount != seen.CreditAmount
        || current.DeviceTxId != seen.DeviceTxId
        || current.DeviceDocumentId != seen.DeviceDocumentId
        || current.SaleStatus != seen.SaleStatus;
}
