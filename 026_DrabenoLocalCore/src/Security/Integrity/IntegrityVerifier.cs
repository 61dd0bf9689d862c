/*
 * Checks a directory against its signed manifest. It reads the manifest and signature files,
 * parses the JSON, picks the public key by the manifest's KeyId, verifies the ECDSA signature over
 * the raw manifest bytes, and only then rehashes each listed file. Each failing step returns its
 * own reason code, so callers can tell apart a missing manifest, malformed JSON, an unknown key, a
 * bad signature and changed files. Only files listed in the manifest are checked; extra files in
 * the directory go unnoticed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security.Integrity;

public sealed class IntegrityVerifier : IIntegrityVerifier
{
  private readonly IntegrityVerifierOptions _options;
  private readonly ILogger<IntegrityVerifier> _logger;

  public IntegrityVerifier(
      Microsoft.Extensions.Configuration.IConfiguration configuration,
      ILogger<IntegrityVerifier> logger)
      : this(IntegrityVerifierOptions.FromConfiguration(configuration), logger)
  {
  }

  public IntegrityVerifier(IntegrityVerifierOptions options, ILogger<IntegrityVerifier> logger)
  {
    _options = options;
    _logger = logger;
  }

  public IntegrityCheckResult Verify(string manifestBaseDir)
  {
    var manifestPath = Path.Combine(manifestBaseDir, _options.ManifestFileName);
    var sigPath = Path.Combine(manifestBaseDir, _options.SignatureFileName);

    if (!File.Exists(manifestPath) || !File.Exists(sigPath))
    {
      return IntegrityCheckResult.Fail("INTEGRITY_MANIFEST_MISSING", new[] { manifestPath });
    }

    byte[] manifestBytes;
    string signatureStr;
    try
    {
      manifestBytes = File.ReadAllBytes(manifestPath);
      // Trim drops surrounding whitespace such as a trailing newline, which would otherwise break
      // Base64 decoding.
      signatureStr = File.ReadAllText(sigPath).Trim();
    }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
    {
      _logger.LogWarning(ex, "Integrity manifest okunamadı.");
      return IntegrityCheckResult.Fail("INTEGRITY_MANIFEST_MISSING", new[] { manifestPath });
    }

    IntegrityManifest? manifest;
    try
    {
      // Parsing comes before the signature check because KeyId chooses the key. The file list is
      // used only after VerifySignature succeeds on the unmodified bytes.
      manifest = JsonSerializer.Deserialize<IntegrityManifest>(manifestBytes, IntegrityJsonContext.Relaxed.IntegrityManifest);
    }
    catch (JsonException)
    {
      return IntegrityCheckResult.Fail("INTEGRITY_MANIFEST_MALFORMED", Array.Empty<string>());
    }

    if (manifest == null || manifest.Files == null)
    {
      return IntegrityCheckResult.Fail("INTEGRITY_MANIFEST_MALFORMED", Array.Empty<string>());
    }

    // Find the correct public key
    if (string.IsNullOrWhiteSpace(manifest.KeyId) || !_options.PublicKeys.TryGetValue(manifest.KeyId, out var publicKeyBase64))
    {
      _logger.LogWarning("Integrity: bilinmeyen keyId reddedildi (keyId={KeyId}).", manifest.KeyId);
      return IntegrityCheckResult.Fail("INTEGRITY_KEY_UNKNOWN", new[] { manifest.KeyId ?? "(null)" });
    }

    // Verify signature
    if (!VerifySignature(manifestBytes, signatureStr, publicKeyBase64))
    {
      return IntegrityCheckResult.Fail("INTEGRITY_SIGNATURE_INVALID", Array.Empty<string>());
    }

    // Compare SHA-256
    var tampered = new List<string>();
    var hasMismatch = false;

    foreach (var file in manifest.Files)
    {
      // Manifest paths always use '/', so they are mapped to the platform separator before being
      // combined.
      var safeRelPath = file.Path.Replace('/', Path.DirectorySeparatorChar);
      var fullPath = Path.Combine(manifestBaseDir, safeRelPath);

      if (!File.Exists(fullPath))
      {
        tampered.Add("MISSING:" + file.Path);
        continue;
      }

      var sha = IntegrityManifestGenerator.ComputeSha256Hex(fullPath);
      if (!string.Equals(sha, file.Sha256, StringComparison.OrdinalIgnoreCase))
      {
        tampered.Add("MISMATCH:" + file.Path);
        hasMismatch = true;
      }
    }

    if (tampered.Count == 0)
    {
      return IntegrityCheckResult.Intact();
    }

    // A single mismatch makes the reason FILE_MISMATCH even when other files are missing. For
    // example, one missing and one changed file give INTEGRITY_FILE_MISMATCH, and both entries are
    // listed.
    var reason = hasMismatch ? "INTEGRITY_FILE_MISMATCH" : "INTEGRITY_FILE_MISSING";
    _logger.LogWarning("Integrity ihlali ({Reason}): {Count} dosya. İlk: {First}", reason, tampered.Count, tampered[0]);
    return new IntegrityCheckResult(false, reason, tampered);
  }

  /// <summary>
  /// Expects a Base64 SubjectPublicKeyInfo key and a Base64 P1363 signature. Malformed Base64 or
  /// key data logs a warning and returns false instead of throwing.
  /// </summary>
  private bool VerifySignature(byte[] manifestBytes, string signatureBase64, string publicKeyBase64)
  {
    try
    {
      using var ecDsa = ECDsa.Create();
      ecDsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);

      var signatureBytes = Convert.FromBase64String(signatureBase64);
      return ecDsa.VerifyData(manifestBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
    catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
    {
      _logger.LogWarning(ex, "Integrity imza doğrulaması sırasında hata (bozuk imza/anahtar).");
      return false;
    }
  }
}
