/*
 * Holds a waste total and a count as two 64-bit values.
 */
namespace Drabeno.LocalCore.Features.Reports.QuickSummary;

public sealed record QuickSummaryWaste(long TotalMinor, long Count);
