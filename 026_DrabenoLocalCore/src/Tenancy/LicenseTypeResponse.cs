/*
 * Immutable record pairing a license type with its premium flag and an optional, nullable previous
 * type.
 */
namespace Drabeno.LocalCore.Tenancy
{
    public sealed record LicenseTypeResponse(string LicenseType, bool IsPremium, string? PreviousLicenseType);
}
