/*
 * Holds the Security:Integrity settings: whether checking is enabled and enforced, the
 * keyId-to-public-key map, and the manifest and signature file names. FromConfiguration reads them
 * from configuration. Enabled and Enforce default to false, and the file names default to
 * integrity-manifest.json and integrity-manifest.sig.
 */
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Security.Integrity;

/// <summary>
/// Bütünlük kontrolü yapılandırma seçenekleri (Security:Integrity).
/// </summary>
public sealed class IntegrityVerifierOptions
{
  /// <summary>
  /// Bütünlük kontrolünün etkin olup olmadığı.
  /// </summary>
  public bool Enabled { get; init; }

  /// <summary>
  /// Doğrulama hata/uyarı yakaladığında erişimi kilitleme davranışı.
  /// </summary>
  public bool Enforce { get; init; }

  /// <summary>
  /// `PublicKeys`: keyId -> base64 SPKI public key map'i.
  /// </summary>
  public IReadOnlyDictionary<string, string> PublicKeys { get; init; } = new Dictionary<string, string>();

  /// <summary>
  /// Seçenekleri yapılandırmadan okur. Eski tek-anahtarlı konfigürasyonlara destek:
  /// `Security:Integrity:PublicKeyBase64`.
  /// </summary>
  public static IntegrityVerifierOptions FromConfiguration(IConfiguration configuration)
  {
    var section = configuration.GetSection("Security:Integrity");

    // The ordinal comparer makes key IDs case-sensitive, so "Default" and "default" are separate
    // entries.
    var dict = new Dictionary<string, string>(StringComparer.Ordinal);

    var mapSection = section.GetSection("PublicKeys");
    foreach (var child in mapSection.GetChildren())
    {
      // Children with an empty or whitespace value are skipped, so a blank key cannot be selected
      // later.
      if (!string.IsNullOrWhiteSpace(child.Value))
      {
        dict[child.Key] = child.Value!;
      }
    }

    // Legacy compatibility
    var legacyKey = section.GetValue<string?>("PublicKeyBase64", null);
    if (!string.IsNullOrWhiteSpace(legacyKey))
    {
      // Because of TryAdd, an explicit PublicKeys:default entry wins over the legacy
      // PublicKeyBase64. The legacy value is stored under "default" only when no such entry
      // exists.
      dict.TryAdd("default", legacyKey);
    }

    return new IntegrityVerifierOptions
    {
      Enabled = section.GetValue("Enabled", false),
      Enforce = section.GetValue("Enforce", false),
      PublicKeys = dict,
      ManifestFileName = section.GetValue("ManifestFileName", "integrity-manifest.json")!,
      SignatureFileName = section.GetValue("SignatureFileName", "integrity-manifest.sig")!
    };
  }

  /// <summary>
  /// Doğrulanacak manifest dosya adı (korunan dizinde).
  /// </summary>
  public string ManifestFileName { get; init; } = "integrity-manifest.json";

  /// <summary>
  /// Doğrulanacak imza dosya adı (korunan dizinde).
  /// </summary>
  public string SignatureFileName { get; init; } = "integrity-manifest.sig";
}
