using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Security;

/// <summary>
/// Lease doğrulama konfigürasyonu (<c>Licensing:LeasePublicKeys</c> — keyId → SPKI base64;
/// geriye dönük uyumlu tek anahtar alanı: <c>Licensing:LeasePublicKeyBase64</c>).
///
/// <para>Lease imzası ECDSA P-256/SHA-256 ile doğrulanır. Anahtar <c>SubjectPublicKeyInfo</c>
/// base64 biçiminde — <c>Convert.FromBase64String</c> + <c>ECDsa.ImportSubjectPublicKeyInfo</c>
/// doğrudan oturur.</para>
/// </summary>
public sealed class LicenseLeaseVerifierOptions
{
    /// <summary>keyId → SPKI base64. Boş geçildiğinde her zaman <c>LEASE_KEY_UNKNOWN</c>.</summary>
    public IReadOnlyDictionary<string, string> PublicKeys { get; init; } = new Dictionary<string, string>();

    public static LicenseLeaseVerifierOptions FromConfiguration(IConfiguration configuration)
    {
        var section = configuration.GetSection("Licensing");
        // keyId lookups are ordinal, so "Default" and "default" are different keys.
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var child in section.GetSection("LeasePublicKeys").GetChildren())
        {
            // Blank entries are skipped, so an empty configured value never registers a key.
            if (!string.IsNullOrWhiteSpace(child.Value))
            {
                keys[child.Key] = child.Value;
            }
        }

        // Geriye dönük tek-anahtar alanı: "default" keyId altında sunulur.
        var legacy = section.GetValue<string?>("LeasePublicKeyBase64", null);
        if (!string.IsNullOrWhiteSpace(legacy))
        {
            // TryAdd lets an explicit LeasePublicKeys:default entry win over the single-key field.
            // The legacy key only fills the gap.
            keys.TryAdd("default", legacy);
        }

        return new LicenseLeaseVerifierOptions { PublicKeys = keys };
    }
}
