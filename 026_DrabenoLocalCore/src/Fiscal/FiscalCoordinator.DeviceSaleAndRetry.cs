/*
 * Drives one fiscal sale on a device and decides how a retry of a sale's fiscal receipt should go.
 * RunDeviceSaleCoreAsync sends the lines, one total discount, the payments and the completion, in
 * that order. It routes each failure to FailAsync, to a document cancel or to recovery.
 * RetryFiscalAsync checks stored sale and transaction state, and the device where it can, so that
 * a new sale is only started when no earlier attempt can be resumed, recovered or settled. Device
 * access during a retry is taken through an exclusive lease with zero wait, so a busy device gives
 * a busy outcome instead of a queued call. The card streak counter (_cardStreak) is fed from here
 * only for recovered successes.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Sales;
using Dapper;
using Drabeno.Primitives;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// The order of checks matters: a completed status always wins, and an ERR_DATA_CORRUPT trigger
    /// is ignored even when the user cancelled. Only FiscalFailed reaches the condition switch; any
    /// other status is ignored. Example: FiscalFailed, trigger Unknown, outcome condition BankError
    /// gives CardFailure. NoResponse counts as a card failure only when a trigger code exists, so
    /// NoResponse with a null code gives Ignore.
    /// </summary>
    internal static CardAttemptVerdict ClassifyCardAttempt(FiscalOutcome outcome, string? triggerCode, FiscalCondition triggerCondition)
    {
        if (outcome.FiscalStatus == "FiscalCompleted") return CardAttemptVerdict.Success;

        if (string.Equals(triggerCode, "ERR_DATA_CORRUPT", StringComparison.Ordinal)) return CardAttemptVerdict.Ignore;

        if (outcome.FiscalStatus == "FiscalCancelledByUser") return CardAttemptVerdict.CardFailure;

        if (outcome.FiscalStatus == "FiscalRecoveryRequired") return CardAttemptVerdict.Uncertain;

        if (outcome.FiscalStatus != "FiscalFailed") return CardAttemptVerdict.Ignore;

        // The condition passed in by the caller is preferred, and the outcome's own condition is
        // used only when that one is Unknown.
        var condition = triggerCondition != FiscalCondition.Unknown ? triggerCondition : outcome.Condition;
        return condition switch
        {
            FiscalCondition.BankError or FiscalCondition.OfflineApprovalFailed
                or FiscalCondition.TimeoutNoConnect => CardAttemptVerdict.CardFailure,
            FiscalCondition.NoResponse when triggerCode is not null => CardAttemptVerdict.CardFailure,
            _ => CardAttemptVerdict.Ignore,
        };
    }

    /// <summary>
    /// Card streak tracking only applies to devices that report the ScopedDeviceStatus capability.
    /// </summary>
    private static bool CardStreakApplies(IFiscalDevice device)
        => device.Capabilities.HasFlag(FiscalDeviceCapabilities.ScopedDeviceStatus);

    private static bool HasOnDeviceCard(IEnumerable<PaymentRow> payments)
        => payments.Any(p => IsOnDeviceCard(p.method, p.externally_collected, p.okc_disi));

    /// <summary>
    /// A payment is on-device card only when method is CARD, externally_collected is 0 and okc_disi
    /// is 0. The SQL count in NoteRecoveredCardSuccessAsync repeats this test, so the two must
    /// change together.
    /// </summary>
    internal static bool IsOnDeviceCard(string method, long externallyCollected, long okcDisi)
        => method == "CARD" && externallyCollected == 0 && okcDisi == 0;

    /// <summary>
    /// Records a card streak success for a sale finished through recovery. Every error is caught
    /// and only logged, so the fiscal result is never changed by this bookkeeping. It returns
    /// without recording when the device has no scoped status or the sale has no on-device card
    /// payment.
    /// </summary>
    private async Task NoteRecoveredCardSuccessAsync(IDbConnection conn, string requestId, string saleId, IFiscalDevice device)
    {
        try
        {
            if (!CardStreakApplies(device)) return;

            var cardPayments = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM sale_payments WHERE sale_id=@Id AND method='CARD' AND externally_collected=0 AND okc_disi=0",
                new { Id = saleId }));
            if (cardPayments == 0) return;

            var startedAtValue = await conn.ExecuteScalarAsync<object?>(new CommandDefinition(
                "SELECT started_at FROM fiscal_transactions WHERE id=@Id", new { Id = requestId }));
            // When started_at is missing or unreadable, the start falls back to now, which records
            // a zero-length attempt.
            var startedAt = AsInstant(startedAtValue);
            var now = _clock.GetUtcNow();
            _cardStreak.RecordSuccess(
                await CardStreakProfileKeyAsync(conn, requestId, device),
                device.DriverKey,
                startedAt ?? now,
                now);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Kartlı ödeme seri sayacı (kurtarma başarısı) güncellenemedi; mali sonuç etkilenmedi. saleId={SaleId}", saleId);
        }
    }

    /// <summary>
    /// The streak key is the transaction's device_profile_id. When that is null it becomes
    /// "legacy:" plus the driver key, so a driver key of "x" gives "legacy:x".
    /// </summary>
    private static async Task<string> CardStreakProfileKeyAsync(
        IDbConnection conn, string requestId, IFiscalDevice device)
    {
        var profileId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT device_profile_id FROM fiscal_transactions WHERE id=@Id", new { Id = requestId }));
        return profileId ?? $"legacy:{device.DriverKey}";
    }

    /// <summary>
    /// Turns a database value into a UTC instant. A DateTime with Unspecified kind is taken as UTC
    /// and other kinds are converted to UTC. A string is parsed with the invariant culture and
    /// taken as UTC when it has no offset. Anything else, including null, gives null.
    /// </summary>
    private static DateTimeOffset? AsInstant(object? value) => value switch
    {
        DateTimeOffset d => d,
        DateTime dt => new DateTimeOffset(dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime()),
        string s when DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) => d,
        _ => null,
    };

    /// <summary>
    /// Takes an already opened device sale handle. A failure while adding items, the discount or
    /// payments cancels the sale on the device before FailAsync. A failed completion instead goes
    /// through document cancel, recovery or device confirmation checks.
    /// </summary>
    private async Task<FiscalOutcome> RunDeviceSaleCoreAsync(
        IDbConnection conn, SaleRow sale, List<LineRow> lines, List<PaymentRow> payments,
        IFiscalDevice device, FiscalSaleHandle handle, string requestId, string saleId, string deviceTxId,
        CardTourTrace trace, CancellationToken ct)
    {
        // Whether variant names appear on receipt lines is a tenant setting read once per sale.
        var showVariant = await VariantLineNaming.IsEnabledAsync(conn, null, sale.tenant_id, ct);
        foreach (var l in lines)
        {
            // The unit price is converted by FiscalLinePricing from the stored price, VAT rate and
            // tax mode. line_no and vat_rate_bp are narrowed to int.
            var add = await device.AddItemAsync(handle, new FiscalItem(
                (int)l.line_no,
                showVariant ? VariantLineNaming.FiscalName(l.product_name, l.variant_name) : l.product_name,
                new QuantityScaled(l.quantity), l.unit, new MoneyMinor(FiscalLinePricing.DeviceUnitPrice(l.unit_price, l.vat_rate_bp, l.tax_mode)),
                new VatRateBp((int)l.vat_rate_bp)), ct);
            if (!add.IsSuccess)
            {
                await device.CancelSaleAsync(handle, ct);
                return await FailAsync(conn, requestId, saleId, add.Error!, ct, device);
            }
        }

        // With NoChargeAsTotalDiscount, no-charge payments are folded into the total discount here
        // and skipped in the payment loop below. Both places use the same test, so they must stay
        // in step.
        var noChargeAsDiscount = device.Capabilities.HasFlag(FiscalDeviceCapabilities.NoChargeAsTotalDiscount);
        // The default discount is the sale discount plus credit payments plus, when folded,
        // no-charge payments. Example: discount 500, credit 1000, no folding gives 1500 minor
        // units.
        long total = sale.total_discount + CreditTotal(payments)
                   + (noChargeAsDiscount ? NoChargeTotal(payments) : 0L);

        // When any line is tax-exclusive, the device prices differ from the stored ones. The
        // discount is then recomputed as the item total at device prices minus the payments that
        // will really be sent, and it is clamped at zero. Example: items 11800, payments 10000
        // gives a discount of 1800.
        if (lines.Any(l => FiscalLinePricing.IsExclusive(l.tax_mode)))
        {
            var itemsTotal = lines.Sum(l => MoneyMath.MultiplyByQuantity(new MoneyMinor(
                FiscalLinePricing.DeviceUnitPrice(l.unit_price, l.vat_rate_bp, l.tax_mode)),
                new QuantityScaled(l.quantity), RoundingMode.MidpointAwayFromZero).Minor);
            var paymentsTotal = payments.Where(p => p.method != "CREDIT"
                    && !(noChargeAsDiscount && IsNoCharge(p)))
                .Sum(p => p.amount);
            total = Math.Max(0L, itemsTotal - paymentsTotal);
        }

        // No discount call is made when the total is zero or below.
        if (total > 0)
        {
            var disc = await device.ApplyTotalDiscountAsync(handle, new MoneyMinor(total), ct);
            if (!disc.IsSuccess)
            {
                await device.CancelSaleAsync(handle, ct);
                return await FailAsync(conn, requestId, saleId, disc.Error!, ct, device);
            }
        }

        foreach (var p in payments)
        {
            if (noChargeAsDiscount && IsNoCharge(p)) continue;
            if (p.method == "CREDIT") continue;
            // okc_disi = 1 overrides the method and sends the payment as OutOfSystem. Unrecognised
            // methods are sent as Cash.
            var m = p.okc_disi == 1 ? FiscalPaymentMethod.OutOfSystem : p.method switch
            {
                AlternativeMethodCash => FiscalPaymentMethod.Cash,
                "CARD" => FiscalPaymentMethod.Card,
                "CREDIT" => FiscalPaymentMethod.Credit,
                "GIFT" => FiscalPaymentMethod.Gift,
                "MEAL_CARD" => FiscalPaymentMethod.MealCard,
                "IKRAM" => FiscalPaymentMethod.OutOfSystem,
                _ => FiscalPaymentMethod.Cash,
            };
            var pay = await device.AddPaymentAsync(handle,
                new FiscalPayment(m, new MoneyMinor(p.amount), null, p.externally_collected == 0), ct);
            if (!pay.IsSuccess)
            {
                // The error is put on the trace for payment and completion failures only; item and
                // discount failures leave it unset.
                trace.Error = pay.Error;
                await device.CancelSaleAsync(handle, ct);
                return await FailAsync(conn, requestId, saleId, pay.Error!, ct, device);
            }
        }

        var completed = await device.CompleteSaleAsync(handle, ct);
        // Success needs a receipt value; the card payments the device reports are passed on with
        // it.
        if (completed.IsSuccess && completed.Value is not null)
            return await CompleteAfterReceiptAsync(conn, requestId, saleId, completed.Value, payments, completed.Value.CardPayments, device);

        var error = completed.Error!;
        trace.Error = error;

        // A non-null result from the document cancel attempt ends the sale here; otherwise
        // handling moves on to recovery checks.
        var cancelledOutcome = await TryCancelDocumentAfterAbortedCardTourAsync(
            conn, requestId, saleId, deviceTxId, device, handle, error, ct);
        if (cancelledOutcome is not null) return cancelledOutcome;

        // The sale and the transaction are both marked FiscalRecoveryRequired before RecoverAsync
        // runs.
        if (error.RequiresRecovery)
        {
            await SetSaleFiscalStatusAsync(conn, saleId, "FiscalRecoveryRequired", ct, error);
            await UpdateFiscalTxAsync(conn, requestId, "FiscalRecoveryRequired", error, null, ct);
            return await RecoverAsync(saleId, deviceTxId, device, ct, error);
        }

        // Three cases fall through to FailAsync: the device confirms a state other than sold or
        // completed, the check fails without RequiresRecovery, or the query succeeds with no
        // value.
        if (error.Kind == FiscalErrorKind.CancelledOnDevice)
        {
            // A device-side cancel is confirmed against the device before it is treated as a
            // failure. If the device's state is uncertain or shows the sale as sold or completed,
            // the sale goes to recovery instead of being rolled back.
            var confirmation = await device.RecoverInterruptedTransactionAsync(
                deviceTxId, handle.DeviceDocumentId, ct);
            if (confirmation.IsSuccess && confirmation.Value?.ResolvedState is FiscalSaleState.Sold or FiscalSaleState.Completed)
            {
                _log.LogWarning("Cihaz iptal (code {Code}) bildirdi ama cihaz {State} gösterdi; otomatik geri alma ENGELLENDİ, kurtarmaya alındı. saleId={SaleId}",
                    error.Code, confirmation.Value!.ResolvedState, saleId);
                await SetSaleFiscalStatusAsync(conn, saleId, "FiscalRecoveryRequired", ct, error);
                await UpdateFiscalTxAsync(conn, requestId, "FiscalRecoveryRequired", error, null, ct);
                return await RecoverAsync(saleId, deviceTxId, device, ct, error);
            }
            if (!confirmation.IsSuccess && confirmation.Error!.RequiresRecovery)
            {
                _log.LogWarning("Cihaz iptal (code {Code}) bildirdi ama GET /v1/status belirsiz/tamamlanmış gösterdi; otomatik geri alma ENGELLENDİ, kurtarmaya alındı. saleId={SaleId} detay={Detail}",
                    error.Code, saleId, confirmation.Error.TechnicalDetailMasked);
                await SetSaleFiscalStatusAsync(conn, saleId, "FiscalRecoveryRequired", ct, error);
                await UpdateFiscalTxAsync(conn, requestId, "FiscalRecoveryRequired", error, null, ct);
                return await RecoverAsync(saleId, deviceTxId, device, ct, error);
            }
        }

        // The cancel flag passed to FailAsync is true only for an unmapped error when the device
        // never assigned a document id.
        var cancelOutcome = error.Unmapped && string.IsNullOrWhiteSpace(handle.DeviceDocumentId);
        return await FailAsync(conn, requestId, saleId, error, ct, device, cancelOutcome);
    }

    /// <summary>
    /// Checks run in a fixed order: missing sale throws, then cancelled, completed, recovery
    /// required and processing. After that come resuming the last attempt with a document id,
    /// settling it by transaction id, and only then a new ProcessSaleAsync with zero busy wait.
    /// </summary>
    public async Task<FiscalOutcome> RetryFiscalAsync(string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var sale = await conn.QuerySingleOrDefaultAsync<SaleRow>(
            "SELECT id, tenant_id, branch_id, terminal_id, grand_total, total_discount, fiscal_status FROM sales WHERE id=@Id",
            new { Id = saleId });
        if (sale is null) throw new InvalidOperationException("Satış bulunamadı: " + saleId);

        // The business status is read separately from fiscal_status; a cancelled sale is never
        // sent again.
        var saleStatus = await conn.ExecuteScalarAsync<string>("SELECT status FROM sales WHERE id=@Id", new { Id = saleId });
        if (saleStatus == "Cancelled")
            return new FiscalOutcome("Cancelled", null,
                "Bu satış iptal edilmiş; mali fiş yeniden kesilmez.", CancellationRequested: false, DevicePreSaleConfirmed: false);

        if (sale.fiscal_status == "FiscalCompleted")
        {
            // The receipt number is taken from the completed transaction row and is null when no
            // such row exists.
            var receiptNo = await conn.ExecuteScalarAsync<string>(
                "SELECT fiscal_receipt_no FROM fiscal_transactions WHERE sale_id=@Id AND status='FiscalCompleted'", new { Id = saleId });
            return new FiscalOutcome("FiscalCompleted", receiptNo);
        }

        if (sale.fiscal_status == "FiscalRecoveryRequired")
        {
            var lastFail = await conn.QuerySingleOrDefaultAsync<LastFailRow>(
                @"SELECT device_response_code AS Code, device_profile_id AS DeviceProfileId
FROM fiscal_transactions WHERE sale_id=@Id AND (dispatched_at IS NOT NULL OR device_document_id IS NOT NULL OR status='FiscalCompleted')
ORDER BY started_at DESC, id DESC LIMIT 1", new { Id = saleId });
            // A FiscalError is rebuilt from the stored response code so the attempt's device can
            // map it to a condition. With no qualifying attempt the condition is Unknown and
            // recovery runs. Only CanceledHost falls through to the later retry steps.
            var recoveryCondition = lastFail is null
                ? FiscalCondition.Unknown
                : ConditionOf(await ResolveDeviceExactAsync(conn, lastFail.DeviceProfileId, ct),
                    new FiscalError(FiscalErrorKind.RecoveryRequired, lastFail.Code ?? string.Empty, "", "", false, false, false, FiscalCondition.Unknown));
            if (recoveryCondition != FiscalCondition.CanceledHost)
                return await RecoverLatestAsync(saleId, ct);
        }

        if (sale.fiscal_status == "FiscalProcessing")
        {
            // The newest attempt that got a device document id is recovered without touching the
            // card streak.
            var activeSale = await conn.QuerySingleOrDefaultAsync<LastTxRow>(
                @"SELECT id AS Id, device_transaction_id AS DeviceTransactionId,
       device_document_id AS DeviceDocumentId, device_profile_id AS DeviceProfileId
FROM fiscal_transactions WHERE sale_id=@Id AND device_document_id IS NOT NULL
ORDER BY started_at DESC, id DESC LIMIT 1", new { Id = saleId });
            if (activeSale is not null)
                return await RecoverAsync(saleId, activeSale.DeviceTransactionId, ct, trackCardOutcome: false);

            // An attempt counts as stuck when it was dispatched, has no document id, is still
            // FiscalProcessing and started longer ago than StuckProcessingAge.
            var stuckWithoutDocument = await conn.QuerySingleOrDefaultAsync<LastTxRow>(
                @"SELECT id AS Id, device_transaction_id AS DeviceTransactionId,
       device_document_id AS DeviceDocumentId, device_profile_id AS DeviceProfileId
FROM fiscal_transactions
WHERE sale_id=@Id AND status='FiscalProcessing' AND device_document_id IS NULL
  AND dispatched_at IS NOT NULL AND started_at < @StaleBefore
ORDER BY started_at DESC, id DESC LIMIT 1",
                new { Id = saleId, StaleBefore = _clock.GetUtcNow() - StuckProcessingAge });
            if (stuckWithoutDocument is not null)
            {
                var stuckDevice = await ResolveDeviceExactAsync(conn, stuckWithoutDocument.DeviceProfileId, ct);
                // Only devices that have neither scoped status nor open-document lookup are
                // queried here, because SettlePreviousAttemptByTransactionAsync needs
                // open-document lookup. Other devices fall through to the later steps.
                if (stuckDevice is not null && MustQueryStuckAttemptFirst(stuckDevice))
                {
                    // A zero wait means a busy device returns BusyOutcome at once. The lease stays
                    // held until the method returns.
                    if (await _deviceActivity.TryAcquireExclusiveAsync(
                        stuckWithoutDocument.DeviceProfileId, TimeSpan.Zero, ct) is not { } stuckLease)
                        return BusyOutcome(sale.fiscal_status);
                    using var stuckBusy = stuckLease.Hold();
                    _log.LogWarning("Fişi yeniden kes: belge kimliksiz takılı deneme cihaza soruluyor (yeni satış GÖNDERİLMEDİ). saleId={SaleId} tx={Tx}",
                        saleId, stuckWithoutDocument.DeviceTransactionId);
                    var recovered = await RecoverAsync(saleId, stuckWithoutDocument.DeviceTransactionId,
                        stuckDevice, ct, trackCardOutcome: false);
                    // The update is conditional on FiscalProcessing, so a status already changed
                    // by another path is not overwritten.
                    if (recovered.FiscalStatus == "FiscalRecoveryRequired")
                    {
                        await conn.ExecuteAsync(
                            "UPDATE fiscal_transactions SET status='FiscalRecoveryRequired' WHERE id=@Id AND status='FiscalProcessing'",
                            new { Id = stuckWithoutDocument.Id });
                    }

                    return recovered;
                }
            }
        }

        // Only attempts that were dispatched, got a document id or completed are considered; ties
        // on started_at are ordered by id.
        var last = await conn.QuerySingleOrDefaultAsync<LastTxRow>(
            @"SELECT id AS Id, device_transaction_id AS DeviceTransactionId,
       device_document_id AS DeviceDocumentId, device_profile_id AS DeviceProfileId
FROM fiscal_transactions WHERE sale_id=@Id AND (dispatched_at IS NOT NULL OR device_document_id IS NOT NULL OR status='FiscalCompleted')
ORDER BY started_at DESC, id DESC LIMIT 1", new { Id = saleId });
        if (last is not null && !string.IsNullOrWhiteSpace(last.DeviceDocumentId))
        {
            var stuckDevice = await ResolveDeviceExactAsync(conn, last.DeviceProfileId, ct);
            // When the attempt's device profile cannot be resolved, an outcome is returned without
            // contacting any device.
            if (stuckDevice is null) return ProfileNotFoundOutcome(sale.fiscal_status);

            if (await _deviceActivity.TryAcquireExclusiveAsync(last.DeviceProfileId, TimeSpan.Zero, ct) is not { } busyLease)
                return BusyOutcome(sale.fiscal_status);
            using var stuckBusy = busyLease.Hold();

            return await ResumeSaleAsync(conn, sale, last.Id, last.DeviceTransactionId, last.DeviceDocumentId!, stuckDevice, ct);
        }

        // An earlier attempt without a document id is settled by its transaction id before any new
        // sale is sent.
        if (last is not null)
        {
            var settled = await SettlePreviousAttemptByTransactionAsync(conn, sale, last, ct);
            if (settled is not null) return settled;
        }

        return await ProcessSaleAsync(saleId, null, ct, busyWait: TimeSpan.Zero);
    }

    /// <summary>
    /// A null result tells RetryFiscalAsync it may start a new sale. That happens when the attempt
    /// has no profile or transaction id, the device is missing or lacks FindOpenDocument, or the
    /// device settles the attempt as neither sold nor completed. An open document found on the
    /// device is adopted and resumed. An unreadable answer returns an outcome and blocks the new
    /// sale.
    /// </summary>
    private async Task<FiscalOutcome?> SettlePreviousAttemptByTransactionAsync(
        IDbConnection conn, SaleRow sale, LastTxRow last, CancellationToken ct)
    {
        if (last.DeviceProfileId is null || string.IsNullOrWhiteSpace(last.DeviceTransactionId)) return null;
        var device = await ResolveDeviceExactAsync(conn, last.DeviceProfileId, ct);
        if (device is null || !device.Capabilities.HasFlag(FiscalDeviceCapabilities.FindOpenDocument)) return null;

        if (await _deviceActivity.TryAcquireExclusiveAsync(last.DeviceProfileId, TimeSpan.Zero, ct) is not { } deviceLease)
            return BusyOutcome(sale.fiscal_status);
        using var deviceBusy = deviceLease.Hold();

        var probe = await device.FindOpenDocumentAsync(last.DeviceTransactionId!, ct);
        if (!probe.IsSuccess) return PreviousAttemptUnreadableOutcome(sale.fiscal_status, device, probe.Error!);

        var openDoc = probe.Value;
        if (openDoc is not null)
        {
            // The found document id is stored on the attempt before resuming, so a later retry
            // takes the document id path.
            await AdoptOpenDocumentIdAsync(conn, last.Id, openDoc.DocumentId, ct);
            _log.LogInformation("Fişi yeniden kes: önceki deneme cihazda askıda → aynı satış tamamlanıyor (yeni satış açılmadı). saleId={SaleId} tx={Tx} doc={Doc}",
                sale.id, last.DeviceTransactionId, openDoc.DocumentId);
            return await ResumeSaleAsync(conn, sale, last.Id, last.DeviceTransactionId!, openDoc.DocumentId, device, ct);
        }

        var settlement = await device.RecoverInterruptedTransactionAsync(
            last.DeviceTransactionId!, deviceDocumentId: null, ct);
        if (!settlement.IsSuccess || settlement.Value is null)
            return PreviousAttemptUnreadableOutcome(sale.fiscal_status, device, settlement.Error);

        // When the device shows the earlier attempt as sold or completed, sending a new sale would
        // repeat it, so recovery runs instead.
        if (settlement.Value.ResolvedState is FiscalSaleState.Sold or FiscalSaleState.Completed)
        {
            _log.LogWarning("Fişi yeniden kes: önceki deneme cihazda {State} → yeni satış GÖNDERİLMEDİ, kurtarılıyor. saleId={SaleId} tx={Tx}",
                settlement.Value.ResolvedState, sale.id, last.DeviceTransactionId);
            return await RecoverAsync(sale.id, last.DeviceTransactionId!, device, ct);
        }

        return null;
    }

    /// <summary>
    /// True only when the device supports neither scoped status nor open-document lookup.
    /// </summary>
    private static bool MustQueryStuckAttemptFirst(IFiscalDevice device) =>
        !device.Capabilities.HasFlag(FiscalDeviceCapabilities.ScopedDeviceStatus)
        && !device.Capabilities.HasFlag(FiscalDeviceCapabilities.FindOpenDocument);
}
