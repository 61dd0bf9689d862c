namespace Drabeno.LocalCore.Restaurant;

/// <summary>Result of entering the per-check gate.</summary>
public enum CheckGateStatus
{
    Entered,
    Settling,
    TimedOut,
}

/// <summary>
/// Kind of lease a mutation takes: a settlement lease marks its checks as settling, so other
/// mutations of them are refused instead of waiting.
/// </summary>
public enum CheckLeaseKind
{
    Normal,
    Settlement,
}
