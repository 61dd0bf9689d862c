/*
 * Record of one installation's identifiers, device fingerprint hash, machine and version details,
 * database provider, first and last start times, and an IsFallback flag.
 */
namespace Drabeno.LocalCore.Licensing;

public sealed record InstallationRecord(
    string Id,
    string InstallationId,
    string DeviceFingerprintHash,
    string MachineName,
    string OsVersion,
    string ApplicationVersion,
    string LocalCoreVersion,
    string DatabaseProvider,
    DateTimeOffset FirstStartedAtUtc,
    DateTimeOffset LastStartedAtUtc)
{
    public bool IsFallback { get; init; }
}
