/*
 * Closes a package-service order into a sale and then handles its fiscal receipt. The order is
 * closed first; the sale is then marked as not needing a receipt or sent to fiscal processing, and
 * finalized if that succeeded. If the receipt was certainly not issued, the order is reopened,
 * unless part of the payment went through an external card terminal. Otherwise an unfiscalized
 * sale may be auto-voided, and the order is reopened when that succeeds. Receipt printing and
 * labels are queued only when the order stays closed.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Labels.SaleLabels;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Paket servis teslim akışının sonucu: sipariş durumu, oluşan satış, mali fiş durumu,
/// kullanıcı uyarısı, siparişin yeniden açılıp açılmadığı ve kuyruğa alınan fiş yazdırma işi.
/// </summary>
public sealed record RetailPackageCloseOutcome(
    string PackageOrderId,
    string Status,
    string SaleId,
    string DocumentNo,
    long GrandTotal,
    string FiscalStatus,
    string? FiscalReceiptNo,
    string? Warning,
    bool ReopenedForNoFiscal,
    string? PrintJobId,
    string? PrintStatus);

public static class RetailPackageCloseFlow
{
    /// <summary>
    /// cardCollectedExternally, externalCardAmount and tendered only reach CloseAsync and the
    /// auto-void check; saleLabels may be null to skip label jobs.
    /// </summary>
    public static async Task<RetailPackageCloseOutcome> CloseWithFiscalAsync(
        string packageOrderId,
        string method,
        AuthenticatedScope scope,
        bool fiscalNotRequired,
        string? fiscalNotRequiredReason,
        RetailPackageOrderService packages,
        FiscalCoordinator fiscal,
        SalesService sales,
        Drabeno.LocalCore.Printing.PrintQueueService printQueue,
        ILogger log,
        CancellationToken ct,
        Drabeno.LocalCore.Labels.SaleLabels.SaleLabelService? saleLabels = null,
        bool cardCollectedExternally = false,
        long externalCardAmount = 0,
        long? tendered = null)
    {
        var closeResult = await packages.CloseAsync(
            packageOrderId, method, scope, ct, cardCollectedExternally, externalCardAmount, tendered);

        FiscalOutcome fiscalOutcome;
        // No fiscal device call is made in this branch; a fixed reason text is stored when none is
        // given.
        if (fiscalNotRequired)
        {
            await fiscal.MarkSaleFiscalNotRequiredAsync(
                closeResult.Sale.SaleId,
                fiscalNotRequiredReason ?? "mali fiş gerekmiyor",
                ct);

            fiscalOutcome = new FiscalOutcome(
                "NotRequired",
                null,
                null,
                false,
                false);
        }
        else
        {
            fiscalOutcome = await fiscal.ProcessSaleAsync(
                closeResult.Sale.SaleId,
                ct);
        }

        // Once the sale exists, the reopen, external-card and auto-void steps run with
        // CancellationToken.None, so cancelling ct does not interrupt them halfway.
        var none = CancellationToken.None;

        // This is called for every fiscal status; the helper itself decides from the status
        // whether to finalize.
        await FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(
            sales,
            log,
            closeResult.Sale.SaleId,
            fiscalOutcome.FiscalStatus,
            ct);

        // Fiş kesinlikle kesilmediyse paket siparişi yeniden açılır.
        // İstisna: ödemenin bir bölümü ÖKC dışında çekilmiş (harici kart terminali) bir satış geri alınmaz;
        // operatör fişi yeniden keser ya da gerekiyorsa kartı iade edip satışı iptal eder.
        var reopenedForNoFiscal = false;
        // When set, this blocks both the reopen below and the later auto-void.
        var externalCardKept = false;
        // The fiscal outcome's own user message is returned unless the external-card case replaces
        // it.
        var warning = fiscalOutcome.UserMessage;
        // The stored sale is checked for external card payment, independently of the
        // cardCollectedExternally argument. That query runs only when the receipt was certainly
        // not issued.
        if (FiscalSaleFlow.ReceiptCertainlyNotIssued(fiscalOutcome)
            && await sales.HasExternallyCollectedCardAsync(closeResult.Sale.SaleId, none))
        {
            externalCardKept = true;
            warning = "Mali fiş kesilemedi. Satışta yazarkasa dışında çekilmiş kart ödemesi olduğu için satış geri alınmadı; "
                      + "'Mali Fiş Bekliyor' listesinden fişi yeniden kesin ya da gerekiyorsa kartı iade edip satışı iptal edin.";
            log.LogWarning(
                "Mali fiş kesilmedi ama paket ödemesi ÖKC dışında çekilmiş kart: satış korundu, paket yeniden açılmadı. packageOrderId={Id} saleId={SaleId}",
                packageOrderId,
                closeResult.Sale.SaleId);
        }
        else if (FiscalSaleFlow.ReceiptCertainlyNotIssued(fiscalOutcome))
        {
            // The reopen can return false; the auto-void path below may still run in that case.
            reopenedForNoFiscal = await packages.ReopenAfterAbandonedSaleAsync(
                packageOrderId,
                closeResult.Sale.SaleId,
                scope,
                none);
            if (reopenedForNoFiscal)
            {
                log.LogWarning(
                    "Mali fiş kesilmedi (kesin red): paket servis satışı oluşmadı, sipariş yeniden açıldı. packageOrderId={Id} saleId={SaleId}",
                    packageOrderId,
                    closeResult.Sale.SaleId);
            }
        }

        // ShouldAutoVoid must hold both without and with the external-card flag. The database
        // check for that flag is skipped when cardCollectedExternally is already true, or when an
        // earlier condition fails.
        var shouldAutoVoidUnfiscalized = !reopenedForNoFiscal
            && !externalCardKept
            && !fiscalNotRequired
            && FiscalSaleFlow.ShouldAutoVoid(fiscalOutcome, false)
            && FiscalSaleFlow.ShouldAutoVoid(
                fiscalOutcome,
                cardCollectedExternally || await sales.HasExternallyCollectedCardAsync(
                    closeResult.Sale.SaleId,
                    none));

        if (shouldAutoVoidUnfiscalized)
        {
            var voidOutcome = await FiscalSaleFlow.AutoVoidUnfiscalizedSaleAsync(
                sales,
                fiscal,
                scope,
                closeResult.Sale.SaleId,
                deferUntilFiscal: false,
                reason: "paket servis: mali fiş kesilmedi",
                log,
                none);
            // Only an "AutoVoided" result reopens the order; any other void outcome leaves it
            // closed.
            if (voidOutcome == "AutoVoided")
            {
                reopenedForNoFiscal = await packages.ReopenAfterAbandonedSaleAsync(
                    packageOrderId,
                    closeResult.Sale.SaleId,
                    scope,
                    none);
            }
        }

        PrintJobSummary? printJob = null;
        // Enqueue failures, including cancellation through ct, are logged and swallowed, so the
        // outcome is still returned with no print job.
        try
        {
            if (!reopenedForNoFiscal
                && await packages.ShouldEnqueueSaleReceiptAsync(scope, closeResult.Sale.SaleId, none))
            {
                printJob = await printQueue.EnqueueSaleReceiptAsync(
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    closeResult.Sale.SaleId,
                    scope.UserId,
                    ct);
            }
        }
        catch (Exception ex)
        {
            log.LogError(
                ex,
                "Paket servis fişi kuyruğa alınamadı. saleId={SaleId}",
                closeResult.Sale.SaleId);
        }

        // This call sits outside the try block, so label enqueue exceptions propagate to the
        // caller.
        if (saleLabels is not null && !reopenedForNoFiscal)
            await saleLabels.EnqueueAfterSaleAsync(scope, closeResult.Sale.SaleId, ct);

        // Status comes from CloseAsync even when the order was reopened afterwards;
        // ReopenedForNoFiscal tells callers which happened. PrintJobId and PrintStatus are null
        // when nothing was queued.
        return new RetailPackageCloseOutcome(
            closeResult.PackageOrderId,
            closeResult.Status,
            closeResult.Sale.SaleId,
            closeResult.Sale.DocumentNo,
            closeResult.Sale.GrandTotal.Minor,
            fiscalOutcome.FiscalStatus,
            fiscalOutcome.ReceiptNo,
            warning,
            reopenedForNoFiscal,
            printJob?.Id,
            printJob?.Status);
    }
}
