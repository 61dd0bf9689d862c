namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>scale_devices satırı; zaman damgaları metin olarak okunur.</summary>
public class ScaleDeviceRow
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Vendor { get; set; }
    public string? Model { get; set; }
    public string? DeviceCode { get; set; }
    public string? ScaleGroup { get; set; }
    public string? IpAddress { get; set; }
    public int? Port { get; set; }
    public bool Enabled { get; set; }
    public bool AutoSyncEnabled { get; set; }
    public int? AutoSyncIntervalMinutes { get; set; }
    public string? RongtaInstallationPath { get; set; }
    public string? RongtaDataPath { get; set; }
    public string? TextEncoding { get; set; }
    public string? AgentBaseUrl { get; set; }
    public string? LastSuccessfulSyncAt { get; set; }
    public string? LastSyncStatus { get; set; }
    public string? LastErrorMasked { get; set; }
    public string? CreatedAt { get; set; }
    public string? UpdatedAt { get; set; }
    public long RowVersion { get; set; }
}
