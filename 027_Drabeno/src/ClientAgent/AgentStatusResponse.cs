namespace Drabeno.ClientAgent;

/// <summary>
/// The ClientAgent's own <c>GET /client-agent/status</c> body — its pairing status.
/// </summary>
public sealed record AgentStatusResponse(
    string Product,
    string AgentVersion,
    bool Paired,
    string? ServerHost,
    int? ServerPort,
    string? TerminalId,
    string? TerminalName,
    string? CertSha256);
