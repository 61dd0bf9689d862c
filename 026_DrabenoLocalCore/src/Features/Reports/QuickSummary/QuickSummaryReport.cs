/*
 * Bundles the header, sections and thermal-printer lines into one quick-summary report.
 */
using Drabeno.LocalCore.Features.Reports.Unified;

namespace Drabeno.LocalCore.Features.Reports.QuickSummary;

/// <summary>
/// Waste defaults to null when the caller omits it.
/// </summary>
public sealed record QuickSummaryReport(
    QuickSummaryHeader Header,
    IReadOnlyList<UnifiedSection> Sections,
    QuickSummaryThermal Thermal,
    QuickSummaryWaste? Waste = null
);
