namespace Drabeno.ClientAgent;

/// <summary>Inbound pair command.</summary>
public sealed record PairCommand(string ServerHost, int? ServerPort, string Code, string? CertSha256);

/// <summary>The outcome of a pair attempt.</summary>
public sealed record PairOutcome(bool Ok, string? Code, string? Message, AgentPairing? Pairing)
{
    /// <summary>
    /// A failed outcome always carries a code and message and never a pairing, which lets callers
    /// use Pairing! once Ok is true.
    /// </summary>
    public static PairOutcome Fail(string code, string message) =>
        new(Ok: false, Code: code, Message: message, Pairing: null);
}
