using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>
/// Certificate callback for the <see cref="HuginS1PcLinkFiscalDevice.HttpClientName"/> client. The S1
/// presents a self-signed certificate, so its SHA-256 fingerprint (uppercase hex) is pinned per
/// request; with no pin the certificate is accepted only when the request allows it (first pairing).
/// </summary>
public static class HuginCertificateValidator
{
    public static readonly HttpRequestOptionsKey<string?> PinnedFingerprintKey = new("Hugin.PinnedFingerprint");
    public static readonly HttpRequestOptionsKey<bool> AllowUnpinnedKey = new("Hugin.AllowUnpinned");
    public static readonly HttpRequestOptionsKey<string?> ObservedFingerprintKey = new("Hugin.ObservedFingerprint");

    public static bool Validate(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (certificate is null)
        {
            return false;
        }

        var observed = Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));
        request.Options.Set(ObservedFingerprintKey, observed);
        if (request.Options.TryGetValue(PinnedFingerprintKey, out var pinned) && !string.IsNullOrEmpty(pinned))
        {
            return string.Equals(observed, pinned, StringComparison.OrdinalIgnoreCase);
        }

        return request.Options.TryGetValue(AllowUnpinnedKey, out var allowed) && allowed;
    }
}
