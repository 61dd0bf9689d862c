/*
 * Outcomes of a cloud sync directive, and the kinds of failure a sync can report.
 */
namespace Drabeno.LocalCore.CloudSync;

public enum CloudSyncDirectiveOutcome
{
    None,
    AlreadyOperational,
    Expired,
    BaseUrlNotAllowed,
    BackingOff,
    LocalNotReady,
    Activated,
    Failed,
}

public enum CloudSyncFailureKind
{
    Transient,
    AuthOrConfig,
    ClockSkew,
    PayloadTooLarge,
    Unknown,
}
