using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Sales;

// Returned quantity of one original sale line. `saleLineIdExpr` is inlined as-is, so the
// caller decides which alias/table the sale-line id lives under. The total is the sum of:
//
//   * ledger rows: `return_lines WHERE original_sale_line_id = <expr>` summed on `returned_quantity`.
//   * `stock_movements` with `movement_type = 'SALE_RETURN'` whose `source_sale_line_id` names the
//     sale line, but only when no `returns` row exists for the movement's document id.
internal static class ReturnedQuantityLedger
{
    /// <summary>
    /// Each sum is wrapped in COALESCE, so a line with nothing returned yields 0 rather than NULL.
    /// The id expression is inlined into both subqueries. Example: return lines totalling 2 plus an
    /// unmatched movement of 1 give 3.
    /// </summary>
    public static string Sql(SqlDialect dialect, string saleLineIdExpr)
        => $"(COALESCE((SELECT {dialect.AsLong("SUM(rl.returned_quantity)")} FROM return_lines rl " +
           $"WHERE rl.original_sale_line_id={saleLineIdExpr}),0)" +
           $" + COALESCE((SELECT {dialect.AsLong("SUM(qm.quantity)")} FROM stock_movements qm " +
           $"WHERE qm.movement_type='SALE_RETURN' AND qm.source_sale_line_id={saleLineIdExpr} " +
           $"AND NOT EXISTS (SELECT 1 FROM returns qr WHERE qr.id=qm.document_id)),0))";

    // True when the sale header status permits further return-line requests.
    public static bool IsReturnableSaleStatus(string? status)
        => status is "Completed" or "PartiallyRefunded" or "Refunded";
}
