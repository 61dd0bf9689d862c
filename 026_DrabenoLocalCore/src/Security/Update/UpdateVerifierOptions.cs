using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Update imza doğrulayıcı — configuration'dan keyId → public anahtar haritası okunur.
/// Manifest imzalandığı anahtarın keyId'sini taşır; verifier bu haritada arar.
///
/// Geriye dönük uyum: eski tekil "PublicKeyBase64" ayarı varsa 'default' keyId'si altında eklenir.
/// </summary>
public sealed class UpdateVerifierOptions
{
    /// <summary>
    /// KeyId → public anahtar (base64, SubjectPublicKeyInfo).
    /// </summary>
    public IReadOnlyDictionary<string, string> PublicKeys { get; init; } = new Dictionary<string, string>();

    public static UpdateVerifierOptions FromConfiguration(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var section = configuration.GetSection("Security:Update");
        var keysSection = section.GetSection("PublicKeys");
        // Ordinal comparison: a manifest keyId matches only with exact case.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var child in keysSection.GetChildren())
        {
            // Blank values are skipped. Blanking a key therefore removes it, and manifests signed
            // with it fail with UPDATE_KEY_UNKNOWN.
            if (!string.IsNullOrWhiteSpace(child.Value))
            {
                map[child.Key] = child.Value;
            }
        }
        var legacy = section.GetValue<string?>("PublicKeyBase64");
        if (!string.IsNullOrWhiteSpace(legacy))
        {
            // TryAdd lets an explicit PublicKeys:default entry win over the legacy single key.
            map.TryAdd("default", legacy);
        }
        return new UpdateVerifierOptions { PublicKeys = map };
    }
}
