/*
 * Immutable record shapes for starting a kiosk session, reporting terminal state, requesting
 * tokens and provisioning terminals.
 */
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Kiosk;

public sealed record KioskStartSessionRequest(string? Language, string? ServiceMode);

/// <summary>
/// ShellAction defaults to null when omitted, and ActiveSession is nullable.
/// </summary>
public sealed record KioskTerminalStateView(
    string Status,
    string Reason,
    string? TechnicalReason,
    string TerminalId,
    string TerminalKind,
    KioskSessionView? ActiveSession,
    long ConfigVersion,
    DateTimeOffset CheckedAt,
    string? ShellAction = null);

public sealed record KioskTokenRequest(string TerminalId, string Secret);

/// <summary>
/// RotateSecret is nullable, so a request can leave it unset.
/// </summary>
public sealed record KioskProvisionRequest(string TerminalId, bool? RotateSecret);
