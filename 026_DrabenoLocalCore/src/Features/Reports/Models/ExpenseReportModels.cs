/*
 * Immutable records for expense reports: one row per expense, and an aggregate carrying totals,
 * category summaries and rows.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record ExpenseReportItem(
    string ExpenseId,
    DateTimeOffset OccurredAtUtc,
    string CategoryId,
    string CategoryName,
    string Description,
    string PaymentTypeCode,
    string PaymentTypeName,
    long AmountMinor,
    string CashierId,
    string CashierName,
    string TerminalId,
    string TerminalName);

/// <summary>
/// Totals and count are stored as their own fields, not computed from Items, next to the
/// ItemsTruncated flag.
/// </summary>
public sealed record ExpenseReadModel(
    long TotalExpenseMinor,
    long ExpenseCount,
    IReadOnlyList<ExpenseCategorySummary> Categories,
    IReadOnlyList<ExpenseReportItem> Items,
    bool ItemsTruncated);
