/*
 * Records an authorised operator's verdict on a sale whose fiscal outcome stayed unknown because
 * the device's recent-document lookup could not find it. It loads the sale within the caller's
 * tenant, picks the latest device attempt, and answers a repeated decision from the earlier
 * outcome. Only after that does it check that the sale and the attempt are both still awaiting
 * recovery with the out-of-window code. The attempt update, the audit row and the sale status
 * change are written in one database transaction, so either all three land or none does.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// Yetkili kararı: cihazın son belgeler penceresi dışında kalan (HUGIN_RECOVER_OUT_OF_WINDOW)
    /// sonucu belirsiz satış için fiş kesildi ("issued") ya da kesilmedi ("not_issued") kaydedilir.
    /// Aynı karar tekrar gelirse yeniden uygulanmaz; ters karar reddedilir.
    /// </summary>
    public async Task<FiscalOperatorDecisionOutcome> ApplyOperatorDecisionAsync(string saleId, string decision,
        string? receiptNo, string? note, AuthenticatedScope scope, CancellationToken ct)
    {
        // The connection is opened explicitly because BeginTransaction below needs an open
        // connection.
        using var conn = _factory.Create();
        conn.Open();
        // Filtering by the caller's tenant means a sale that belongs to another tenant is reported
        // as not found.
        var sale = await conn.QuerySingleOrDefaultAsync<DecisionSaleRow>(new CommandDefinition(
            "SELECT status AS \"Status\", fiscal_status AS \"FiscalStatus\" FROM sales WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = saleId, scope.TenantId }, cancellationToken: ct));
        if (sale is null)
            return FiscalOperatorDecisionOutcome.NotAllowed("SALE_NOT_FOUND", "Satış bulunamadı.");
        // Son cihaz denemesi: /sales/pending-fiscal ve RecoverLatestAsync ile aynı seçim.
        var tx = await conn.QueryFirstOrDefaultAsync<DecisionTxRow>(new CommandDefinition(
            "SELECT id AS \"Id\", device_transaction_id AS \"DeviceTxId\", device_document_id AS \"DeviceDocumentId\",\r\n" +
            "       device_profile_id AS \"DeviceProfileId\", device_response_code AS \"Code\", status AS \"Status\"\r\n" +
            "  FROM fiscal_transactions\r\n" +
            $" WHERE sale_id=@SaleId AND {MayHaveReachedDeviceSql}\r\n" +
            " ORDER BY started_at DESC, id DESC LIMIT 1",
            new { SaleId = saleId }, cancellationToken: ct));
        if (tx is null)
            return FiscalOperatorDecisionOutcome.NotAllowed("NO_DEVICE_ATTEMPT", "Bu satış için cihaza gönderilmiş bir mali işlem yok.");

        // This runs before the recovery-state check because applying a decision moves both
        // statuses away from FiscalRecoveryRequired. Without it, a repeated request would be
        // rejected instead of being answered. When it returns an outcome, that outcome is returned
        // and nothing is written.
        var prior = await PriorDecisionOutcomeAsync(conn, saleId, tx.Id, decision, ct);
        if (prior is not null) return prior;

        // All three conditions must hold. For example, a sale in FiscalRecoveryRequired whose
        // latest attempt carries a different response code is refused as NOT_OUT_OF_WINDOW.
        if (sale.FiscalStatus != "FiscalRecoveryRequired" || tx.Status != "FiscalRecoveryRequired" || tx.Code != HuginRecoverOutOfWindowCode)
            return FiscalOperatorDecisionOutcome.NotAllowed("NOT_OUT_OF_WINDOW",
                "Yetkili kararı yalnız yazarkasanın son belgeler listesinde bulunamayan, sonucu belirsiz satış için verilebilir.");

        // Only the issued constant counts as issued; every other decision value takes the
        // FiscalFailed path.
        var issued = decision == OperatorDecisionIssued;
        var status = issued ? "FiscalCompleted" : "FiscalFailed";
        var now = _clock.GetUtcNow();
        using var dbTx = conn.BeginTransaction();
        // COALESCE keeps any stored receipt number when null is passed. That covers every
        // not-issued decision and an issued decision sent without a number.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE fiscal_transactions SET status=@Status, fiscal_receipt_no=COALESCE(@ReceiptNo, fiscal_receipt_no), finished_at=@Now WHERE id=@Id",
            new { Id = tx.Id, Status = status, ReceiptNo = issued ? receiptNo : null, Now = now }, dbTx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO audit_logs\r\n (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'Sale', @SaleId, @NewValue, @Now)",
            new
            {
                Id = Ulid.NewUlid(now), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                Action = issued ? AuditOperatorIssued : AuditOperatorNotIssued, SaleId = saleId,
                NewValue = System.Text.Json.JsonSerializer.Serialize(new { fiscalTransactionId = tx.Id, decision, receiptNo, note }),
                Now = now
            }, dbTx, cancellationToken: ct));
        // The sale status is set on the same transaction as the attempt. If any statement throws,
        // dbTx is disposed without Commit and the earlier writes are rolled back.
        await SetSaleFiscalStatusAsync(conn, dbTx, saleId, status, ct);
        dbTx.Commit();
        // The receipt number is echoed only for issued decisions, matching what was written to the
        // attempt row.
        return new FiscalOperatorDecisionOutcome(true, null, null, DecisionMessage(decision), decision, status, issued ? receiptNo : null);
    }
}
