namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Hardware reality the store's POS device reports to Patron.
/// </summary>
public sealed record DeviceCapabilitiesHeartbeat(
    FiscalCapabilityHeartbeat? Fiscal,
    ScaleCapabilityHeartbeat? Scale,
    string? TerminalUsageMode,
    FiscalComplianceSummaryHeartbeat? Compliance = null);
