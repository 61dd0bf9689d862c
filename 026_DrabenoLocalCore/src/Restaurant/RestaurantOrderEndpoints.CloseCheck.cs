/*
 * Closes a restaurant check and turns it into a sale, deciding along the way whether a fiscal
 * receipt, an e-document or no receipt is needed. Invoice customers are validated and routed, a
 * fiscal preflight blocks the close before anything is written, and the close transaction is
 * committed under a retry whose result is captured through a shared local. After the commit, the
 * receipt is issued or skipped, and a close whose receipt certainly was not issued is reversed and
 * the check reopened. Receipt printing, labels, the online order link and loyalty points then
 * follow, most of them best-effort, before a JSON result is returned.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Labels;
using Drabeno.LocalCore.Printing;
using Drabeno.Primitives;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Online;
namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Adisyon kapatma.
/// </summary>
public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Returns 409 or validation results before any write. Once the commit succeeds it always
    /// answers 200, with the reopened shape, the settled-without-receipt shape, the
    /// device-not-ready shape or the normal sale shape.
    /// </summary>
    private static async Task<IResult> CloseCheckCoreAsync(
        string id,
        CloseRestaurantCheckRequest request,
        ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        Drabeno.LocalCore.Sales.SalesService sales,
        PrintQueueService printQueue,
        FiscalCoordinator fiscal,
        TimeProvider clock,
        Drabeno.LocalCore.Labels.SaleLabels.SaleLabelService saleLabels,
        Drabeno.LocalCore.Labels.PreparationLabels.PreparationLabelService prepLabels,
        ILogger log,
        CancellationToken ct,
        IrreversibleStep? irreversible,
        string? settleDeclaredPaymentKey = null)
    {
        var scope = AuthenticatedScope.From(user);
        // The time is taken once, so the commit, the reversal and the online order update all
        // share one timestamp.
        DateTimeOffset now = clock.GetUtcNow();
        // A waiter call is recognised only by the presence of this request item key, not by its
        // value.
        bool waiterOrigin = http.Items.ContainsKey(WaiterLanOriginItemKey);

        // Elde terminalin kendi mali cihazı varsa kapanış ona göre yürür.
        bool handheldOwnDevice;
        // A short-lived connection with no transaction is used and disposed before any other
        // database work starts.
        using (var handheldConn = factory.Create())
        {
            handheldConn.Open();
            handheldOwnDevice = await IsHandheldWithOwnFiscalDeviceAsync(user, http, handheldConn, null, scope, ct);
        }

        // Faturalı satış kanalı: e-Belge (e-Fatura / e-Arşiv) ya da klasik mali fiş.
        EInvoiceSaleChannelDecision? invoiceDecision = null;
        // The e-document channel is resolved only for non-waiter calls that carry an invoice
        // customer; otherwise invoiceDecision stays null.
        if (request.InvoiceCustomer is not null && !waiterOrigin)
            invoiceDecision = await http.RequestServices.GetRequiredService<EInvoiceSaleChannel>()
                .ResolveAsync(scope, null, ct);
        // With no channel decision, as for waiter calls, allowFinalConsumer is false.
        var (invoiceCustomer, invalidReason) = FiscalInvoiceCustomers.Validate(
            request.InvoiceCustomer, allowFinalConsumer: invoiceDecision?.Route == EInvoiceSaleRoute.EConnect);
        // Checked only for non-waiter calls without a validated invoice customer; the &&
        // short-circuit skips the query otherwise.
        bool onlinePcNoFiscal = !waiterOrigin && invoiceCustomer is null &&
            await IsOnlinePcNoFiscalCloseAsync(http, factory, scope, id, ct);
        // Validation failures return here, before any preflight or commit.
        if (invalidReason is not null)
            return Invalid(invalidReason, "INVOICE_CUSTOMER_INVALID");
        SaleEInvoicePlan? eInvoicePlan = null;
        if (invoiceCustomer is not null)
        {
            // Invoiced sales from the waiter channel are refused even when the customer data is
            // valid.
            if (waiterOrigin)
                return Invalid("Faturalı satış yalnız kasadan yapılabilir.", "INVOICE_WAITER_NOT_ALLOWED");
            // Outside the waiter channel a validated customer implies the request carried one, so
            // the decision was resolved above.
            if (invoiceDecision!.Route == EInvoiceSaleRoute.Unavailable)
                return Results.Json(new
                {
                    error = invoiceDecision.Device.CustomerInvoiceUnavailableReason,
                    errorCode = "FISCAL_INVOICE_NOT_SUPPORTED",
                }, statusCode: StatusCodes.Status409Conflict);
            // Routes other than Unavailable and EConnect leave eInvoicePlan null, and the sale
            // continues to the classic device receipt with the customer attached.
            if (invoiceDecision.Route == EInvoiceSaleRoute.EConnect)
            {
                var (plan, planError) = EInvoiceSaleChannel.BuildPlan(
                    request.EInvoice, invoiceCustomer, invoiceDecision.Settings);
                if (planError is not null)
                    return planError.ToResult();
                // e-Belge satışında kart ödemesi ÖKC'nin kart terminalinden alınamaz.
                if (EInvoiceSaleChannel.DeviceTakesCards(invoiceDecision.Device) && await HasOkcCardLegAsync(factory, dialect, scope, id, ct))
                    return Results.Json(new
                    {
                        error = "e-Belge (e-Arşiv / e-Fatura) satışında kart ödemesi yazarkasanın (ÖKC) kart terminalinden alınamaz. Kart ödemesini harici POS cihazından alın ya da ödeme türünü değiştirin.",
                        errorCode = "EINVOICE_CARD_VIA_OKC",
                    }, statusCode: StatusCodes.Status409Conflict);
                // A non-null plan later skips both the fiscal preflight and the device receipt;
                // the e-document worker handles it instead.
                eInvoicePlan = plan;
            }
        }

        // Queried only when no other no-receipt path already applies.
        bool paidOutsideOkc = !waiterOrigin && !onlinePcNoFiscal && invoiceCustomer is null &&
            await IsCheckFullyPaidOkcDisiAsync(factory, scope, id, ct);

        // Preflight runs only when the close will go to a fiscal device: a register call, or a
        // handheld with its own device, and none of the skip paths. For example, a waiter handheld
        // without its own device skips it.
        if ((!waiterOrigin || handheldOwnDevice) && !onlinePcNoFiscal && !paidOutsideOkc && eInvoicePlan is null)
        {
            using var fcConn = factory.Create();
            fcConn.Open();
            // The distinct VAT rates of non-voided lines let the preflight report rates the device
            // has not defined.
            IEnumerable<int> rates = await fcConn.QueryAsync<int>(new CommandDefinition(
                @"SELECT DISTINCT vat_rate_bp FROM restaurant_check_lines
                 WHERE check_id=@CheckId AND NOT is_voided",
                new { CheckId = id }, cancellationToken: ct));
            List<int> vatRates = rates.AsList();
            FiscalPreflightResult fc = await fiscal.PreflightAsync(
                scope.TenantId, scope.BranchId, scope.TerminalId, vatRates, ct);
            // A blocked verdict returns 409 with no commit, so the check stays open.
            if (fc.Verdict == "blocked")
                return Results.Json(new
                {
                    error = fc.Message,
                    errorCode = "FISCAL_NOT_READY",
                    reason = fc.Reason,
                    pendingSaleDocumentNo = fc.PendingSaleDocumentNo,
                    undefinedVatRates = fc.UndefinedVatRates,
                }, statusCode: StatusCodes.Status409Conflict);
        }

        // Each retry attempt overwrites commit, so only the last attempt's value survives.
        CloseTxCommit? commit = null;
        IResult? transitionProblem = await RetryInnerAsync<IResult>(http, async () =>
        {
            (IResult? problem, CloseTxCommit? committed) = await CommitCheckCloseAsync(
                user, id, factory, dialect, sales, now, waiterOrigin, handheldOwnDevice,
                invoiceCustomer, eInvoicePlan, ct);
            commit = committed;
            // On success the problem is null, so a null transitionProblem means the close
            // committed.
            return problem!;
        }, ct, null);
        if (transitionProblem is not null)
            return transitionProblem;

        // From here on the close is committed; the irreversible step is begun only after a
        // successful commit.
        irreversible?.Begin();
        var sale = commit!.Sale!;
        bool hasCloudDevice = commit.HasCloudDevice;
        var onlineLink = commit.OnlineLink;
        string fiscalStatus;
        string? fiscalReceiptNo = null;
        string? outcomeCertainty = null;
        FiscalOutcome? fo = null;

        // The branches are checked in order. A waiter with no cloud or own device, an e-document
        // plan, and an online PC close all skip the device; everything else goes to the device.
        if (waiterOrigin && !hasCloudDevice && !handheldOwnDevice)
        {
            await fiscal.MarkSaleFiscalNotRequiredAsync(sale.SaleId, "garson kanalında cloud mali cihaz tanımlı değil", ct);
            fiscalStatus = "NotRequired";
        }
        else if (eInvoicePlan is not null)
        {
            fiscalStatus = "NotRequired";
            // The receipt is not produced inline; Notify wakes the e-document worker.
            http.RequestServices.GetRequiredService<EInvoiceWorkerSignal>().Notify();
        }
        else if (onlinePcNoFiscal)
        {
            await fiscal.MarkSaleFiscalNotRequiredAsync(sale.SaleId, "Online PC: online platform adisyonu mali fişsiz kapatıldı (çalışma şekli)", ct);
            fiscalStatus = "NotRequired";
        }
        else
        {
            // Any exception from the device call leaves fo, the receipt number and the certainty
            // null, and marks the sale FiscalPending.
            try
            {
                FiscalOutcome fOutcome = await fiscal.ProcessSaleAsync(sale.SaleId, ct);
                fiscalStatus = fOutcome.FiscalStatus;
                fiscalReceiptNo = fOutcome.ReceiptNo;
                outcomeCertainty = fOutcome.OutcomeCertainty;
                fo = fOutcome;
            }
            catch { fiscalStatus = "FiscalPending"; }
        }

        // CancellationToken.None keeps finalization from being abandoned by a request cancel after
        // the commit.
        await FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(sales, log, sale.SaleId, fiscalStatus, CancellationToken.None);

        // The outcome is rebuilt from the status and certainty alone, so the check does not depend
        // on fo being present.
        if (FiscalSaleFlow.ReceiptCertainlyNotIssued(new FiscalOutcome(
                fiscalStatus, fiscalReceiptNo, null, false, false, null, outcomeCertainty, false, default, null, null)))
        {
            // The external-card flag steers both the reversal and the NotReversed message.
            bool externalCard = await sales.HasExternallyCollectedCardAsync(sale.SaleId, CancellationToken.None);
            CloseReversalResult iReversal = await ReverseCancelledCloseAsync(factory, dialect, sales, fiscal,
                http.RequestServices.GetService<CourierDispatchService>(),
                log, scope, id, sale.SaleId, now,
                externalCard,
                settleDeclaredPaymentKey, CancellationToken.None);
            // When the close is reversed, the sale id is hidden and reopened is set. The amount
            // left to collect is the grand total minus the external payment kept: with 10000 and
            // 2500 kept, 7500 remains.
            if (iReversal.Outcome == CloseReversalOutcome.Reversed)
            {
                CheckCloseOutcome.MarkReopened(http, fiscalStatus, fo?.ErrorCode, fo?.Condition.ToString());
                return Results.Ok(new
                {
                    saleId = (string?)null,
                    documentNo = (string?)null,
                    grandTotal = sale.GrandTotal.Minor,
                    fiscalStatus = fiscalStatus,
                    fiscalReceiptNo = (string?)null,
                    hasCloudCariCheck = false,
                    reopened = true,
                    checkId = id,
                    tableDetached = iReversal.TableDetached,
                    keptExternalPaidMinor = iReversal.KeptExternalPaidMinor,
                    message = ReversedCloseMessage(
                        fiscalStatus == "FiscalCancelledByUser" || fo?.Condition == FiscalCondition.CancelledByUser,
                        fo?.Condition == FiscalCondition.NoPaperTotallyCanceled,
                        iReversal.TableDetached,
                        iReversal.KeptExternalPaidMinor,
                        sale.GrandTotal.Minor - iReversal.KeptExternalPaidMinor,
                        iReversal.ReturnedToTable),
                    cardFailureStreak = fo?.CardFailureStreak,
                });
            }
            // When the close is not reversed, the sale stays settled without a receipt. Returning
            // here skips printing, labels, the online link and loyalty.
            if (iReversal.Outcome == CloseReversalOutcome.NotReversed)
            {
                return Results.Ok(new
                {
                    saleId = sale.SaleId,
                    documentNo = sale.DocumentNo,
                    grandTotal = sale.GrandTotal.Minor,
                    fiscalStatus,
                    fiscalReceiptNo = (string?)null,
                    hasCloudCariCheck = false,
                    hasCloudAccountCollection = false,
                    settled = true,
                    message = externalCard
                        ? "Mali fiş kesilemedi. Satışta yazarkasa dışında çekilmiş kart ödemesi olduğu için satış geri alınmadı; 'Mali Fiş Bekliyor' listesinden fişi yeniden kesin ya da gerekiyorsa kartı iade edip satışı iptal edin."
                        : "Mali fiş kesilemedi ve satış otomatik geri alınamadı. Satış 'Mali Fiş Bekliyor' listesinde; oradan yazarkasayı optimize edip fişi yeniden kesin ya da satışı iptal edin.",
                    cardFailureStreak = fo?.CardFailureStreak,
                });
            }
            // Any other outcome is treated as a completed receipt, taking the number from the
            // reversal result, and finalization runs again with the new status.
            fiscalStatus = "FiscalCompleted";
            fiscalReceiptNo = iReversal.FiscalReceiptNo;
            await FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(sales, log, sale.SaleId, fiscalStatus, CancellationToken.None);
        }

        try
        {
            // A receipt is queued only when the sale is settled and the policy allows it; the
            // online-link flag is passed into that decision. Failures are logged and the close
            // stands.
            if (await ReceiptAutoPrintPolicy.IsSaleSettledAsync(factory, scope, sale.SaleId, ct)
                && await ReceiptAutoPrintPolicy.ShouldEnqueueCheckCloseReceiptAsync(
                    factory, dialect, scope, id, onlineLink is not null, ct))
            {
                await printQueue.EnqueueSaleReceiptAsync(
                    scope.TenantId, scope.BranchId, scope.TerminalId, sale.SaleId, scope.UserId, ct);
            }
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Satış fişi kararı/kuyruğa alma başarısız; kapanış etkilenmedi. check={CheckId} saleId={SaleId}",
                id, sale.SaleId);
        }

        // These calls sit outside any try, so an exception here ends the request after the close
        // has been committed.
        await saleLabels.EnqueueAfterSaleAsync(scope, sale.SaleId, ct);
        await prepLabels.EnqueueForSaleAsync(scope, sale.SaleId, ct);

        if (onlineLink is not null)
        {
            try
            {
                // The order id lookup, the sale_id update and the event emission share one
                // transaction, so they commit together or not at all; any failure is swallowed.
                using var oConn = factory.Create();
                oConn.Open();
                using var oTxn = oConn.BeginTransaction();
                string? onlineOrderId = await oConn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT id FROM online_marketplace_orders WHERE check_id=@CheckId AND tenant_id=@T",
                    new { CheckId = id, T = scope.TenantId }, oTxn, cancellationToken: ct));
                await oConn.ExecuteAsync(new CommandDefinition(
                    "UPDATE online_marketplace_orders SET sale_id=@SaleId, updated_at=@Now, row_version=row_version+1 WHERE check_id=@CheckId AND tenant_id=@T",
                    new { SaleId = sale.SaleId, Now = now, CheckId = id, T = scope.TenantId }, oTxn, cancellationToken: ct));
                // The event is emitted only when a matching order row exists. An empty TerminalId
                // is passed as null.
                if (onlineOrderId is not null)
                    await OnlineOrderEvents.EmitForOrderAsync(oConn, oTxn, dialect, scope.TenantId,
                        string.IsNullOrEmpty(scope.TerminalId) ? null : scope.TerminalId,
                        onlineOrderId, now, ct);
                oTxn.Commit();
            }
            catch
            {
                // Adisyon kapandı; sipariş bağlantısı en iyi çabayla yazılır.
            }
            try
            {
                // The marketplace service is optional; when it is not registered, completion is
                // skipped.
                OnlineMarketplaceService? marketplace = http.RequestServices.GetService<OnlineMarketplaceService>();
                if (marketplace is not null)
                    await marketplace.CompleteForClosedCheckAsync(scope, id, CancellationToken.None);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Online sipariş teslim durumu yazılamadı (adisyon kapandı). check={CheckId}", id);
            }
        }

        try
        {
            // Loyalty accrues on the sale's grand total for the customer recorded by the commit.
            // Errors are swallowed.
            await RestaurantLoyaltyEndpoints.AccrueAsync(
                factory, scope.TenantId, commit.CariId, sale.SaleId,
                id, sale.GrandTotal.Minor, now, ct);
        }
        catch
        {
            // Sadakat puanı en iyi çabayla işlenir; kapanış etkilenmez.
        }

        // The device-not-ready reply needs three conditions: a FiscalFailed status, the
        // DeviceNotReady flag and the DeviceNotReady certainty. Any other failure falls through to
        // the general response.
        if (fiscalStatus == "FiscalFailed" && fo is not null && fo.DeviceNotReady)
        {
            FiscalOutcome f = fo;
            if (outcomeCertainty == "DeviceNotReady")
            {
                log.LogWarning("Mali cihaz uygun durumda değil (kapanış): satış korundu, 'Fişi Yeniden Kes' bekleniyor. check={CheckId} saleId={SaleId} code={Code} condition={Condition}",
                    id, sale.SaleId, f.ErrorCode, f.Condition);
                return Results.Ok(new
                {
                    saleId = sale.SaleId,
                    documentNo = sale.DocumentNo,
                    grandTotal = sale.GrandTotal.Minor,
                    fiscalStatus,
                    fiscalReceiptNo = (string?)null,
                    hasCloudCariCheck = false,
                    hasCloudAccountCollection = false,
                    settled = true,
                    message = DeviceNotReadyMessage(f),
                    errorCode = f.ErrorCode,
                    outcomeCertainty = f.OutcomeCertainty,
                    advice = FiscalRejectAdvisor.Advise(f.Condition, f.ErrorCode, f.UserMessage),
                    cardFailureStreak = f.CardFailureStreak,
                });
            }
        }

        // The real outcome is used only if its status still matches. After a reversal changed the
        // status to FiscalCompleted, a minimal outcome is built from the current status and
        // receipt number.
        bool mockReceipt = await MockFiscalReceipt.IsMockReceiptAsync(
            fo is not null && fo.FiscalStatus == fiscalStatus
                ? fo
                : new FiscalOutcome(fiscalStatus, fiscalReceiptNo, null, false, false, null, null, false, default, null, null),
            factory, sale.SaleId, log, CancellationToken.None);

        // The card failure streak is reported only when the receipt did not complete.
        return Results.Ok(new
        {
            saleId = sale.SaleId,
            documentNo = sale.DocumentNo,
            grandTotal = sale.GrandTotal.Minor,
            fiscalStatus,
            fiscalReceiptNo,
            mockReceipt,
            hasCloudCariCheck = false,
            hasCloudAccountCollection = false,
            cardFailureStreak = fiscalStatus == "FiscalCompleted" ? null : fo?.CardFailureStreak,
        });
    }
}
