namespace Drabeno.LocalCore.Security.Update;

/// <summary>İmzalı manifest ve paket doğrulayıcı.</summary>
public interface IUpdateManifestVerifier
{
    UpdateVerificationResult Verify(
        string manifestJsonAsReceived,
        string signatureBase64,
        string packageFilePath,
        string currentAppVersion,
        bool allowDowngrade = false);

    UpdateVerificationResult VerifyMetadataOnly(
        string manifestJsonAsReceived,
        string signatureBase64,
        string currentAppVersion,
        out UpdatePackageManifest? manifest,
        bool allowDowngrade = false);
}
