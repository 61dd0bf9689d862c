/*
 * Builds an integrity manifest by hashing every file under a directory tree whose extension is
 * protected and whose name contains no excluded fragment. Each entry holds a '/'-separated
 * relative path and a lowercase hex SHA-256. Entries are sorted ordinally, so the same tree always
 * yields the same order and JSON. IntegrityManifestSigner signs the result, and IntegrityVerifier
 * reuses ComputeSha256Hex to recheck the listed files.
 */
using System.Security.Cryptography;

namespace Drabeno.LocalCore.Security.Integrity;

/// <summary>
/// İzin verilen uzantılarla manifest üreten jeneratör.
/// </summary>
public static class IntegrityManifestGenerator
{
  public const string AlgorithmId = "ECDSA_P256_SHA256_P1363";
  public const int SchemaVersion = 1;

  /// <summary>
  /// Verilen bir dizindeki korunan uzantılı dosyaları dolaşarak manifest oluşturur.
  /// Dosya adı dışlama listesindeki ifadelerden birini içeren dosyalar çıkarılır.
  /// </summary>
  public static IntegrityManifest Generate(
      string baseDir,
      string keyId,
      string buildId,
      DateTimeOffset now,
      IReadOnlyCollection<string>? excludeContains = null,
      IReadOnlyCollection<string>? protectedExtensions = null
  )
  {
    // A null argument falls back to the defaults. An empty extension list matches no file, and an
    // empty exclusion list excludes nothing.
    var extensions = protectedExtensions ?? DefaultProtectedExtensions;
    var exclusions = excludeContains ?? DefaultExcludeContains;

    var files = new List<IntegrityFileEntry>();

    // Dizini dolaş
    foreach (var path in Directory.EnumerateFiles(baseDir, "*", SearchOption.AllDirectories))
    {
      var ext = Path.GetExtension(path);
      // Comparison ignores case, so "App.DLL" matches ".dll".
      if (!extensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
      {
        continue;
      }

      var fileName = Path.GetFileName(path);
      // Exclude rules
      if (exclusions.Any(e => fileName.Contains(e, StringComparison.OrdinalIgnoreCase)))
      {
        continue;
      }

      // Relative path from baseDir, always with '/' separators
      var relPath = Path.GetRelativePath(baseDir, path).Replace('\\', '/');
      var sha = ComputeSha256Hex(path);
      files.Add(new IntegrityFileEntry(relPath, sha));
    }

    // Sort files by Ordinal path for deterministic JSON
    files.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));

    return new IntegrityManifest(
        SchemaVersion,
        AlgorithmId,
        keyId,
        buildId,
        now,
        files
    );
  }

  public static string ComputeSha256Hex(string path)
  {
    using var stream = File.OpenRead(path);
    using var sha256 = SHA256.Create();
    var hash = sha256.ComputeHash(stream);
    // Lowercase hex is produced here, while the verifier compares hashes ignoring case.
    return Convert.ToHexString(hash).ToLowerInvariant();
  }
  public static readonly string[] DefaultProtectedExtensions = new[] { ".dll", ".exe" };
  public static readonly string[] DefaultExcludeContains = new[] { "inpos", "gmp3", "hugin", "fiscal", "rongta" };
}
