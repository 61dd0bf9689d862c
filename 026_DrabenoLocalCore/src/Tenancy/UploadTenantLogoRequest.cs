/*
 * Carries an uploaded logo as Base64 text with its file extension.
 */
namespace Drabeno.LocalCore.Tenancy;

public sealed record UploadTenantLogoRequest(
    string Base64,
    string Extension);
