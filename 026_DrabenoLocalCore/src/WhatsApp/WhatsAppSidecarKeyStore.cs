using System.Security.Cryptography;
using System.Text;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// Yan sürecin oturum deposunun anahtarını DPAPI (CurrentUser) ile korunmuş olarak saklar
/// ve kiracı/şube başına oturum klasörünü verir.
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
        // ProtectedData is Windows DPAPI, so other platforms fail before any file is touched.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("WhatsApp yan süreci yalnız Windows'ta çalışır.");
        lock (_gate)
        {
            var file = Path.Combine(RootDirectory, "sidecar.key");
            if (File.Exists(file))
            {
                // This fails when the file was protected by another Windows user or is damaged.
                try { return ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser); }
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
            File.WriteAllBytes(temp, ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser));
            File.Move(temp, file, overwrite: true);
            return key;
        }
    }

    public string SessionDirectory(WhatsAppBridgeTarget target) =>
        Path.Combine(RootDirectory, "sessions", Sanitize(target.TenantId) + "_" + Sanitize(target.BranchId));

    /// <summary>
    /// Keeps letters and digits only, at most 40, so "ab-12" becomes "ab12".
    /// </summary>
    private static string Sanitize(string s) => new(s.Where(char.IsLetterOrDigit).Take(40).ToArray());
}
