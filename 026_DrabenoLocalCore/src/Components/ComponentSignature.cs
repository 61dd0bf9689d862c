using System.Security.Cryptography;
using System.Text;

namespace Drabeno.LocalCore.Components;

/// Bileşen direktiflerinin imza denetimi.
/// Kanonik metin: drabeno-component-v1 \n {Name} \n {Version} \n {Sha256} \n
/// {SizeBytes}, UTF-8, ECDSA P-256 + SHA-256; anahtarlar base64 SPKI DER, KeyId
/// ile seçilir. Dosya URL'si imzaya girmez — sahte dosya sha256 denetiminden
/// geçmez.
public static class ComponentSignature
{
    internal static readonly IReadOnlyDictionary<string, string> TrustedKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["drabeno-component-2026-11"] =
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEL/eBB66kiMrW46b6+sCJHM1kvh/SOO5ROshmYABvS+glDEeEooogdCxzdkVwjKydzP+b7GgK/gcAVozIqbsdJg==",
        };

    /// <summary>
    /// Fields are joined by '\n' with no trailing newline. The size uses invariant culture so the
    /// signed bytes match on every locale. For example, name "x", version "1.2.3" and size 1024
    /// give "drabeno-component-v1\nx\n1.2.3\n{sha}\n1024".
    /// </summary>
    public static string Canonical(string name, string version, string sha256, long sizeBytes)
        => $"drabeno-component-v1\n{name}\n{version}\n{sha256}\n{sizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    public static bool Verify(
        ComponentDirective d,
        IReadOnlyDictionary<string, string>? trustedKeys = null)
    {
        var keys = trustedKeys ?? TrustedKeys;
        // An unknown KeyId fails closed instead of throwing.
        if (!keys.TryGetValue(d.KeyId, out var b64)) return false;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(b64), out _);
            // The signature must be raw r||s, which is 64 bytes for P-256, not DER.
            return ec.VerifyData(
                Encoding.UTF8.GetBytes(Canonical(d.Name, d.Version, d.Sha256, d.SizeBytes)),
                Convert.FromBase64String(d.Signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;   // bozuk base64/anahtar → imzasız sayılır
        }
    }
}
