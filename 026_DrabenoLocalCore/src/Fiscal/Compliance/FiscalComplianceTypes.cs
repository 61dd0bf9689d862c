/*
 * Immutable records carrying fiscal compliance data: the evaluated status of a device and
 * terminal, and a challenge that pairs a policy notice and declaration with their hash strings.
 */
namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Evaluated compliance state for one device and terminal. SyncState is last with a null default,
/// so callers may omit it.
/// </summary>
public sealed record FiscalComplianceStatusResponse(
    string View,
    string TechnicalState,
    string DocumentRegime,
    string ObligationState,
    string DeclarationState,
    string? NoticeVariant,
    bool NoticeEligible,
    bool DeclarationAvailable,
    bool CanDeclare,
    string? CanDeclareReason,
    bool CanRevoke,
    bool CanRequestExemption,
    bool NoticeEnabled,
    ComplianceDeviceSummary Device,
    ComplianceTerminalSummary Terminal,
    string? Sector,
    string? IntegrationIntent,
    ComplianceDeclarationSummary? Declaration,
    CompliancePolicySummary Policy,
    string? RunId,
    DateTimeOffset EvaluatedAtUtc,
    string? RecordedEventId,
    ComplianceCentralSyncSummary? SyncState = null);

/// <summary>
/// Challenge tied to one policy version and an expiry time. Declaration and TargetDeclarationId may
/// be null. No parameter has a default, so every argument must be supplied, unlike SyncState above.
/// </summary>
public sealed record ComplianceChallengeResponse(
    string ChallengeId,
    string Purpose,
    DateTimeOffset ExpiresAtUtc,
    int PolicyVersion,
    string NoticeHash,
    string DeclarationHash,
    PolicyNotice Notice,
    PolicyDeclaration? Declaration,
    string? TargetDeclarationId);
