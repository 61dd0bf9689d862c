/*
 * Records describing each terminal's compliance summary, and a report listing those terminals
 * together with a hash string.
 */
namespace Drabeno.LocalCore.Fiscal.Compliance;

public sealed record CloudComplianceTerminal(
    string TerminalId,
    string? BranchId,
    string? Name,
    string ComplianceView,
    string TechnicalState,
    string DeclarationState,
    int? PolicyVersion,
    int PendingRecords,
    string CheckedAtUtc);

public sealed record CloudComplianceReport(IReadOnlyList<CloudComplianceTerminal> Terminals, string Hash);
