namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>
/// Per-connection configuration for the Hugin S1 Direct/Unattended Printing driver.
/// </summary>
public sealed record HuginConnectionOptions(
    string Host,
    int Port,
    string SoftwareId,
    string HardwareId,
    string? SerialNumber,
    string? CertificateFingerprint,
    int TimeoutSeconds,
    bool CustomerCopyEnabled,
    bool SingleCardPreAdd = false,
    bool ExternalCardAsCash = false,
    bool CustomerCopyDuplicate = false);
