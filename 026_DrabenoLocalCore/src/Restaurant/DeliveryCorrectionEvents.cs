/*
 * Loads one delivery payment correction by id within the caller's tenant and transaction and turns
 * it into a DeliveryPaymentCorrectionV1 payload. It then records that payload through
 * MasterDataEvents.EmitAsync on the same connection and transaction, so the event is only kept if
 * the caller commits.
 */
namespace Drabeno.LocalCore.Restaurant;

using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Customers;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Sales;
using Drabeno.Sync.Contracts.Payloads;

public static class DeliveryCorrectionEvents
{
    public static async Task EmitCorrectionAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string correctionId, DateTimeOffset now, CancellationToken ct)
    {
        // The query runs on the caller's transaction, so it can see a correction row the caller
        // has not yet committed. The LEFT JOIN keeps the correction even without a matching check,
        // in which case CheckNo is null. The dialect renders created_at as text, so CreatedAt
        // arrives as a string.
        var row = await conn.QuerySingleOrDefaultAsync<CorrectionRow>(new CommandDefinition(
            "SELECT d.id AS Id, d.branch_id AS BranchId, d.terminal_id AS TerminalId, d.check_id AS CheckId, rc.check_no AS CheckNo,\r\n" +
            "       d.sale_id AS SaleId, d.from_method AS FromMethod, d.to_method AS ToMethod, d.amount AS Amount, d.reason AS Reason,\r\n" +
            "       d.user_id AS UserId, " + dialect.TimestampAsText("d.created_at") + " AS CreatedAt\r\n" +
            "  FROM delivery_payment_corrections d\r\n" +
            "  LEFT JOIN restaurant_checks rc ON rc.id = d.check_id\r\n" +
            " WHERE d.id=@Id AND d.tenant_id=@TenantId",
            new { Id = correctionId, scope.TenantId }, tx, cancellationToken: ct));
        // An unknown id, or an id belonging to another tenant, emits nothing and raises no error.
        if (row is null) return;
        var payload = new DeliveryPaymentCorrectionV1
        {
            CorrectionId = row.Id, CheckId = row.CheckId, CheckNo = row.CheckNo, SaleId = row.SaleId,
            FromMethod = row.FromMethod, ToMethod = row.ToMethod, AmountMinor = row.Amount,
            Reason = row.Reason, ActorUserId = row.UserId, TerminalId = row.TerminalId, CreatedAt = row.CreatedAt,
        };
        // An empty terminal id is passed as null, the same as a missing one; the event is keyed by
        // the correction id with version 1.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, scope.TenantId, row.BranchId,
            string.IsNullOrEmpty(row.TerminalId) ? null : row.TerminalId,
            "DeliveryPaymentCorrection", row.Id, "DeliveryPaymentCorrected", 1, payload, now, ct);
    }

    /// <summary>
    /// Property names match the SELECT aliases, which is how Dapper fills this record; Amount goes
    /// into the payload's AmountMinor.
    /// </summary>
    private sealed record CorrectionRow(string Id, string BranchId, string? TerminalId, string CheckId,
        string? CheckNo, string? SaleId, string FromMethod, string ToMethod, long Amount, string? Reason,
        string? UserId, string CreatedAt);
}
