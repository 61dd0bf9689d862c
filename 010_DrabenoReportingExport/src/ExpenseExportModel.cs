/*
 * Immutable expense export data, with whole-number totals, a per-category list and an item list.
 */
using System.Collections.Generic;
using Drabeno.Reporting;

namespace Drabeno.Reporting.Export
{
    public sealed record ExpenseExportModel(
        long TotalExpenseMinor,
        long ExpenseCount,
        IReadOnlyList<ExpenseCategoryExportItem> Categories,
        IReadOnlyList<ExpenseExportItem> Items);
}
