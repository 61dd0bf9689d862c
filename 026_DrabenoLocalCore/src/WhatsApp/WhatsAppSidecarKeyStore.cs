using System.Security.Cryptography;
using System.Text;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Platform;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// Yan sürecin oturum deposunun anahtarını Windows'ta DPAPI (CurrentUser), diğer sistemlerde
/// <c>DRABENO_SECRET_KEY_FILE</c> anahtarıyla AES-GCM ile korunmuş olarak saklar ve kiracı/şube başına oturum klasörünü verir.
/// </summary>
public sealed class WhatsAppSidecarKeyStore
{
    /// <summary>Uygulamaya özel DPAPI entropisi.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drabeno.LocalCore.WhatsAppSidecar.v1");

    private readonly string _dataDirectory;
    private readonly object _gate = new();

    public WhatsAppSidecarKeyStore(IAppDataPaths paths) : this(paths.DataDirectory)
    {
    }

    internal WhatsAppSidecarKeyStore(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
    }

    public string RootDirectory => Path.Combine(_dataDirectory, "whatsapp");

    public byte[] GetOrCreateKey()
    {
        lock (_gate)
        {
            var file = Path.Combine(RootDirectory, "sidecar.key");
            if (File.Exists(file))
            {
                // This fails when the file was protected by another Windows user (or another key file) or is damaged.
                try { return Unprotect(File.ReadAllBytes(file)); }
                catch (CryptographicException)
                {
                    // Anahtar çözülemedi: eski dosya kenara alınır, yenisi üretilir.
                    var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    // Overwrite covers a second failure within the same second.
                    File.Move(file, file + ".broken-" + stamp, overwrite: true);
                    // Eski anahtara bağlı oturumlar da kenara alınır.
                    var broken = Path.Combine(RootDirectory, "sessions");
                    // Sessions stored under the old key cannot be read with the new one.
                    if (Directory.Exists(broken)) Directory.Move(broken, broken + ".broken-" + stamp);
                }
            }
            Directory.CreateDirectory(RootDirectory);
            var key = RandomNumberGenerator.GetBytes(32);
            // The temp file is written first, so an interrupted write leaves no partial
            // sidecar.key.
            var temp = file + ".tmp";
            File.WriteAllBytes(temp, OperatingSystem.IsWindows()
                ? ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser)
                : AesGcmEnvelope.Seal(EnvironmentFileSecretKeySource.Shared.GetKey(), Entropy, key));
            File.Move(temp, file, overwrite: true);
            return key;
        }
    }

    private static byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser)
        : AesGcmEnvelope.Open(EnvironmentFileSecretKeySource.Shared.GetKey(), Entropy, data);

    public string SessionDirectory(WhatsAppBridgeTarget target) =>
        Path.Combine(RootDirectory, "sessions", Sanitize(target.TenantId) + "_" + Sanitize(target.BranchId));

    /// <summary>
    /// Keeps letters and digits only, at most 40, so "ab-12" becomes "ab12".
    /// </summary>
    private static string Sanitize(string s) => new(s.Where(char.IsLetterOrDigit).Take(40).ToArray());
}
