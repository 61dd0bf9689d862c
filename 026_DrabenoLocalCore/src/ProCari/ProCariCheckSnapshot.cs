namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// Immutable snapshot captured at check time. Holds the rule and the calculation result
/// on the check record so historical checks stay unambiguous even after a later rule update.
/// </summary>
public sealed record ProCariCheckSnapshot(
    ProCariRule Rule,
    ProCariCalculation Calculation,
    string? MembershipId,
    string? Channel);
