/*
 * Checks a signed license document in a fixed order: the key id must be configured, the signature
 * over the exact JSON text must verify, and only then is the JSON parsed and its device, version
 * and expiry fields compared. Each failure maps to a reason code, and success carries the parsed
 * payload. Keys are loaded once from configuration when the verifier is built.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

/// <summary>Lisans belgesi doğrulamasının sonucu; geçerliyse belge gövdesi taşınır.</summary>
public sealed record LicenseDocumentVerification(bool IsValid, string ReasonCode, LicenseDocumentPayload? Payload)
{
    /// <summary>
    /// Failed results never carry a payload.
    /// </summary>
    public static LicenseDocumentVerification Invalid(string reasonCode) => new(false, reasonCode, null);

    public static LicenseDocumentVerification Valid(LicenseDocumentPayload payload) => new(true, "LICENSE_DOCUMENT_VALID", payload);
}

/// <summary>
/// Sunucunun imzaladığı lisans belgesini yalnızca public anahtarla doğrular (yerelde belge
/// ÜRETİLEMEZ). Anahtarlar: <c>Licensing:DocumentPublicKeys</c> (keyId → SPKI base64) ve tek anahtar
/// alanı <c>Licensing:DocumentPublicKeyBase64</c> ("default" keyId). İmza ECDSA P-256/SHA-256,
/// ham r||s biçiminde base64.
/// </summary>
public sealed class LicenseDocumentVerifier : ILicenseDocumentVerifier
{
    private const string DefaultKeyId = "default";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IReadOnlyDictionary<string, string> _publicKeys;
    private readonly ILogger<LicenseDocumentVerifier> _logger;

    /// <summary>
    /// Blank entries are skipped. The single-key setting is added with TryAdd, so a "default" entry
    /// under DocumentPublicKeys takes precedence over it.
    /// </summary>
    public LicenseDocumentVerifier(IConfiguration configuration, ILogger<LicenseDocumentVerifier> logger)
    {
        var section = configuration.GetSection("Licensing");
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var child in section.GetSection("DocumentPublicKeys").GetChildren())
        {
            if (!string.IsNullOrWhiteSpace(child.Value))
                keys[child.Key] = child.Value;
        }
        var single = section.GetValue<string?>("DocumentPublicKeyBase64", null);
        if (!string.IsNullOrWhiteSpace(single))
            keys.TryAdd(DefaultKeyId, single);
        _publicKeys = keys;
        _logger = logger;
    }

    /// <summary>
    /// Always verifies against the "default" key id.
    /// </summary>
    public LicenseDocumentVerification Verify(string documentJson, string signatureBase64, string installationId,
        long currentDocumentVersion, DateTimeOffset now)
        => VerifyEnvelope(documentJson, signatureBase64, DefaultKeyId, installationId, currentDocumentVersion, now);

    public LicenseDocumentVerification VerifyEnvelope(string documentJson, string signatureBase64, string keyId,
        string installationId, long currentDocumentVersion, DateTimeOffset now)
    {
        // Key ids compare ordinally. An unknown id is logged as an error before failing.
        if (!_publicKeys.TryGetValue(keyId, out var publicKeyBase64))
        {
            _logger.LogError("Lisans belgesi anahtarı yapılandırılmamış (keyId={KeyId}).", keyId);
            return LicenseDocumentVerification.Invalid("LICENSE_DOCUMENT_KEY_UNKNOWN");
        }

        // Önce imza; belge alanlarına ancak imza doğrulandıktan sonra güvenilir.
        if (!VerifySignature(documentJson, signatureBase64, publicKeyBase64))
            return LicenseDocumentVerification.Invalid("LICENSE_DOCUMENT_INVALID");

        LicenseDocumentPayload? payload;
        try
        {
            // Parses the same string whose bytes were verified, so no re-serialisation can
            // separate what was signed from what is read. A JSON "null" yields null, which is
            // rejected next.
            payload = JsonSerializer.Deserialize<LicenseDocumentPayload>(documentJson, JsonOptions);
        }
        catch (JsonException)
        {
            return LicenseDocumentVerification.Invalid("LICENSE_DOCUMENT_INVALID");
        }

        if (payload is null)
            return LicenseDocumentVerification.Invalid("LICENSE_DOCUMENT_INVALID");
        // The installation id must match exactly, ordinally, or a document issued to another
        // device is rejected.
        if (!string.Equals(payload.InstallationId, installationId, StringComparison.Ordinal))
            return LicenseDocumentVerification.Invalid("LICENSE_DOCUMENT_WRONG_DEVICE");
        // Eski bir belge yeniden oynatılamaz.
        if (payload.DocumentVersion < currentDocumentVersion)
            return LicenseDocumentVerification.Invalid("LICENSE_DOCUMENT_STALE");
        // An equal version is accepted, so the current document can be verified again. A null
        // ValidUntil never expires, and now equal to ValidUntil still passes.
        if (payload.ValidUntil is { } validUntil && now > validUntil)
            return LicenseDocumentVerification.Invalid("LICENSE_DOCUMENT_EXPIRED");

        return LicenseDocumentVerification.Valid(payload);
    }

    private bool VerifySignature(string documentJson, string signatureBase64, string publicKeyBase64)
    {
        try
        {
            // A fresh ECDsa object is created and disposed per call, and the key is imported each
            // time.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            // The signature covers the UTF-8 bytes of the document as received, so any change in
            // whitespace or key order fails verification. The IEEE P1363 format expects r and s
            // concatenated, 64 bytes for P-256.
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(documentJson),
                Convert.FromBase64String(signatureBase64),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            _logger.LogWarning(ex, "Lisans belgesi imza doğrulaması sırasında hata.");
            return false;
        }
    }
}
