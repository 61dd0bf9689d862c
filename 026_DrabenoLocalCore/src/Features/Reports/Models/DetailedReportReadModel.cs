/*
 * Bundles the filter, the context and the section read models into one immutable detailed report.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record DetailedReportReadModel(
    ReportFilterRange Filter,
    ReportContext Context,
    ReportReconciliation Reconciliation,
    EndOfDayReadModel EndOfDay,
    CashReadModel Cash,
    ExpenseReadModel Expense,
    CashierReadModel Cashier,
    SalesReadModel Sales);
