/*
 * Reads a branch's delivery settlement settings and whether a cloud fiscal device exists for the
 * sales channel, then merges them into one record. A card mode that is missing or not valid
 * becomes AUTO. AUTO then resolves to KEEP_OPEN when a courier fiscal device exists, and to
 * EXTERNAL when none does.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal;

namespace Drabeno.LocalCore.Restaurant;

public sealed record DeliverySettlementSettings(bool SettleAtOrder, string CardMode, bool AllowUndecidedPayment, string EffectiveCardMode, bool HasCourierFiscalDevice);

public static class DeliverySettlementPolicy
{
    private sealed record SettingsRow(long SettleAtOrder, string CardMode, long AllowUndecidedPayment);

    public static async Task<DeliverySettlementSettings> LoadAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string branchId, CancellationToken ct, string channel = "restaurant")
    {
        // Boolean columns go through dialect.BoolAsInt so that SettingsRow can map them as long on
        // any SQL dialect. Only branch_id filters the row.
        var sql = $"SELECT {dialect.BoolAsInt("delivery_settle_at_order")} AS SettleAtOrder,\r\n       delivery_settle_card_mode AS CardMode,\r\n       {dialect.BoolAsInt("delivery_allow_undecided_payment")} AS AllowUndecidedPayment\r\n  FROM branch_restaurant_settings WHERE branch_id=@BranchId";
        var row = await conn.QuerySingleOrDefaultAsync<SettingsRow>(new CommandDefinition(sql, new { BranchId = branchId }, transaction: tx, cancellationToken: ct));

        string cardMode = DeliverySettleCardModes.IsValid(row?.CardMode) ? row!.CardMode : "AUTO";
        bool courierFiscal = await FiscalSaleFlow.HasCloudDeviceForChannelAsync(conn, tx, tenantId, branchId, channel, ct);
        string effective = cardMode == "AUTO"
            ? (courierFiscal ? "KEEP_OPEN" : "EXTERNAL")
            : cardMode;

        // When the branch has no settings row, both flags compare null with 1L and end up false.
        return new DeliverySettlementSettings(
            row?.SettleAtOrder == 1L,
            cardMode,
            row?.AllowUndecidedPayment == 1L,
            effective,
            courierFiscal);
    }
}
