/*
 * Copies a template's images into a per-import staging folder, then places each staged file into a
 * product image directory. Callers get a path from CreateStagingDirectory, pass it to StageImages,
 * place each returned StagedTemplateImage with PlaceImage, and finally call
 * CleanupStagingDirectory. Staged files are named after the image key plus the lowercased source
 * extension. Placement compares SHA-256 hashes, so re-importing an identical image reuses the
 * existing file instead of adding a copy.
 */
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.SectorTemplates
{
  /// <summary>
  /// WasNewlyCreated is false only when an identical file already sat under the desired name and
  /// nothing was copied.
  /// </summary>
  public readonly record struct PlacedTemplateImage(string FileName, bool WasNewlyCreated);

  /// <summary>
  /// Şablonun kendi görsellerini (template.json'daki images[]) geçici bir staging klasörüne kopyalamak
  /// ve oradan hedef ürün görsel dizinine yerleştirmek için paylaşılan hizmet.
  /// </summary>
  public sealed class ProductTemplateAssetService
  {
    private readonly string _stagingRoot;

    public ProductTemplateAssetService()
        : this(Path.Combine(Path.GetTempPath(), "drabeno-sector-template-import"))
    {
    }

    public ProductTemplateAssetService(string stagingRoot)
    {
      _stagingRoot = stagingRoot;
    }

    /// <summary>
    /// Staging kökü altında benzersiz bir staging klasörü yolu döndürür.
    /// </summary>
    public string CreateStagingDirectory()
    {
      // Only builds the path; StageImages creates the folder. A fresh Ulid per call keeps
      // concurrent imports in separate folders.
      return Path.Combine(_stagingRoot, Ulid.NewUlid());
    }

    /// <summary>
    /// template.json'daki images[] altında var olan tüm görselleri staging klasörüne kopyalar
    /// (güvenli yola çözülemeyen veya dosyası bulunmayanlar sessizce atlanır).
    /// </summary>
    public IReadOnlyList<StagedTemplateImage> StageImages(
        SectorTemplateDefinition template,
        string templateDir,
        string stagingDir)
    {
      Directory.CreateDirectory(stagingDir);

      var staged = new List<StagedTemplateImage>();
      var images = template.Images ?? Array.Empty<SectorTemplateImage>();

      foreach (var image in images)
      {
        // Entries rejected by TryResolveSafePath are skipped without error, as are entries whose
        // file does not exist.
        if (!SectorTemplateCatalog.TryResolveSafePath(templateDir, image.File, out var fullPath))
        {
          continue;
        }

        if (!File.Exists(fullPath))
        {
          continue;
        }

        var extension = Path.GetExtension(fullPath).ToLowerInvariant();
        // Two images with the same Key and extension overwrite each other here; for example, key
        // "logo" with file "Logo.PNG" is staged as "logo.png".
        var stagedPath = Path.Combine(stagingDir, image.Key + extension);
        File.Copy(fullPath, stagedPath, overwrite: true);

        staged.Add(new StagedTemplateImage(image.Key, stagedPath, extension));
      }

      return staged;
    }

    /// <summary>
    /// Staging'teki bir görseli hedef dizine kopyalar.
    /// Aynı isim altında aynı içerik zaten varsa yeniden kopyalamaz; aynı isim farklı içerikse
    /// farklı bir dosya adı türetir.
    /// </summary>
    public PlacedTemplateImage PlaceImage(
        string stagedFilePath,
        string targetDirectory,
        string desiredFileNameWithoutExtension,
        string extension)
    {
      Directory.CreateDirectory(targetDirectory);

      var fileName = desiredFileNameWithoutExtension + extension;
      var destinationPath = Path.Combine(targetDirectory, fileName);

      if (File.Exists(destinationPath))
      {
        // Both files are read and hashed in full on every call; equal hashes mean the existing
        // file is reused.
        if (ComputeHash(destinationPath) == ComputeHash(stagedFilePath))
        {
          return new PlacedTemplateImage(fileName, WasNewlyCreated: false);
        }

        // For example, "logo" and ".png" become "logo-<ulid>.png"; this name is not rechecked, and
        // the copy below throws if it already exists because overwrite is false.
        fileName = desiredFileNameWithoutExtension + "-" + Ulid.NewUlid() + extension;
        destinationPath = Path.Combine(targetDirectory, fileName);
      }

      File.Copy(stagedFilePath, destinationPath, overwrite: false);
      return new PlacedTemplateImage(fileName, WasNewlyCreated: true);
    }

    public void CleanupStagingDirectory(string stagingDir)
    {
      try
      {
        if (Directory.Exists(stagingDir))
        {
          Directory.Delete(stagingDir, recursive: true);
        }
      }
      catch (IOException)
      {
        // Temp klasör temizliği olmadan içe aktarma sonucu geçersiz olmasın.
      }
    }

    private static string ComputeHash(string path)
    {
      using var stream = File.OpenRead(path);
      return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
  }
}
