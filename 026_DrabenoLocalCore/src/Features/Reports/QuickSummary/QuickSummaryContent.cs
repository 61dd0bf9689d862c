/*
 * Pairs a quick-summary header with its ordered list of unified report sections.
 */
using Drabeno.LocalCore.Features.Reports.Unified;

namespace Drabeno.LocalCore.Features.Reports.QuickSummary;

public sealed record QuickSummaryContent(
    QuickSummaryHeader Header,
    IReadOnlyList<UnifiedSection> Sections
);
