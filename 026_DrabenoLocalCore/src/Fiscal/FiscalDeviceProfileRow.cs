/*
 * Holds one device profile with no logic of its own. HandheldService rewrites Host and bumps
 * RowVersion, and ProfileFiscalDevice turns Host, Port, TimeoutSeconds and TerminalId into driver
 * configuration and pairing data.
 */
namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// One row of <c>fiscal_device_profiles</c> as <see cref="FiscalDeviceProfileSql.SelectSql"/> reads it;
/// timestamps arrive as text.
/// </summary>
public sealed class FiscalDeviceProfileRow
{
    public string Id { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string? BranchId { get; init; }
    /// <summary>
    /// When this is null, ProfileFiscalDevice pairs using the literal UNKNOWN.
    /// </summary>
    public string? TerminalId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    public string ConnectionType { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool IsDefault { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? SerialNumber { get; init; }
    public string? SoftwareId { get; init; }
    public string? HardwareId { get; init; }
    public string? ApiKeyEncrypted { get; init; }
    public string? CertificateFingerprint { get; init; }
    /// <summary>
    /// In seconds; ProfileFiscalDevice multiplies it by 1000 for the driver, so 15 becomes 15000
    /// milliseconds.
    /// </summary>
    public int TimeoutSeconds { get; init; }
    public bool CustomerCopyEnabled { get; init; }
    public bool ExternalCardAsCash { get; init; }
    public string? LastHealthStatus { get; init; }
    public string? LastHealthCheckAt { get; init; }
    public string? LastErrorMasked { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }
    /// <summary>
    /// Raised by one each time the handheld heartbeat rewrites Host.
    /// </summary>
    public long RowVersion { get; init; }
    public string? Channel { get; init; }
}
