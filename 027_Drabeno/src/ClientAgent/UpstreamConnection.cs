using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Drabeno.ClientAgent;

/// <summary>
/// HTTPS to the paired LocalCore server. Its certificate is self-signed, so it is accepted only
/// when its SHA-256 fingerprint passes the given check (the pin taken at pairing).
/// </summary>
public sealed class UpstreamConnection : IDisposable
{
    public UpstreamConnection(Func<string, bool> acceptFingerprint)
    {
        Client = new HttpClient(CreateHandler(acceptFingerprint));
    }

    public HttpClient Client { get; }

    public static SocketsHttpHandler CreateHandler(Func<string, bool> acceptFingerprint) => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                certificate is not null && acceptFingerprint(Fingerprint(certificate)),
        },
    };

    /// <summary>Uppercase hex SHA-256 of the certificate, as the server shows it.</summary>
    public static string Fingerprint(X509Certificate certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>Compares hex fingerprints ignoring case, colons and spaces; an empty pin matches nothing.</summary>
    public static bool FingerprintEquals(string? pinned, string? seen)
    {
        var a = Normalize(pinned);
        var b = Normalize(seen);
        return a.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
    }

    private static string Normalize(string? hex) =>
        (hex ?? string.Empty).Replace(":", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();

    public void Dispose() => Client.Dispose();
}
