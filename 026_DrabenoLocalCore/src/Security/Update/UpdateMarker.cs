namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Marks an in-flight self-update. It is persisted before the installer
/// runs so that it survives the service swap. It records the versions,
/// the installer path, the current phase and, once known, the outcome.
/// </summary>
public sealed record UpdateMarker(
    string FromVersion,
    string ToVersion,
    DateTimeOffset StartedUtc,
    string InstallerPath,
    string Phase,
    string? LastKnownGoodInstaller = null,
    string? Outcome = null,
    string? OutcomeDetail = null,
    DateTimeOffset? OutcomeUtc = null,
    Guid? CommandId = null);

/// <summary>
/// Signal that the installed version has been observed after the update,
/// together with whether the service came back up.
/// </summary>
public sealed record InstallCompletion(
    string Version,
    DateTimeOffset CompletedUtc,
    bool LocalCoreServiceOk);

/// <summary>
/// Outcome of an update, reported to the cloud.
/// </summary>
public sealed record UpdateResult(
    string FromVersion,
    string ToVersion,
    string Outcome,
    string? Detail,
    DateTimeOffset CompletedUtc,
    Guid? CommandId = null);
