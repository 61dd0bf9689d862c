/*
 * Holds one expense category's amount and item count for profit-and-loss breakdowns.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record ProfitLossExpenseCategory(
    string CategoryId,
    string CategoryName,
    long AmountMinor,
    long ItemCount);
