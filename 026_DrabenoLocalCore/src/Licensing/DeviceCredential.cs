/*
 * Immutable record holding a device's installation ids, token and issue time.
 */
namespace Drabeno.LocalCore.Licensing;

public sealed record DeviceCredential(
    string InstallationId,
    string DeviceToken,
    string ServerInstallationId,
    DateTimeOffset IssuedAtUtc);
