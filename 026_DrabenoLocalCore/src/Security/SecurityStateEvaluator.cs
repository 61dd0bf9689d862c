using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Security;

/// <summary>
/// Girdilerden <see cref="SecurityState"/> türetilir.
/// <see cref="SecurityState.Active"/>, yalnız güvenilir anahtarlar yapılandırılmış, saat rollback saptanmamış,
/// cihaz anahtarı var ve lease geçerli olduğunda üretilebilir.
/// </summary>
public static class SecurityStateEvaluator
{
    /// <summary>
    /// Checks run in priority order. A configuration, clock rollback or missing-key failure hides
    /// any lease outcome, so reordering changes which state is reported when several fail at once.
    /// </summary>
    public static SecurityState Evaluate(SecurityInputs i)
    {
        if (!i.TrustedKeysConfigured)
        {
            return SecurityState.SecurityConfigurationInvalid;
        }

        if (i.ClockRollbackDetected)
        {
            return SecurityState.ClockRollback;
        }

        if (!i.DeviceKeyPresent)
        {
            return SecurityState.Unprovisioned;
        }

        // NoValidAuthority maps to Unprovisioned, like a missing key. Any value not listed falls
        // through and is treated as a valid lease.
        switch (i.Lease)
        {
            case LeaseStatus.NoValidAuthority:
                return SecurityState.Unprovisioned;
            case LeaseStatus.DeviceMismatch:
                return SecurityState.DeviceMismatch;
            case LeaseStatus.Expired:
                return SecurityState.LeaseExpired;
            case LeaseStatus.VersionBlocked:
                return SecurityState.VersionBlocked;
            // Geçerli lease: tazelik ve sunucu erişilebilirliği aşağıda değerlendirilir.
            default:
                break;
        }

        // A due refresh outranks reachability, so it reports RefreshRequired even while the server
        // is unreachable.
        if (i.RefreshDue)
        {
            return SecurityState.RefreshRequired;
        }

        if (!i.ServerReachable)
        {
            return SecurityState.OfflineValid;
        }

        return SecurityState.Active;
    }

    /// <summary>UI/kritik API erişimi verilmeli mi? Yalnız Active/RefreshRequired/OfflineValid.</summary>
    public static bool IsOperational(SecurityState state) =>
        state is SecurityState.Active or SecurityState.RefreshRequired or SecurityState.OfflineValid;
}

/// <summary>Güvenlik durumu türetme girdileri.</summary>
public sealed record SecurityInputs(
    bool TrustedKeysConfigured,
    bool ClockRollbackDetected,
    bool DeviceKeyPresent,
    LeaseStatus Lease,
    bool ServerReachable,
    bool RefreshDue);
