namespace Drabeno.LocalCore.Security;

/// <summary>Lease doğrulamasının güvenlik durumuna giren sonucu.</summary>
public enum LeaseStatus
{
    Valid,
    NoValidAuthority,
    DeviceMismatch,
    Expired,
    VersionBlocked,
}
