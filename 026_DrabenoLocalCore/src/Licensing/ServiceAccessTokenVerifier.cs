/*
 * Checks a signed service-access token against a configured ECDSA public key and against the
 * caller's installation, current time and requested permission. Verify parses the JSON, checks the
 * signature over the exact text received, then compares installation ID, validity window and
 * permission in that order. It returns the reason code of the first check that fails. The key is
 * read once in the constructor; when it is blank, every call fails with
 * SERVICE_ACCESS_NOT_CONFIGURED.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// İmzalı servis erişim tokenını yalnızca public anahtarla doğrular (yerelde sahte token ÜRETİLEMEZ).
/// Public anahtar config'den gelir: Licensing:ServiceAccessPublicKeyBase64.
/// </summary>
public sealed class ServiceAccessTokenVerifier : IServiceAccessTokenVerifier
{
    private readonly string? _publicKeyBase64;
    private readonly ILogger<ServiceAccessTokenVerifier> _logger;

    public ServiceAccessTokenVerifier(IConfiguration configuration, ILogger<ServiceAccessTokenVerifier> logger)
    {
        // A missing section or value gives null here, which Verify treats as not configured.
        _publicKeyBase64 = configuration
            .GetSection("Licensing")
            .GetValue<string>("ServiceAccessPublicKeyBase64");
        _logger = logger;
    }

    public ServiceUnlockTokenVerificationResult Verify(
        string tokenJson,
        string signatureBase64,
        string expectedInstallationId,
        string requestedPermission,
        DateTimeOffset now)
    {
        // This check runs before any parsing, so a token is never inspected without a key to
        // verify it.
        if (string.IsNullOrWhiteSpace(_publicKeyBase64))
        {
            _logger.LogError("ServiceAccessTokenVerifier: Licensing:ServiceAccessPublicKeyBase64 yapılandırılmamış.");
            return ServiceUnlockTokenVerificationResult.Invalid("SERVICE_ACCESS_NOT_CONFIGURED");
        }

        // Önce parse, sonra imza; payload alanlarına ancak imza doğrulandıktan sonra güvenilir.
        ServiceUnlockTokenPayload? payload;
        try
        {
            // A JSON literal null deserializes to null rather than throwing, which is why the null
            // check below is needed.
            payload = JsonSerializer.Deserialize<ServiceUnlockTokenPayload>(tokenJson);
        }
        catch (JsonException)
        {
            return ServiceUnlockTokenVerificationResult.Invalid("SERVICE_ACCESS_TOKEN_INVALID");
        }

        if (payload is null)
            return ServiceUnlockTokenVerificationResult.Invalid("SERVICE_ACCESS_TOKEN_INVALID");

        // The signature covers the original tokenJson string, not a re-serialized payload, so any
        // change to whitespace or property order in the text makes it fail.
        if (!VerifySignature(tokenJson, signatureBase64))
            return ServiceUnlockTokenVerificationResult.Invalid("SERVICE_ACCESS_TOKEN_INVALID");

        // The installation ID is compared ordinally, so it must be an exact, case-sensitive match.
        if (!string.Equals(payload.InstallationId, expectedInstallationId, StringComparison.Ordinal))
            return ServiceUnlockTokenVerificationResult.Invalid("SERVICE_ACCESS_WRONG_DEVICE");

        // Both bounds are inclusive: a now equal to ValidFrom or to ValidUntil still passes.
        if (now < payload.ValidFrom || now > payload.ValidUntil)
            return ServiceUnlockTokenVerificationResult.Invalid("SERVICE_ACCESS_TOKEN_EXPIRED");

        // Permissions are compared case-insensitively, so a request for "SERVICE:BACKUP" matches a
        // grant of "service:backup".
        if (!payload.Permissions.Contains(requestedPermission, StringComparer.OrdinalIgnoreCase))
            return ServiceUnlockTokenVerificationResult.Invalid("SERVICE_ACCESS_PERMISSION_NOT_GRANTED");

        return ServiceUnlockTokenVerificationResult.Valid(payload);
    }

    /// <summary>
    /// İmza base64: ham r||s formatında (DSASignatureFormat.IeeeP1363FixedFieldConcatenation), SHA-256 ile.
    /// </summary>
    private bool VerifySignature(string tokenJson, string signatureBase64)
    {
        try
        {
            // The key object is disposed at the end of the try block through using.
            using var ecdsa = ECDsa.Create();

            // Public anahtar — SubjectPublicKeyInfo DER base64'ü, `ImportSubjectPublicKeyInfo` ile okunur.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKeyBase64!), out _);

            // İmza, token JSON metninin UTF-8 baytları üzerinden doğrulanır.
            var payloadBytes = Encoding.UTF8.GetBytes(tokenJson);
            // Malformed base64 here, or in the key above, throws FormatException, which is caught
            // below.
            var signatureBytes = Convert.FromBase64String(signatureBase64);

            // The IEEE P1363 format expects the fixed-length r||s concatenation, so a DER-encoded
            // signature will not verify.
            return ecdsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Bozuk base64/anahtar — doğrudan geçersiz.
            _logger.LogWarning(ex, "Servis erişim tokenı imza doğrulaması sırasında hata.");
            // Only format and cryptographic errors become false; any other exception propagates to
            // the caller.
            return false;
        }
    }
}
