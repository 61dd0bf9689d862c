namespace Drabeno.LocalCore.Security;

/// <summary>İmzalı lease doğrulayıcı (imza, kurulum/cihaz bağı, süre, sürüm).</summary>
public interface ILicenseLeaseVerifier
{
    LeaseVerificationResult Verify(
        string leaseJsonAsReceived,
        string signatureBase64,
        string keyId,
        string expectedInstallationId,
        string expectedDeviceFingerprint,
        string currentAppVersion,
        DateTimeOffset now);
}
