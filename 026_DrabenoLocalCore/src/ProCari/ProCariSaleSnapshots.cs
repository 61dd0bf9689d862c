/*
 * Reads the stored PRO discount record for one sale, scoped by tenant, and turns it into a display
 * view. LoadAsync queries sale_pro_cari_discounts through Dapper and maps the columns by name onto
 * the private Row record. It then builds the view, trimming the cari id and formatting the applied
 * value with ProCariDiscountEngine.FormatValue.
 */
using System.Data;
using Dapper;

namespace Drabeno.LocalCore.ProCari;

public sealed record ProCariSaleSnapshotView(
    string SaleId,
    string CariId,
    string RuleId,
    string RuleName,
    string Model,
    string DiscountType,
    long AppliedValue,
    string AppliedValueText,
    long DiscountAmount,
    long CalculatedAmount,
    long SubtotalAmount,
    long OrderNumber,
    string StackingPolicy,
    string OverrideKind,
    string OverrideReason)
{
    /// <summary>
    /// Only an exact "PERCENT" discount type appends the formatted value; every other type shows
    /// just the rule name.
    /// </summary>
    public string Label => DiscountType == "PERCENT"
        ? $"PRO • {RuleName} {AppliedValueText}"
        : $"PRO • {RuleName}";
}

public static class ProCariSaleSnapshots
{
    /// <summary>
    /// Property names mirror the selected column names so Dapper can bind each column by name.
    /// </summary>
    private sealed record Row(
        string sale_id,
        string cari_id,
        string rule_id,
        string rule_name,
        string model,
        string discount_type,
        long applied_value,
        long discount_amount,
        long calculated_amount,
        long subtotal_amount,
        long order_number,
        string stacking_policy,
        string override_kind,
        string override_reason);

    public static async Task<ProCariSaleSnapshotView?> LoadAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        string saleId,
        CancellationToken ct)
    {
        // Passing tx lets the read join the caller's transaction when one is given; Dapper returns
        // null for no row and throws if several rows match.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition("""
SELECT sale_id, cari_id, rule_id, rule_name, model, discount_type, applied_value, discount_amount, calculated_amount,
       subtotal_amount, order_number, stacking_policy, override_kind, override_reason
  FROM sale_pro_cari_discounts WHERE tenant_id=@TenantId AND sale_id=@SaleId
""",
                new { TenantId = tenantId, SaleId = saleId },
                tx,
                flags: CommandFlags.Buffered,
                cancellationToken: ct));
        // No stored row yields a null view rather than an empty one.
        return row is null ? null : new ProCariSaleSnapshotView(
            row.sale_id,
            row.cari_id.Trim(),
            row.rule_id,
            row.rule_name,
            row.model,
            row.discount_type,
            row.applied_value,
            ProCariDiscountEngine.FormatValue(row.discount_type, row.applied_value),
            row.discount_amount,
            row.calculated_amount,
            row.subtotal_amount,
            row.order_number,
            row.stacking_policy,
            row.override_kind,
            row.override_reason);
    }
}
