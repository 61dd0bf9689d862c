/*
 * Immutable records for waste reporting: plain totals, a fuller summary, and per-reason rows.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record WasteTotals(long TotalCostMinor, long MovementCount);

/// <summary>
/// WasteRatioBp is nullable, so a summary can carry no ratio at all.
/// </summary>
public sealed record WasteSummary(long TotalCostMinor, long MovementCount, long ZeroCostCount, long NetSalesMinor, long? WasteRatioBp);

public sealed record WasteReasonItem(string ReasonCode, string Label, long CostMinor, long Count);
