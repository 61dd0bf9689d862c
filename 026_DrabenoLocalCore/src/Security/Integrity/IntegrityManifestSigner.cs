/*
 * Serializes a manifest with the relaxed JSON context and signs its UTF-8 bytes with ECDSA over
 * SHA-256 in fixed-width P1363 form. It returns the JSON and the Base64 signature. The JSON must
 * be written out byte for byte, because the verifier checks the signature against the exact file
 * bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Drabeno.LocalCore.Security.Integrity;

/// <summary>
/// Manifest nesnesini JSON'a çevirip ECDSA ile imzalayan paketleyici.
/// </summary>
public static class IntegrityManifestSigner
{
  public static (string ManifestJson, string SignatureBase64) Sign(IntegrityManifest manifest, ECDsa privateKey)
  {
    var json = JsonSerializer.Serialize(manifest, IntegrityJsonContext.Relaxed.IntegrityManifest);
    var bytes = Encoding.UTF8.GetBytes(json);
    var signature = privateKey.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    return (json, Convert.ToBase64String(signature));
  }
}
