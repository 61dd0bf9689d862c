/*
 * Immutable result returned by JoinExistingTenantAsync, holding tenant, branch and terminal
 * identifiers, a code and an already-joined flag.
 */
namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// As a positional record, two results are equal only when all five values match.
/// </summary>
public sealed record JoinTerminalResult(
    string TenantId,
    string BranchId,
    string TerminalId,
    string Code,
    bool AlreadyJoined);
