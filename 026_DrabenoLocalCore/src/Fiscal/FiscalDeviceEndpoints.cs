/*
 * Request records for the fiscal device endpoints: one full profile upsert and three single-flag
 * toggles for shared-device behaviour.
 */
namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Carries connection, identity and credential fields together, plus a nullable RowVersion and
/// nullable connection details.
/// </summary>
public sealed record UpsertFiscalDeviceProfileRequest(
    string Name, string BranchId, string TerminalId, string Provider, string ConnectionType, bool Enabled, bool IsDefault,
    string? Host, int? Port, string? SerialNumber, string? SoftwareId, string? HardwareId, string? ApiKey,
    string? CertificateFingerprint, int TimeoutSeconds, bool CustomerCopyEnabled, string Channel, long? RowVersion);

public sealed record FiscalDeviceSharedSettingRequest(bool AllowSharedDevice);

public sealed record FiscalForceSharedRequest(bool ForceSharedDevice);

public sealed record FiscalTerminalSharedRequest(bool Shared);
