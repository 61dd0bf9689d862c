/*
 * None is the first member, so it is also the default value of an uninitialised
 * LicenseBlockReason.
 */
namespace Drabeno.LocalCore.Data.Licensing;

/// <summary>Operasyonel kapının (<c>LicenseOperationalGate</c>) kilit nedeni.</summary>
public enum LicenseBlockReason
{
    None,
    NonOperationalStatus,
    ClockRollbackRevalidationRequired,
    TrialExpiredActivationRequired,
    FirstActivationRequired,
    NormalOnlineDeadlineExceeded
}
