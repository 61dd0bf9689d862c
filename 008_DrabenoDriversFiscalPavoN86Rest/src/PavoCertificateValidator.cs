using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;

// Device certificates are self-signed and cannot be validated by chain.
// This validator pins the SHA-256 certificate fingerprint instead. Without a
// pin, a certificate is accepted only when that is explicitly allowed on the
// request. The observed fingerprint is recorded on the request options and,
// per host, in a shared table.

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Fingerprints compare as uppercase hex SHA-256 with no separators, 64 characters, matched
/// case-insensitively against the pin.
/// </summary>
public static class PavoCertificateValidator
{
    public static readonly HttpRequestOptionsKey<string?> PinnedFingerprintKey =
        new("Pavo.PinnedFingerprint");

    public static readonly HttpRequestOptionsKey<bool> AllowUnpinnedKey =
        new("Pavo.AllowUnpinned");

    public static readonly HttpRequestOptionsKey<string?> ObservedFingerprintKey =
        new("Pavo.ObservedFingerprint");

    // host -> last observed fingerprint, kept beyond the lifetime of a single request.
    private static readonly ConcurrentDictionary<string, string> LastObserved =
        new(StringComparer.OrdinalIgnoreCase);

    public static string? GetLastObserved(string host)
        => LastObserved.TryGetValue(host, out var v) ? v : null;

    /// <summary>
    /// The observed fingerprint is recorded before any pin check, so a rejected certificate still
    /// leaves its value for pairing or diagnostics.
    /// </summary>
    public static bool Validate(
        HttpRequestMessage request,
        X509Certificate2? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        // With no certificate there is nothing to hash or record, so the handshake is refused.
        if (certificate is null)
        {
            return false;
        }

        var observed = Convert.ToHexString(
            certificate.GetCertHash(HashAlgorithmName.SHA256));
        request.Options.Set(ObservedFingerprintKey, observed);
        var host = request.RequestUri?.Host;
        // Requests without a host are not recorded in the shared table, but the per-request option
        // is still set.
        if (host is not null && host.Length > 0)
        {
            // Last write wins per host, compared without regard to case, and entries are never
            // removed.
            LastObserved[host] = observed;
        }

        // A null or empty pin counts as no pin, so the decision falls through to the
        // allow-unpinned flag.
        if (request.Options.TryGetValue(PinnedFingerprintKey, out var pinned) &&
            !string.IsNullOrEmpty(pinned))
        {
            return string.Equals(observed, pinned, StringComparison.OrdinalIgnoreCase);
        }

        // When the flag is absent the default is to reject, so unpinned trust must be opted into
        // on each request.
        return request.Options.TryGetValue(AllowUnpinnedKey, out var allowed) && allowed;
    }
}
