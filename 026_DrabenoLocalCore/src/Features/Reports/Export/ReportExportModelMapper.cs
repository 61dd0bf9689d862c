/*
 * Converts a detailed report read model into the shared export model. Map hands each section of
 * the report (context, reconciliation, end of day, cash, expense, cashier and sales) to its own
 * private helper, and builds the result from their outputs by constructor position. The helpers
 * copy fields one to one and never recompute totals. Nested collections are turned into new lists
 * with Select and ToList, so the export holds materialized lists. The mapper keeps no state, and
 * its only option is includeCourierCash, which decides whether courier cash figures reach the
 * end-of-day export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.Reporting.Export;

namespace Drabeno.LocalCore.Features.Reports.Export;

/// <summary>Maps LocalCore report read models to the shared export DTOs.</summary>
public static class ReportExportModelMapper
{
    /// <summary>
    /// Courier cash is left out by default, so a caller must pass true to export it. Each section
    /// of report is dereferenced by its helper, so none of them may be null.
    /// </summary>
    public static DetailedReportExportModel Map(DetailedReportReadModel report, bool includeCourierCash = false)
    {
        // The arguments are positional, so their order must match the export model's constructor;
        // swapping two sections of the same type would compile but put the data in the wrong
        // fields.
        return new DetailedReportExportModel(
            MapContext(report.Filter, report.Context),
            MapReconciliation(report.Reconciliation),
            MapEndOfDay(report.EndOfDay, includeCourierCash),
            MapCash(report.Cash),
            MapExpense(report.Expense),
            MapCashier(report.Cashier),
            MapSales(report.Sales)
        );
    }

    /// <summary>
    /// The time range comes from the filter and not from the context, while generation and
    /// data-as-of times stay in the context. Capabilities are copied flag by flag. An empty warning
    /// list yields an empty list, never null.
    /// </summary>
    private static ReportExportContext MapContext(ReportFilterRange filter, ReportContext ctx) =>
        new(
            ctx.BusinessName,
            ctx.BranchName,
            ctx.TerminalName,
            ctx.CashierName,
            ctx.ShiftName,
            ctx.CurrencyCode,
            ctx.Timezone,
            ctx.ReportSchemaVersion,
            filter.FromUtc,
            filter.ToUtc,
            ctx.GeneratedAtUtc,
            ctx.DataAsOfUtc,
            ctx.DataSource,
            ctx.IsComplete,
            new ReportExportCapabilities(
                ctx.Capabilities.SupportsCashShiftWriteFlow,
                ctx.Capabilities.SupportsFullReturns,
                ctx.Capabilities.SupportsPartialReturns,
                ctx.Capabilities.SupportsCancelledLines,
                ctx.Capabilities.UsesHistoricalNameSnapshots,
                ctx.Capabilities.SupportsMultiTerminal,
                ctx.Capabilities.SupportsMultiBranch,
                ctx.Capabilities.SupportsCentralReporting,
                ctx.Capabilities.SupportsSyncLag
            ),
            ctx.Warnings.Select(w => new ReportExportWarning(w.Code, w.Message, w.Count)).ToList()
        );

    /// <summary>
    /// HasMismatch is copied as given and is not derived again from the difference and count fields
    /// beside it.
    /// </summary>
    private static ReportExportReconciliation MapReconciliation(ReportReconciliation r) =>
        new(
            r.SalesPaymentDifferenceMinor,
            r.CashMovementDifferenceMinor,
            r.RefundPaymentDifferenceMinor,
            r.ShiftDifferenceMinor,
            r.UnknownPaymentTypeCount,
            r.UnsyncedRecordCount,
            r.PartiallyRefundedExcludedCount,
            r.InventoryReturnOrphanCount,
            r.HasMismatch
        );

    /// <summary>
    /// The last three arguments are null when includeCourierCash is false, and also null when it is
    /// true but CourierCash is absent, through the null-conditional access. With the flag true and
    /// CollectedMinor of 5000, the export gets 5000. Both the payment and the channel breakdowns
    /// route their nested methods through MapMethods.
    /// </summary>
    private static EndOfDayExportModel MapEndOfDay(EndOfDayReadModel e, bool includeCourierCash) =>
        new(
            e.GrossSalesMinor,
            e.ReturnTotalMinor,
            e.DiscountTotalMinor,
            e.IkramPaymentTotalMinor,
            e.IkramPaymentCount,
            e.IkramLineTotalMinor,
            e.IkramLineCount,
            e.IkramByReason.Select(r => new IkramReasonExportItem(r.Kind, r.Reason, r.AmountMinor, r.Count)).ToList(),
            e.NetSalesMinor,
            e.ReceiptCount,
            e.ReturnedReceiptCount,
            e.AverageBasketMinor,
            e.VatBreakdown.Select(v => new VatBreakdownExportItem(v.VatRateBasisPoints, v.TaxableAmountMinor, v.VatAmountMinor, v.GrossAmountMinor)).ToList(),
            e.PaymentBreakdown.Select(p => new PaymentBreakdownExportItem(p.PaymentTypeCode, p.PaymentTypeName, p.AmountMinor, p.TransactionCount, MapMethods(p.Methods))).ToList(),
            e.ChannelPaymentBreakdown.Select(c => new ChannelPaymentBreakdownExportItem(c.ChannelCode, c.ChannelName, c.PaymentTypeCode, c.PaymentTypeName, c.AmountMinor, c.TransactionCount, c.FiscalizedAmountMinor, MapMethods(c.Methods))).ToList(),
            e.ShiftCount,
            e.OpenShiftCount,
            e.OpeningCashTotalMinor,
            e.ExpectedCashTotalMinor,
            e.CountedCashTotalMinor,
            e.DifferenceTotalMinor,
            e.PendingCardRefundTotalMinor,
            e.PendingCardRefundCount,
            e.UnfiscalizedSalesTotalMinor,
            e.UnfiscalizedSalesCount,
            includeCourierCash ? e.CourierCash?.CollectedMinor : null,
            includeCourierCash ? e.CourierCash?.CollectedCount : null,
            includeCourierCash ? e.CourierCash?.SettledMinor : null
        );

    /// <summary>
    /// Treats a null method list as empty, so the export always gets a list (possibly empty) rather
    /// than null.
    /// </summary>
    private static IReadOnlyList<PaymentMethodBreakdownExportItem> MapMethods(IReadOnlyList<PaymentMethodBreakdownItem>? methods) =>
        (methods ?? Array.Empty<PaymentMethodBreakdownItem>())
        .Select(m => new PaymentMethodBreakdownExportItem(m.Kod, m.Name, m.AmountMinor, m.TransactionCount))
        .ToList();

    /// <summary>
    /// The property pattern binds BranchCash only when it is present; otherwise the branch cash
    /// export is null. Shifts and movements are mapped item by item in their source order.
    /// </summary>
    private static CashExportModel MapCash(CashReadModel c) =>
        new(
            c.ShiftCount,
            c.OpenShiftCount,
            c.OpeningTotalMinor,
            c.CashSalesTotalMinor,
            c.CashRefundTotalMinor,
            c.ExpenseOutTotalMinor,
            c.CurrentAccountCollectionTotalMinor,
            c.CashInTotalMinor,
            c.CashOutTotalMinor,
            c.ExpectedTotalMinor,
            c.CountedTotalMinor,
            c.DifferenceTotalMinor,
            c.Shifts.Select(s => new CashShiftExportItem(s.ShiftId, s.CashierName, s.TerminalName, s.OpenedAtUtc, s.ClosedAtUtc, s.IsOpen, s.OpeningAmountMinor, s.CashSalesMinor, s.CashRefundsMinor, s.CashExpensesMinor, s.CashInMinor, s.CashOutMinor, s.CurrentAccountCollectionsMinor, s.ExpectedAmountMinor, s.CountedAmountMinor, s.DifferenceMinor)).ToList(),
            c.Movements.Select(m => new CashMovementExportItem(m.MovementId, m.OccurredAtUtc, m.MovementTypeName, m.Description, m.AmountMinor, m.Direction, m.PaymentTypeName, m.CashierName, m.ReferenceType, m.ReferenceId)).ToList(),
            c.CurrentAccountCardCollectionTotalMinor,
            c.BranchCash is { } b ? new BranchCashExport(b.Separated, b.IncludedInExpected, b.CashInMinor, b.CashOutMinor) : null
        );

    /// <summary>
    /// Categories and individual items are mapped separately. TotalExpenseMinor and ExpenseCount
    /// are copied as they are and not summed from the lists.
    /// </summary>
    private static ExpenseExportModel MapExpense(ExpenseReadModel e) =>
        new(
            e.TotalExpenseMinor,
            e.ExpenseCount,
            e.Categories.Select(c => new ExpenseCategoryExportItem(c.CategoryName, c.AmountMinor, c.ItemCount)).ToList(),
            e.Items.Select(i => new ExpenseExportItem(i.OccurredAtUtc, i.CategoryName, i.Description, i.PaymentTypeName, i.AmountMinor, i.CashierName, i.TerminalName)).ToList()
        );

    /// <summary>
    /// CashierCount is taken from the read model and not from the number of entries in Cashiers, so
    /// the two can differ if the source differs.
    /// </summary>
    private static CashierExportModel MapCashier(CashierReadModel c) =>
        new(
            c.CashierCount,
            c.Cashiers.Select(x => new CashierExportItem(x.CashierName, x.ReceiptCount, x.ReturnedReceiptCount, x.GrossSalesMinor, x.ReturnTotalMinor, x.DiscountTotalMinor, x.IkramPaymentTotalMinor, x.IkramLineTotalMinor, x.NetSalesMinor, x.AverageBasketMinor, x.OpenShiftCount, x.HasOpenShift)).ToList()
        );

    /// <summary>
    /// Product sales and top products share MapProductSalesItem, so both lists export the same
    /// shape. Category and hourly rows are built inline.
    /// </summary>
    private static SalesExportModel MapSales(SalesReadModel s) =>
        new(
            s.ProductSales.Select(MapProductSalesItem).ToList(),
            s.CategorySales.Select(c => new CategorySalesExportItem(c.CategoryName, c.UnitCode, c.QuantityMinor, c.QuantityScale, c.GrossAmountMinor, c.DiscountAmountMinor, c.IkramAmountMinor, c.ReturnAmountMinor, c.NetAmountMinor, c.VatAmountMinor)).ToList(),
            s.TopProducts.Select(MapProductSalesItem).ToList(),
            s.HourlySales.Select(h => new HourlySalesExportItem(h.LocalHour, h.ReceiptCount, h.NetSalesMinor)).ToList()
        );

    /// <summary>
    /// Quantity stays as a minor value with its scale, so consumers must apply QuantityScale
    /// themselves to get the real quantity.
    /// </summary>
    private static ProductSalesExportItem MapProductSalesItem(ProductSalesItem p) =>
        new(p.ProductName, p.CategoryName, p.UnitCode, p.QuantityMinor, p.QuantityScale, p.GrossAmountMinor, p.DiscountAmountMinor, p.IkramAmountMinor, p.ReturnAmountMinor, p.NetAmountMinor, p.VatAmountMinor);
}
