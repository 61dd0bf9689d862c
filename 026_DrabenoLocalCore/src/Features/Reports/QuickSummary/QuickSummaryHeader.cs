/*
 * Holds the identifying and scope details that head a quick summary.
 */
namespace Drabeno.LocalCore.Features.Reports.QuickSummary;

/// <summary>
/// FromUtc and ToUtc bound the reported period, with Timezone kept as a separate string.
/// </summary>
public sealed record QuickSummaryHeader(
    string BusinessName,
    string BranchName,
    string ScopeTerminalName,
    string ScopeTerminalId,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    string Timezone,
    string CashierFilterName,
    DateTimeOffset GeneratedAtUtc,
    string GeneratedByUserName,
    string Industry
);
