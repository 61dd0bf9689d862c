/*
 * Signs an update manifest with an ECDSA private key: it serializes with the relaxed JSON context
 * the verifier parses with, signs the UTF-8 bytes with SHA-256 in IEEE P1363 form, and returns
 * that exact JSON text with the Base64 signature.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Drabeno.LocalCore.Security.Update
{
    public static class UpdateManifestSigner
    {
        public static (string AsReceived, string SignatureBase64) Sign(
            UpdatePackageManifest manifest,
            ECDsa privateKey)
        {
            var json = JsonSerializer.Serialize(manifest, UpdateJsonContext.Relaxed.UpdatePackageManifest);
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            var sig = privateKey.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return (json, Convert.ToBase64String(sig));
        }
    }
}
