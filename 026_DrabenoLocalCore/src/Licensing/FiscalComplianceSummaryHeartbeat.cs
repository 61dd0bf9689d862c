namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Compliance summary Agent sends to Patron.
/// </summary>
public sealed record FiscalComplianceSummaryHeartbeat(
    string? ComplianceView,
    string? TechnicalState,
    string? DeclarationState,
    int? PolicyVersion,
    int? DeclarationPolicyVersion,
    DateTimeOffset? LastDeclarationAtUtc,
    string? IntegrationIntent,
    int? PendingComplianceRecords);
