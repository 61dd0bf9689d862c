/*
 * Holds SQL fragments that merge receipt-based returns (returns tables) and quick refunds into
 * uniform derived tables at three levels of detail: refund event, payment leg and refunded line.
 * Callers embed a constant as a subquery under an alias and filter it with InWindow on that alias.
 * That requires @TenantId, @CashierId, @ShiftId, @FromUtc and @ToUtc to be bound.
 */
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

internal static class RefundLedger
{
    /// <summary>
    /// One row per refund; kind tells the two sources apart, and column names come from the first
    /// UNION branch.
    /// </summary>
    public const string Events =
        """
        (SELECT r.id AS refund_id, 'RECEIPT' AS kind, r.tenant_id AS tenant_id, r.branch_id AS branch_id,
                r.terminal_id AS terminal_id, r.performed_by AS user_id, r.original_sale_id AS original_sale_id,
                r.total_amount AS amount, r.created_at AS created_at
           FROM returns r
         UNION ALL
         SELECT q.id, 'QUICK', q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.amount, q.created_at
           FROM quick_refunds q)
        """;

    /// <summary>
    /// A receipt return yields one row per return_payments row, while a quick refund yields a
    /// single row with its own method and a NULL sale_payment_id.
    /// </summary>
    public const string PaymentLegs =
        """
        (SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,
                r.performed_by AS user_id, r.original_sale_id AS original_sale_id, rp.method AS method, rp.amount AS amount,
                rp.sale_payment_id AS sale_payment_id, r.created_at AS created_at
           FROM return_payments rp
           JOIN returns r ON r.id = rp.return_id
         UNION ALL
         SELECT q.id, q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, q.method, q.amount, NULL, q.created_at
           FROM quick_refunds q)
        """;

    /// <summary>
    /// Quick refund lines are found through SALE_RETURN stock movements tied to the same document
    /// and original sale. Their amount is line_total*quantity/sold quantity rounded half up by
    /// (2ab+c)/(2c), assuming integer division: 1000, 2 of 3 gives 4003/6 = 667.
    /// </summary>
    public const string Lines =
        """
        (SELECT r.id AS refund_id, r.tenant_id AS tenant_id, r.branch_id AS branch_id, r.terminal_id AS terminal_id,
                r.performed_by AS user_id, r.original_sale_id AS original_sale_id, rl.original_sale_line_id AS original_sale_line_id,
                rl.returned_quantity AS returned_quantity, rl.total_amount AS amount, r.created_at AS created_at
           FROM return_lines rl
           JOIN returns r ON r.id = rl.return_id
         UNION ALL
         SELECT q.id, q.tenant_id, q.branch_id, q.terminal_id, q.user_id, q.original_sale_id, qm.source_sale_line_id, qm.quantity,
                CASE WHEN qsl.quantity = 0 THEN 0
                     ELSE (2 * qsl.line_total * qm.quantity + qsl.quantity) / (2 * qsl.quantity) END,
                q.created_at
           FROM quick_refunds q
           JOIN stock_movements qm ON qm.document_id = q.document_id AND qm.source_sale_id = q.original_sale_id
                                  AND qm.movement_type = 'SALE_RETURN' AND qm.source_sale_line_id IS NOT NULL
           JOIN sale_lines qsl ON qsl.id = qm.source_sale_line_id)
        """;

    /// <summary>
    /// A NULL cashier or shift parameter switches that filter off. The shift filter keeps a row
    /// only when that shift covers it.
    /// </summary>
    public static string InWindow(string alias, ReportFilterRange filter) =>
        $"""
        {alias}.tenant_id=@TenantId AND {ReportScopeSql.Terminal(alias, filter)}
           AND (@CashierId IS NULL OR {alias}.user_id=@CashierId)
           AND (@ShiftId IS NULL OR EXISTS (SELECT 1 FROM shifts rsh WHERE rsh.id=@ShiftId AND {ShiftCovers("rsh", alias)}))
           AND {alias}.created_at >= @FromUtc AND {alias}.created_at < @ToUtc
        """;

    /// <summary>
    /// Same terminal and a half-open interval from opened_at up to closed_at; a shift that is still
    /// open has no upper bound.
    /// </summary>
    public static string ShiftCovers(string shiftAlias, string alias) =>
        $"{shiftAlias}.terminal_id={alias}.terminal_id AND {alias}.created_at >= {shiftAlias}.opened_at " +
        $"AND ({shiftAlias}.closed_at IS NULL OR {alias}.created_at < {shiftAlias}.closed_at)";
}
