namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Evaluated compliance state for one device and terminal. CentralSync is last with a null default,
/// so callers may omit it.
/// </summary>
public sealed record FiscalComplianceStatusResponse(
    string View,
    string TechnicalState,
    string DocumentRegime,
    string ObligationState,
    string DeclarationState,
    string NoticeVariant,
    bool ShowNotice,
    bool DeclarationAvailable,
    bool CanDeclare,
    string? CanDeclareReason,
    bool CanRequestExemption,
    bool NoticeEnabled,
    ComplianceDeviceSummary Device,
    ComplianceTerminalSummary Terminal,
    string Sector,
    string IntegrationIntent,
    ComplianceDeclarationSummary Declaration,
    CompliancePolicySummary Policy,
    string? CoreRunId,
    DateTimeOffset EvaluatedAtUtc,
    string CheckedEventId,
    ComplianceCentralSyncSummary? CentralSync = null);

/// <summary>
/// Declaration challenge. Notice is always required, while Declaration and TargetDeclarationId may
/// be null.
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
