/*
 * Immutable record carrying one fiscal device profile's connection and identity settings, with an
 * optional Port and a plain ApiKey, for a test request.
 */
namespace Drabeno.LocalCore.Fiscal;

public sealed record TestFiscalDeviceProfileRequest(
    string Id,
    string Provider,
    string ConnectionType,
    string Host,
    int? Port,
    string SerialNumber,
    string SoftwareId,
    string HardwareId,
    string ApiKey,
    string CertificateFingerprint,
    int TimeoutSeconds,
    bool CustomerCopyEnabled);
