namespace Drabeno.LocalCore.Security.Integrity;

/// <summary>Kurulu dosyaları imzalı manifeste karşı doğrular.</summary>
public interface IIntegrityVerifier
{
    IntegrityCheckResult Verify(string manifestBaseDir);
}
