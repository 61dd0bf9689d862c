namespace Drabeno.LocalCore.Loyalty;

/// <summary><see cref="LoyaltyResult"/> sonucunun sınıfı.</summary>
public enum LoyaltyStatus
{
    Ok,
    Rejected,
    Unavailable,
    NotConfigured,
    Misconfigured,
}
