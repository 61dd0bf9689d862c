namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Maintenance-mode update verdict, with the last outcome and its detail.
/// </summary>
public sealed record MaintenanceUpdateCheckResult(
    bool Available,
    string CurrentVersion,
    string AvailableVersion,
    string Note,
    string? MaintenanceReason,
    string Phase,
    string? LastOutcome,
    string? LastOutcomeDetail);

/// <summary>
/// A maintenance-bypassed apply/async-start's outcome.
/// </summary>
public sealed record MaintenanceUpdateProgress(bool Maintenance, UpdateInFlight? Progress);
