/*
 * Immutable records for a profitability report, where each product item carries quantity, revenue,
 * cost, profit and margin, and the read model adds report-wide totals and counts.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record ProfitabilityItem(
    string ProductId,
    string ProductName,
    string? CategoryId,
    string? CategoryName,
    long QuantityMinor,
    long QuantityScale,
    long RevenueMinor,
    long CostMinor,
    long ProfitMinor,
    long MarginBasisPoints,
    long IkramAmountMinor);

public sealed record ProfitabilityReadModel(
    IReadOnlyList<ProfitabilityItem> Items,
    long TotalRevenueMinor,
    long TotalCostMinor,
    long TotalProfitMinor,
    long MarginBasisPoints,
    long MissingCostProductCount,
    long TotalIkramMinor,
    long IkramLineCount,
    long CurrentCostLineCount = 0);
