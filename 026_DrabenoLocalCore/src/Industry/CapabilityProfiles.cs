namespace Drabeno.LocalCore.Industry;

/// <summary>
/// Yetenek profili (<c>tenants.capability_profile</c>): sektör varsayılanı ya da her ek yeteneği
/// açan "super" (bkz. <see cref="IndustryCapabilitiesResolver"/>).
/// </summary>
public static class CapabilityProfiles
{
    public const string IndustryDefault = "industry_default";
    public const string Super = "super";

    public static bool IsValid(string? profile) => profile is IndustryDefault or Super;
}
