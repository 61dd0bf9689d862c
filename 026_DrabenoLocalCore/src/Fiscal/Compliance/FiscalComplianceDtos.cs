namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Cihaz uyum özeti: sağlık durumu ve en son gerçek fiş zamanı ayrı alanlarda
/// tutulur.
/// </summary>
public sealed record ComplianceDeviceSummary(
    string FiscalMode,
    string? Provider,
    string? ProfileId,
    string? ProfileName,
    string HealthStatus,
    DateTimeOffset? LastHealthCheckAtUtc,
    DateTimeOffset? LastRealReceiptAtUtc,
    string? Detail);

/// <summary>
/// Kind is a plain string; this record enforces no fixed set of values.
/// </summary>
public sealed record ComplianceTerminalSummary(
    string TerminalId,
    string? Name,
    string Kind);
