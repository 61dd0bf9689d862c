namespace Drabeno.LocalCore.Security;

/// <summary><see cref="SecurityStateEvaluator"/>'ın türettiği güvenlik durumu.</summary>
public enum SecurityState
{
    Active,
    RefreshRequired,
    OfflineValid,
    Unprovisioned,
    DeviceMismatch,
    LeaseExpired,
    VersionBlocked,
    ClockRollback,
    SecurityConfigurationInvalid,
}
