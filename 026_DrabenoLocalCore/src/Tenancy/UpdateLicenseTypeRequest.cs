namespace Drabeno.LocalCore.Tenancy;

/// <summary>Request to change the branch license type.</summary>
public sealed record UpdateLicenseTypeRequest(string LicenseType);
