using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Sales;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Mali fiş akışının satış tarafındaki karar ve yan etki yardımcıları
/// (satışı tamamlama, otomatik geri alma, kuyruğa bırakma).
/// </summary>
public static class FiscalSaleFlow
{
    /// <summary>
    /// Yazarkasa dışında çekilmiş kart ödemesi bulunduğu için satışın geri alınmadığı durumda
    /// operatöre gösterilen mesaj.
    /// </summary>
    public const string ExternalCardKeptMessage =
        "Mali fiş kesilemedi. Satışta yazarkasa dışında çekilmiş kart ödemesi olduğu için satış " +
        "geri alınmadı; 'Mali Fiş Bekliyor' listesinden fişi yeniden kesin ya da gerekiyorsa kartı " +
        "iade edip satışı iptal edin.";

    /// <summary>
    /// Kiracının mali entegrasyon ayarlarında "satışı mali fişe kadar ertele" açık mı?
    /// </summary>
    public static async Task<bool> IsDeferUntilFiscalEnabledAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, CancellationToken ct)
    {
        // No settings row makes this scalar null, so a tenant without settings reads as deferral
        // off.
        var v = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT defer_sale_until_fiscal FROM fiscal_integration_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        // Only exactly 1 means enabled; null or any other stored value is treated as off.
        return v == 1;
    }

    /// <summary>
    /// Şube ve kanal için etkin, silinmemiş en az bir Bulut bağlantılı mali cihaz profili var mı?
    /// </summary>
    public static async Task<bool> HasCloudDeviceForChannelAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, string channel,
        CancellationToken ct)
    {
        // Profiles with a null branch_id apply to every branch of the tenant, so they match any
        // branchId passed in.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*) FROM fiscal_device_profiles
 WHERE tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId)
   AND connection_type='Cloud' AND channel=@Channel
   AND enabled=1 AND deleted_at IS NULL",
            new { TenantId = tenantId, BranchId = branchId, Channel = channel },
            transaction: tx, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// Fişin kesilmediği kesin mi? Operatör iptali, gönderilmediği kesin olan ya da kesin
    /// reddedilen sonuçlar true döner.
    /// </summary>
    public static bool ReceiptCertainlyNotIssued(FiscalOutcome outcome) =>
        outcome.FiscalStatus == "FiscalCancelledByUser"
        || outcome.OutcomeCertainty is "DefinitelyNotSent"
            or "DefiniteRejection";

    /// <summary>
    /// Hata kodu yazıcının düşük pil/güç kodu mu?
    /// </summary>
    public static bool IsBatteryCode(string? errorCode) =>
        string.Equals(errorCode, "ERR_PRINTER_BATTERY_LOW_POWER", StringComparison.Ordinal);

    /// <summary>
    /// Mali fiş kesildiyse (FiscalCompleted / NotRequired) satışı tamamlar; finalize hatası
    /// yalnız kritik log'a yazılır.
    /// </summary>
    public static async Task FinalizeIfFiscalSucceededAsync(
        SalesService sales, ILogger log, string saleId, string fiscalStatus, CancellationToken ct)
    {
        // Every other status returns without touching the sale; only these two mean a receipt
        // exists or none was needed.
        if (fiscalStatus is not ("FiscalCompleted" or "NotRequired"))
            return;
        try
        {
            var outcome = await sales.FinalizeSaleAfterFiscalSuccessAsync(saleId, ct);
            if (outcome == SaleFinalizeOutcome.Finalized)
                log.LogInformation("Mali fiş kesildi → satış tamamlandı (intent finalize). saleId={SaleId}", saleId);
        }
        catch (Exception finEx)
        {
            // The error is logged and swallowed, not rethrown: the receipt is already issued, so
            // the caller must not go on to void this sale.
            log.LogCritical(finEx,
                "MALİ FİŞ KESİLDİ ama satış finalize EDİLEMEDİ; otomatik onarıma bırakıldı. saleId={SaleId}", saleId);
        }
    }

    /// <summary>
    /// Fişi kesilmeyen satışı otomatik geri alır. Erteleme açıksa tamamlanmamış satış atılır;
    /// kapalıysa satış iptal edilir, cihazda açık belge varsa önce Mali Cihaz Optimize çalıştırılır.
    /// Sonuç: AutoVoided, AutoVoidFailed, ReceiptFinalized ya da PendingFiscalQueued.
    /// </summary>
    public static async Task<string> AutoVoidUnfiscalizedSaleAsync(
        SalesService sales, FiscalCoordinator fiscal, AuthenticatedScope scope, string saleId,
        bool deferUntilFiscal, string reason, ILogger log, CancellationToken ct)
    {
        // With deferral on, the sale is still only an intent with no permanent records, so it is
        // discarded instead of cancelled with reversals.
        if (deferUntilFiscal)
        {
            try
            {
                var removed = await sales.AbandonUnfiscalizedSaleAsync(saleId, ct);
                log.LogWarning(
                    "Mali fiş kesilmedi ({Reason}): tamamlanmamış satış (intent) atıldı, kalıcı hiçbir kayıt oluşmadı. " +
                    "saleId={SaleId} atıldı={Abandoned}", reason, saleId, removed);
                // False from the abandon call is reported the same as an exception, as
                // AutoVoidFailed.
                return removed ? "AutoVoided" : "AutoVoidFailed";
            }
            catch (Exception voidEx)
            {
                log.LogError(voidEx,
                    "Mali fiş kesilmedi ({Reason}) ama tamamlanmamış satış (intent) ATILAMADI. saleId={SaleId}",
                    reason, saleId);
                return "AutoVoidFailed";
            }
        }

        try
        {
            // The fixed PaymentFailed kind marks the cancel as automatic.
            await sales.CancelSaleAsync(saleId, scope.TenantId, scope.BranchId,
                scope.TerminalId, scope.UserId, ct, fiscalCancellationConfirmed: false,
                cancelKind: "PaymentFailed");
            log.LogWarning("Mali fiş kesilmedi ({Reason}): satış otomatik geri alındı (stok/kasa/cari reversal). saleId={SaleId}",
                reason, saleId);
            return "AutoVoided";
        }
        catch (SaleValidationException exCancel) when (exCancel.Code == "FISCAL_DEVICE_DOC_OPEN")
        {
            // Cihazda açık belge var: önce cihaz optimize edilir, sonuca göre karar verilir.
            var opt = await fiscal.OptimizeDeviceAsync(scope.TenantId, scope.BranchId, scope.TerminalId, ct: ct);
            // The device closed the open document as a real receipt, so the sale stands;
            // cancelling it would void a fiscalized sale.
            if (opt.Action == "finalized")
            {
                log.LogWarning(
                    "Otomatik geri alma durduruldu: cihaz açık belgeyi TAMAMLADI (fiş {ReceiptNo}) → satış " +
                    "geçerlidir, iptal edilmedi. saleId={SaleId}", opt.FiscalReceiptNo, saleId);
                return "ReceiptFinalized";
            }
            // The device dropped the open document, so the cancel that was blocked by
            // FISCAL_DEVICE_DOC_OPEN is retried once.
            if (opt.Action == "cancelled")
            {
                try
                {
                    await sales.CancelSaleAsync(saleId, scope.TenantId, scope.BranchId,
                        scope.TerminalId, scope.UserId, ct, fiscalCancellationConfirmed: false, cancelKind: "PaymentFailed");
                    log.LogWarning("Cihaz belgesi çözüldükten sonra satış otomatik geri alındı ({Reason}). saleId={SaleId}",
                        reason, saleId);
                    return "AutoVoided";
                }
                catch (Exception cancelEx2)
                {
                    // A second failure is not retried again; the sale stays queued for a later
                    // receipt.
                    log.LogError(cancelEx2, "Cihaz belgesi çözüldü ama satış geri alınamadı; kuyruğa bırakıldı. saleId={SaleId}", saleId);
                    return "PendingFiscalQueued";
                }
            }
            // Any other optimize action leaves the document state unknown, so the sale is queued
            // rather than cancelled.
            log.LogError("Cihazdaki açık belge çözülemedi ({Action}: {Message}); satış geri alınamadı, kuyruğa bırakıldı. saleId={SaleId}",
                opt.Action, opt.Message, saleId);
            return "PendingFiscalQueued";
        }
        catch (Exception cancelEx)
        {
            // Any other cancel failure also leaves the sale queued instead of throwing to the
            // caller.
            log.LogError(cancelEx, "Mali fiş kesilmedi ({Reason}) ama otomatik geri alma BAŞARISIZ; satış kuyruğa bırakıldı. saleId={SaleId}",
                reason, saleId);
            return "PendingFiscalQueued";
        }
    }

    /// <summary>
    /// Fişi kesilmeyen satış otomatik geri alınmalı mı? Yazarkasa dışı kart tahsilatı varsa hayır;
    /// cihaza hiç ulaşılamadıysa evet; cihaz hazır değilse hayır; aksi halde operatör iptali ya da
    /// kesin red durumunda evet.
    /// </summary>
    public static bool ShouldAutoVoid(FiscalOutcome outcome, bool anyExternallyCollectedCard) =>
        !anyExternallyCollectedCard
        && (outcome.DeviceUnreachable
            || (!outcome.DeviceNotReady
                && (outcome.FiscalStatus == "FiscalCancelledByUser"
                    || (outcome.FiscalStatus == "FiscalFailed"
                        && outcome.OutcomeCertainty == "DefiniteRejection"))));
}
