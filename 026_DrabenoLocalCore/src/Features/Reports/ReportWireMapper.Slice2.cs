/*
 * Maps the end-of-day, cash and expense read models to their wire objects. Payment breakdown rows
 * come in two shapes: by payment type, and by channel plus type. Both shapes share one helper for
 * their per-method sub-rows. Optional blocks become JSON null instead of being left out:
 * branch_cash is null when the model has no branch cash, the waste fields are null without a
 * WasteTotals argument, and the courier fields are null unless the caller asks for them.
 * MapDetailed calls MapEndOfDay with no waste, so the waste fields of the detailed report are
 * always null.
 */
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports;

internal static partial class ReportWireMapper
{
    // ---- end_of_day ---------------------------------------------------------

    /// <summary>
    /// Maps the end-of-day read model to its wire object. <paramref name="waste"/> is an OPTIONAL
    /// block: when supplied it fills <c>waste_total_cost_minor</c> + <c>waste_movement_count</c>;
    /// when null those values are null.
    /// </summary>
    public static object MapEndOfDay(EndOfDayReadModel e, WasteTotals? waste = null, bool includeCourierCash = false)
    {
        // Each courier field is null when includeCourierCash is false, even if e.CourierCash holds
        // data. The field is also null when the flag is true but CourierCash is null, because the
        // ?. access yields null. Both cases bind to the nullable Money overload. For example, with
        // the flag false and CollectedMinor 4200, courier_collected_minor is null; with the flag
        // true it becomes "4200". The vat_breakdown row shape built here is repeated in MapVat.
        // Keep the two in step, or the end-of-day and VAT summary reports will disagree.
        return new
        {
            gross_sales_minor = Money(e.GrossSalesMinor),
            return_total_minor = Money(e.ReturnTotalMinor),
            discount_total_minor = Money(e.DiscountTotalMinor),
            net_sales_minor = Money(e.NetSalesMinor),
            receipt_count = Money(e.ReceiptCount),
            returned_receipt_count = Money(e.ReturnedReceiptCount),
            cancelled_sale_count = Money(e.CancelledSaleCount),
            cancelled_total_minor = Money(e.CancelledTotalMinor),
            payment_failed_attempt_count = Money(e.PaymentFailedAttemptCount),
            payment_failed_attempt_total_minor = Money(e.PaymentFailedAttemptTotalMinor),
            ikram_payment_total_minor = Money(e.IkramPaymentTotalMinor),
            ikram_payment_count = Money(e.IkramPaymentCount),
            ikram_line_total_minor = Money(e.IkramLineTotalMinor),
            ikram_line_count = Money(e.IkramLineCount),
            ikram_by_reason = e.IkramByReason.Select(r => new
            {
                kind = r.Kind,
                reason = r.Reason,
                amount_minor = Money(r.AmountMinor),
                count = Money(r.Count)
            }).ToArray(),
            average_basket_minor = Money(e.AverageBasketMinor),
            vat_breakdown = e.VatBreakdown.Select(v => new
            {
                vat_rate_basis_points = Money(v.VatRateBasisPoints),
                taxable_amount_minor = Money(v.TaxableAmountMinor),
                vat_amount_minor = Money(v.VatAmountMinor),
                gross_amount_minor = Money(v.GrossAmountMinor)
            }).ToArray(),
            payment_breakdown = e.PaymentBreakdown.Select(MapPaymentBreakdownItem).ToArray(),
            channel_payment_breakdown = e.ChannelPaymentBreakdown.Select(MapChannelPaymentBreakdownItem).ToArray(),
            shift_count = Money(e.ShiftCount),
            open_shift_count = Money(e.OpenShiftCount),
            opening_cash_total_minor = Money(e.OpeningCashTotalMinor),
            expected_cash_total_minor = Money(e.ExpectedCashTotalMinor),
            counted_cash_total_minor = Money(e.CountedCashTotalMinor),
            difference_total_minor = Money(e.DifferenceTotalMinor),
            pending_card_refund_total_minor = Money(e.PendingCardRefundTotalMinor),
            pending_card_refund_count = Money(e.PendingCardRefundCount),
            unfiscalized_sales_total_minor = Money(e.UnfiscalizedSalesTotalMinor),
            unfiscalized_sales_count = Money(e.UnfiscalizedSalesCount),
            external_card_as_cash_total_minor = Money(e.ExternalCardAsCashTotalMinor),
            external_card_as_cash_count = Money(e.ExternalCardAsCashCount),
            okc_disi_not_required_total_minor = Money(e.OkcDisiNotRequiredTotalMinor),
            okc_disi_not_required_count = Money(e.OkcDisiNotRequiredCount),
            okc_disi_ikram_total_minor = Money(e.OkcDisiIkramTotalMinor),
            okc_disi_ikram_count = Money(e.OkcDisiIkramCount),
            waste_total_cost_minor = Money(waste?.TotalCostMinor),
            waste_movement_count = Money(waste?.MovementCount),

            // Courier-cash block: null unless includeCourierCash is set.
            courier_collected_minor = Money(includeCourierCash ? e.CourierCash?.CollectedMinor : null),
            courier_collected_count = Money(includeCourierCash ? e.CourierCash?.CollectedCount : null),
            courier_settled_minor   = Money(includeCourierCash ? e.CourierCash?.SettledMinor   : null),
        };
    }

    /// <summary>One channel+type row.</summary>
    private static object MapChannelPaymentBreakdownItem(ChannelPaymentBreakdownItem c) =>
        new
        {
            channel_code = c.ChannelCode,
            channel_subtype = c.ChannelSubtype,
            channel_name = c.ChannelName,
            payment_type_code = c.PaymentTypeCode,
            payment_type_name = c.PaymentTypeName,
            amount_minor = Money(c.AmountMinor),
            transaction_count = Money(c.TransactionCount),
            fiscalized_amount_minor = Money(c.FiscalizedAmountMinor),
            methods = MapPaymentMethods(c.Methods)
        };

    /// <summary>One type row of a payment breakdown.</summary>
    private static object MapPaymentBreakdownItem(PaymentBreakdownItem p) =>
        new
        {
            payment_type_code = p.PaymentTypeCode,
            payment_type_name = p.PaymentTypeName,
            amount_minor = Money(p.AmountMinor),
            transaction_count = Money(p.TransactionCount),
            methods = MapPaymentMethods(p.Methods)
        };

    /// <summary>
    /// A null method list becomes an empty array, so the wire always carries [] rather than null
    /// for methods. Both breakdown item mappers rely on this. Each method row is materialized with
    /// ToArray when its parent row is built. The kod field name is emitted exactly as written and
    /// must match what clients read.
    /// </summary>
    private static object[] MapPaymentMethods(IReadOnlyList<PaymentMethodBreakdownItem>? methods) =>
        (methods ?? Array.Empty<PaymentMethodBreakdownItem>()).Select(m => new
        {
            kod = m.Kod,
            name = m.Name,
            amount_minor = Money(m.AmountMinor),
            transaction_count = Money(m.TransactionCount)
        }).ToArray();

    // ---- cash ---------------------------------------------------------------

    public static object MapCash(CashReadModel c) =>
        new
        {
            shift_count = Money(c.ShiftCount),
            open_shift_count = Money(c.OpenShiftCount),
            opening_total_minor = Money(c.OpeningTotalMinor),
            cash_sales_total_minor = Money(c.CashSalesTotalMinor),
            cash_refund_total_minor = Money(c.CashRefundTotalMinor),
            expense_out_total_minor = Money(c.ExpenseOutTotalMinor),
            current_account_collection_total_minor = Money(c.CurrentAccountCollectionTotalMinor),
            current_account_card_collection_total_minor = Money(c.CurrentAccountCardCollectionTotalMinor),
            cash_in_total_minor = Money(c.CashInTotalMinor),
            cash_out_total_minor = Money(c.CashOutTotalMinor),
            branch_cash = c.BranchCash is { } b
                ? new
                {
                    separated = b.Separated,
                    included_in_expected = b.IncludedInExpected,
                    cash_in_minor = Money(b.CashInMinor),
                    cash_out_minor = Money(b.CashOutMinor)
                }
                : null,
            expected_total_minor = Money(c.ExpectedTotalMinor),
            counted_total_minor = Money(c.CountedTotalMinor),
            difference_total_minor = Money(c.DifferenceTotalMinor),
            shifts = c.Shifts.Select(s => new
            {
                shift_id = s.ShiftId,
                cashier_id = s.CashierId,
                cashier_name = s.CashierName,
                terminal_id = s.TerminalId,
                terminal_name = s.TerminalName,
                opened_at_utc = Iso(s.OpenedAtUtc),
                closed_at_utc = Iso(s.ClosedAtUtc),
                is_open = s.IsOpen,
                opening_amount_minor = Money(s.OpeningAmountMinor),
                cash_sales_minor = Money(s.CashSalesMinor),
                cash_refunds_minor = Money(s.CashRefundsMinor),
                cash_expenses_minor = Money(s.CashExpensesMinor),
                cash_in_minor = Money(s.CashInMinor),
                cash_out_minor = Money(s.CashOutMinor),
                current_account_collections_minor = Money(s.CurrentAccountCollectionsMinor),
                expected_amount_minor = Money(s.ExpectedAmountMinor),
                counted_amount_minor = Money(s.CountedAmountMinor),
                difference_minor = Money(s.DifferenceMinor),
                row_version = s.RowVersion
            }).ToArray(),
            movements = c.Movements.Select(m => new
            {
                movement_id = m.MovementId,
                occurred_at_utc = Iso(m.OccurredAtUtc),
                movement_type_code = m.MovementTypeCode,
                movement_type_name = m.MovementTypeName,
                description = m.Description,
                amount_minor = Money(m.AmountMinor),
                direction = m.Direction,
                payment_type_code = m.PaymentTypeCode,
                payment_type_name = m.PaymentTypeName,
                cashier_id = m.CashierId,
                cashier_name = m.CashierName,
                shift_id = m.ShiftId,
                reference_type = m.ReferenceType,
                reference_id = m.ReferenceId
            }).ToArray()
        };

    // ---- expense ------------------------------------------------------------

    public static object MapExpense(ExpenseReadModel e) =>
        new
        {
            total_expense_minor = Money(e.TotalExpenseMinor),
            expense_count = Money(e.ExpenseCount),
            categories = e.Categories.Select(c => new
            {
                category_id = c.CategoryId,
                category_name = c.CategoryName,
                amount_minor = Money(c.AmountMinor),
                item_count = Money(c.ItemCount)
            }).ToArray(),
            items = e.Items.Select(i => new
            {
                expense_id = i.ExpenseId,
                occurred_at_utc = Iso(i.OccurredAtUtc),
                category_id = i.CategoryId,
                category_name = i.CategoryName,
                description = i.Description,
                payment_type_code = i.PaymentTypeCode,
                payment_type_name = i.PaymentTypeName,
                amount_minor = Money(i.AmountMinor),
                cashier_id = i.CashierId,
                cashier_name = i.CashierName,
                terminal_id = i.TerminalId,
                terminal_name = i.TerminalName
            }).ToArray()
        };
}
