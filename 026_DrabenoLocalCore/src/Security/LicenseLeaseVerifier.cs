/*
 * Defines the signed lease payload, the stored envelope and the verification result, and checks an
 * envelope against ECDSA P-256 public keys chosen by key id. Verify runs its checks in a fixed
 * order: known key, parseable payload, signature over the exact received text, installation id,
 * device fingerprint, expiry, then minimum app version. It returns the first failing reason code,
 * or LEASE_ACTIVE with the parsed payload. The offline window is not checked here, so callers must
 * compare MaxOfflineUntilUtc themselves.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security;

/// <summary>
/// Device credential lease zarfı — imzalı payload. İmza, alınan JSON metninin
/// kendisi üzerinden doğrulanır.
/// </summary>
public sealed record LicenseLeasePayload(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("licenseId")] string LicenseId,
    [property: JsonPropertyName("customerId")] string? CustomerId,
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("devicePublicKeyFingerprint")] string DevicePublicKeyFingerprint,
    [property: JsonPropertyName("modules")] IReadOnlyList<string> Modules,
    [property: JsonPropertyName("issuedAtUtc")] DateTimeOffset IssuedAtUtc,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("maxOfflineUntilUtc")] DateTimeOffset MaxOfflineUntilUtc,
    [property: JsonPropertyName("minimumAppVersion")] string? MinimumAppVersion,
    [property: JsonPropertyName("keyId")] string KeyId);

/// <summary>Lease doğrulama sonucu.</summary>
public sealed record LeaseVerificationResult(bool IsValid, string ReasonCode, LicenseLeasePayload? Payload)
{
    /// <summary>
    /// Invalid results never carry a payload, so Payload is non-null exactly when IsValid is true.
    /// </summary>
    public static LeaseVerificationResult Invalid(string reasonCode) => new(false, reasonCode, null);

    public static LeaseVerificationResult Valid(LicenseLeasePayload payload) => new(true, "LEASE_ACTIVE", payload);
}

/// <summary>Saklanan lease zarfı (payload JSON metni + imza base64 + keyId).</summary>
public sealed record StoredLease(string PayloadJson, string SignatureBase64, string KeyId);

/// <summary>
/// ECDSA P-256 lease doğrulayıcı. <c>Convert.FromBase64String(publicKey)</c> ile
/// <c>ECDsa.ImportSubjectPublicKeyInfo</c> doğrudan oturur (bkz. <c>LicenseLeaseVerifierOptions</c>).
/// İmza, alınan JSON metninin AYNISI üzerinden doğrulanır (yeniden serileştirme asla).
/// </summary>
public sealed class LicenseLeaseVerifier : ILicenseLeaseVerifier
{
    /// <summary>
    /// Key ids are looked up with the map's own comparer. FromConfiguration builds an ordinal,
    /// case-sensitive map.
    /// </summary>
    private readonly LicenseLeaseVerifierOptions _options;
    private readonly ILogger<LicenseLeaseVerifier> _logger;

    public LicenseLeaseVerifier(IConfiguration configuration, ILogger<LicenseLeaseVerifier> logger)
        : this(LicenseLeaseVerifierOptions.FromConfiguration(configuration), logger)
    {
    }

    public LicenseLeaseVerifier(LicenseLeaseVerifierOptions options, ILogger<LicenseLeaseVerifier> logger)
    {
        _options = options;
        _logger = logger;
    }

    public LeaseVerificationResult Verify(
        string leaseJsonAsReceived,
        string signatureBase64,
        string keyId,
        string expectedInstallationId,
        string expectedDeviceFingerprint,
        string currentAppVersion,
        DateTimeOffset now)
    {
        // The envelope's key id picks the public key, and blank or unknown ids are rejected before
        // any parsing.
        if (string.IsNullOrWhiteSpace(keyId) || !_options.PublicKeys.TryGetValue(keyId, out var publicKeyBase64))
        {
            _logger.LogWarning("Lease doğrulama: bilinmeyen keyId reddedildi (keyId={KeyId}).", keyId);
            return LeaseVerificationResult.Invalid("LEASE_KEY_UNKNOWN");
        }

        LicenseLeasePayload? payload;
        try
        {
            // The payload is parsed before the signature check but used only after the signature
            // passes. A JSON null literal yields null and is reported as malformed.
            payload = JsonSerializer.Deserialize<LicenseLeasePayload>(leaseJsonAsReceived);
        }
        catch (JsonException)
        {
            return LeaseVerificationResult.Invalid("LEASE_MALFORMED");
        }

        if (payload is null)
        {
            return LeaseVerificationResult.Invalid("LEASE_MALFORMED");
        }

        // The signature covers the received string as-is. Re-serializing the payload could reorder
        // properties or change whitespace and fail verification.
        if (!VerifySignature(leaseJsonAsReceived, signatureBase64, publicKeyBase64))
        {
            return LeaseVerificationResult.Invalid("LEASE_SIGNATURE_INVALID");
        }

        if (!string.Equals(payload.InstallationId, expectedInstallationId, StringComparison.Ordinal))
        {
            return LeaseVerificationResult.Invalid("LEASE_INSTALLATION_MISMATCH");
        }

        // Fingerprints match regardless of letter case, but installation ids must match exactly.
        if (!string.Equals(payload.DevicePublicKeyFingerprint, expectedDeviceFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return LeaseVerificationResult.Invalid("LEASE_DEVICE_MISMATCH");
        }

        // The comparison is strict, so a lease expiring at 12:00 is still valid when now is
        // exactly 12:00.
        if (now > payload.ExpiresAtUtc)
        {
            return LeaseVerificationResult.Invalid("LEASE_EXPIRED");
        }

        // The version gate applies only when both strings parse; a missing or unparseable version
        // skips it. Minimum 2.1.0 blocks current 2.0.9, and 2.1 also counts as lower than 2.1.0
        // because its missing build part compares as smaller.
        if (!string.IsNullOrWhiteSpace(payload.MinimumAppVersion)
            && Version.TryParse(payload.MinimumAppVersion, out var minimum)
            && Version.TryParse(currentAppVersion, out var current)
            && current < minimum)
        {
            return LeaseVerificationResult.Invalid("LEASE_VERSION_BLOCKED");
        }

        return LeaseVerificationResult.Valid(payload);
    }

    private bool VerifySignature(string leaseJson, string signatureBase64, string publicKeyBase64)
    {
        try
        {
            // A new ECDsa instance is created per call, and the curve comes from the imported SPKI
            // key.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            var data = Encoding.UTF8.GetBytes(leaseJson);
            var signature = Convert.FromBase64String(signatureBase64);
            // The signature must use the fixed-field r and s concatenation, which is 64 bytes for
            // P-256, rather than DER encoding.
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Bad base64 or a key that cannot be imported is logged and counted as an invalid
            // signature instead of throwing.
            _logger.LogWarning(ex, "Lease imza doğrulaması sırasında hata (bozuk imza/anahtar).");
            return false;
        }
    }
}
