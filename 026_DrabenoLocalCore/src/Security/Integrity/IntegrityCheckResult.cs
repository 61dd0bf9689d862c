namespace Drabeno.LocalCore.Security.Integrity;

/// <summary>
/// Result of an integrity verification.
/// </summary>
public sealed record IntegrityCheckResult(
    bool IsIntact,
    string ReasonCode,
    IReadOnlyList<string> Violations
)
{
    /// <summary>
    /// Factory method for an intact verification result.
    /// </summary>
    public static IntegrityCheckResult Intact() => new(
        IsIntact: true,
        ReasonCode: "INTEGRITY_OK",
        Violations: Array.Empty<string>()
    );

    /// <summary>
    /// Factory method for a failed verification result.
    /// </summary>
    public static IntegrityCheckResult Fail(string reasonCode, params string[] violations) => new(
        IsIntact: false,
        ReasonCode: reasonCode,
        Violations: violations
    );
}
