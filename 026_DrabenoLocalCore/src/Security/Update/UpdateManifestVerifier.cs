/*
 * Checks a received update manifest and its package before install. Verify first runs
 * VerifyMetadataOnly, which parses the JSON, looks up the manifest's keyId among the configured
 * public keys, checks the ECDSA signature over the exact received text, then applies the version
 * rules. Only when that passes does Verify touch the package file, checking existence, then size,
 * then SHA-256. Failures found by these checks come back as coded UpdateVerificationResult values
 * rather than exceptions.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Manifest ve paket doğrulama:
///   1. JSON parse (UpdateJsonContext.Relaxed)
///   2. PublicKeys üzerinden keyId bulup ECDSA imza doğrula (bilinmeyen keyId reddedilir)
///   3. Paket dosyası varlık + boyut + SHA256 hash eşitliği
///   4. Downgrade güvenliği: yeni sürüm > mevcut sürüm
///   5. Upgrade güvenliği: mevcut sürüm &gt;= MinimumFromVersion
///
/// Yanlış imza / hash HARD-REJECTED.
/// </summary>
public sealed class UpdateManifestVerifier : IUpdateManifestVerifier
{
    /// <summary>
    /// Holds the keyId to Base64 public key map; a manifest whose keyId is not in it fails with
    /// UPDATE_KEY_UNKNOWN before any signature work.
    /// </summary>
    private readonly UpdateVerifierOptions _options;
    private readonly ILogger<UpdateManifestVerifier> _logger;

    /// <summary>
    /// Builds the options from the Security:Update configuration section and chains to the options
    /// constructor.
    /// </summary>
    public UpdateManifestVerifier(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<UpdateManifestVerifier> logger)
        : this(UpdateVerifierOptions.FromConfiguration(configuration), logger)
    {
    }

    public UpdateManifestVerifier(UpdateVerifierOptions options, ILogger<UpdateManifestVerifier> logger)
    {
        _options = options;
        _logger = logger;
    }

    public UpdateVerificationResult Verify(
        string manifestJsonAsReceived,
        string signatureBase64,
        string packageFilePath,
        string currentAppVersion,
        bool allowDowngrade = false)
    {
        // Önce metadata + imza (paket byte'ı henüz okunmadan)
        var metadataResult = VerifyMetadataOnly(
            manifestJsonAsReceived, signatureBase64, currentAppVersion, out var manifest, allowDowngrade);
        // manifest is set only when the metadata passed, so this guard keeps the package steps
        // from running and hands back the failure unchanged.
        if (!metadataResult.IsValid || manifest is null)
        {
            return metadataResult;
        }

        // Paket: existence + size + hash — hash akış üzerinden, tüm paket bellekte değil.
        var fi = new FileInfo(packageFilePath);
        if (!fi.Exists)
        {
            return UpdateVerificationResult.Fail("UPDATE_PACKAGE_MISSING", packageFilePath);
        }
        // Size is checked before hashing, so a truncated or oversized file is rejected without
        // reading it; e.g. a 10,485,760-byte file against a manifest size of 10,485,000 fails here
        // with both numbers in the detail.
        if (fi.Length != manifest.PackageSizeBytes)
        {
            return UpdateVerificationResult.Fail(
                "UPDATE_PACKAGE_SIZE_MISMATCH",
                $"actual={fi.Length} expected={manifest.PackageSizeBytes}");
        }

        var actualHash = ComputeSha256Hex(packageFilePath);
        // ComputeSha256Hex yields lowercase hex, and the case-insensitive compare accepts the
        // manifest hash in either case.
        if (!string.Equals(actualHash, manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Update paketi hash uyuşmazlığı — kurcalanmış/bozuk paket reddedildi.");
            return UpdateVerificationResult.Fail("UPDATE_PACKAGE_HASH_MISMATCH");
        }

        return UpdateVerificationResult.Valid(manifest);
    }

    public UpdateVerificationResult VerifyMetadataOnly(
        string manifestJsonAsReceived,
        string signatureBase64,
        string currentAppVersion,
        out UpdatePackageManifest? manifest,
        bool allowDowngrade = false)
    {
        // The out value stays null on every failure path and is set only just before the Valid
        // result.
        manifest = null;

        UpdatePackageManifest? parsed;
        try
        {
            // A JsonException maps to MALFORMED; a body that is the JSON literal null deserializes
            // to null and is caught by the check below.
            parsed = JsonSerializer.Deserialize(
                Encoding.UTF8.GetBytes(manifestJsonAsReceived),
                UpdateJsonContext.Relaxed.UpdatePackageManifest);
        }
        catch (JsonException)
        {
            return UpdateVerificationResult.Fail("UPDATE_MANIFEST_MALFORMED");
        }

        if (parsed is null)
        {
            return UpdateVerificationResult.Fail("UPDATE_MANIFEST_MALFORMED");
        }

        // 2. Anahtar çözüm & imza doğrulama (anahtar config'ten silinirse o keyId'li
        // imzalar UPDATE_KEY_UNKNOWN olarak reddedilir).
        if (string.IsNullOrWhiteSpace(parsed.KeyId) || !_options.PublicKeys.TryGetValue(parsed.KeyId, out var publicKeyBase64))
        {
            // A blank keyId and an unknown keyId both land here; when the map comes from
            // FromConfiguration it uses ordinal comparison, so the keyId case must match exactly.
            _logger.LogWarning(
                "Update doğrulama: bilinmeyen keyId reddedildi (keyId={KeyId}).",
                parsed.KeyId);
            return UpdateVerificationResult.Fail("UPDATE_KEY_UNKNOWN", parsed.KeyId);
        }

        // The signature covers the manifest text exactly as received, not a re-serialization, so
        // any whitespace or field-order change after signing makes this fail.
        if (!VerifySignature(manifestJsonAsReceived, signatureBase64, publicKeyBase64))
        {
            return UpdateVerificationResult.Fail("UPDATE_SIGNATURE_INVALID");
        }

        // 4+5. Downgrade + upgrade path — sürüm alanları imzalı objeden geldiği için
        // kontroller imza doğrulamasından sonra yapılır.
        if (!Version.TryParse(parsed.PackageVersion, out var newVersion)
            || !Version.TryParse(currentAppVersion, out var currentVersion)
            || !Version.TryParse(parsed.MinimumFromVersion, out var minimumVersion))
        {
            // Version.TryParse needs two to four numeric parts; a value such as "1.2.3-beta" or a
            // missing MinimumFromVersion fails here, and the raw strings go into the detail.
            return UpdateVerificationResult.Fail(
                "UPDATE_VERSION_UNPARSEABLE",
                $"pkg={parsed.PackageVersion} cur={currentAppVersion} min={parsed.MinimumFromVersion}");
        }

        // allowDowngrade skips both the downgrade rule and the upgrade-path rule, not only the
        // first.
        if (!allowDowngrade)
        {
            // Equal versions are blocked too; Version also ranks 1.2 below 1.2.0, since an absent
            // part compares lower than zero.
            if (newVersion <= currentVersion)
            {
                return UpdateVerificationResult.Fail(
                    "UPDATE_DOWNGRADE_BLOCKED",
                    $"pkg={newVersion} <= cur={currentVersion}");
            }

            // Example: current 1.3.0 with minimum 1.4.0 is rejected even when the package is 2.0.0
            // and so passed the check above.
            if (currentVersion < minimumVersion)
            {
                return UpdateVerificationResult.Fail(
                    "UPDATE_UPGRADE_PATH_NOT_MET",
                    $"cur={currentVersion} < min={minimumVersion}");
            }
        }

        manifest = parsed;
        return UpdateVerificationResult.Valid(parsed);
    }

    /// <summary>
    /// Imports the Base64 SubjectPublicKeyInfo key and checks a P1363-format SHA-256 signature, the
    /// format UpdateManifestSigner produces.
    /// </summary>
    private bool VerifySignature(string manifestJson, string signatureBase64, string publicKeyBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);

            var dataBytes = Encoding.UTF8.GetBytes(manifestJson);
            var sigBytes = Convert.FromBase64String(signatureBase64);

            return ecdsa.VerifyData(dataBytes, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Bad Base64 in the key or signature, or an unusable key, is logged and reported as an
            // invalid signature instead of being thrown.
            _logger.LogWarning(ex, "Update imza doğrulaması sırasında hata (bozuk imza/anahtar).");
            return false;
        }
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters; file-open errors
    /// are not caught here and reach the caller.
    /// </summary>
    public static string ComputeSha256Hex(string path)
    {
        using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }
}
