using System;
using System.IO;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Update paket dosyaları üzerindeki ortak yol/temizlik işlemleri — ".part" adı tek yerde tanımlıdır.
/// </summary>
public static class UpdatePackageFiles
{
    /// <summary>Devam ettirilebilir (yarım) indirmenin dosya adı.</summary>
    public static string PartialPath(string targetPath) => targetPath + ".part";

    /// <summary>Hedef paketin kendi yarım dosyası dışındaki eski ".part" dosyalarını siler.
    /// Best-effort: silinemeyen dosya sonraki çağrıda tekrar denenir.</summary>
    public static void DeleteStalePartials(string targetPath)
    {
        var directory = Path.GetDirectoryName(targetPath);
        // Null for a root path. A missing directory means there is nothing to clean.
        if (directory is null || !Directory.Exists(directory))
        {
            return;
        }

        var keepPartial = PartialPath(targetPath);

        // Only partial package files are touched. Other files in the directory are left alone.
        foreach (var file in Directory.EnumerateFiles(directory, "DRABENO-POS-Setup-*.exe.part"))
        {
            // The current target's partial is kept so its download can still resume.
            if (string.Equals(file, keepPartial, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
                // Sonraki çağrıda tekrar dener.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
