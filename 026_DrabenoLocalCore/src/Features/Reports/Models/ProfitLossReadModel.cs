/*
 * Holds profit-and-loss totals and counts, and computes gross and operating profit from them on
 * each read, so the results always match the stored fields.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record ProfitLossReadModel(
    long NetSalesMinor,
    long CostOfSalesMinor,
    long WasteCostMinor,
    long CountShortageMinor,
    long CountSurplusMinor,
    long ExpensesMinor,
    long DiscountMinor,
    long IkramMinor,
    long CurrentCostLineCount,
    long MissingCostProductCount,
    long WasteZeroCostCount,
    IReadOnlyList<ProfitLossExpenseCategory> ExpenseCategories)
{
    public long GrossProfitMinor => NetSalesMinor - CostOfSalesMinor;

    public long CountAdjustmentMinor => CountSurplusMinor - CountShortageMinor;

    /// <summary>
    /// Example: sales 1000, cost 600, waste 50, surplus 20, shortage 30 and expenses 100 give 400 -
    /// 50 - 10 - 100 = 240.
    /// </summary>
    public long OperatingProfitMinor => GrossProfitMinor - WasteCostMinor + CountAdjustmentMinor - ExpensesMinor;
}
