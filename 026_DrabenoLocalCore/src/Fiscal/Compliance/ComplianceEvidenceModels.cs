/*
 * Immutable records holding summary data for compliance policies and accepted declarations; they
 * carry values only and contain no logic.
 */
namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// As records, two summaries compare equal when every field matches.
/// </summary>
public sealed record CompliancePolicySummary(
    string Id,
    int PolicyVersion,
    int NoticeVersion,
    string Source,
    string ApprovalStatus,
    string? ContentHash);

public sealed record ComplianceDeclarationSummary(
    string Id,
    string DeclarationType,
    string? UserDisplayName,
    DateTimeOffset AcceptedAtUtc,
    int PolicyVersion,
    string TerminalId,
    string SyncStatus);
