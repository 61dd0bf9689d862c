using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Drabeno.LocalCore.Infrastructure;

#pragma warning disable CA1416 // Platform koruması yalnız Windows'ta yapılıyor; başka platformlarda düz metin.

namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// <see cref="IMenuScreenCredentialStore"/>: kimliği JSON olarak dosyaya yazar; dosya Windows'ta
/// DPAPI (makine kapsamı) ile şifrelenir. Başka platformlarda düz metindir.
/// </summary>
public sealed class MenuScreenCredentialStore : IMenuScreenCredentialStore
{
    /// <summary>Config dizininde dosya adı.</summary>
    public const string FileName = "menu-screen-credential.dat";

    /// <summary>
    /// Unprotect must pass these same bytes, so changing this string makes every existing file
    /// unreadable and Load then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drabeno.LocalCore.MenuScreenCredential.v1");
    private readonly ILogger<MenuScreenCredentialStore> _logger;
    /// <summary>
    /// One permit: only one Load or Save runs at a time, so two saves never write the shared .tmp
    /// file together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Oluşturur.
    /// </summary>
    /// <param name="paths">Dağıtım-yerel yol kökü (config dizini).</param>
    /// <param name="logger">Günlük.</param>
    public MenuScreenCredentialStore(IAppDataPaths paths, ILogger<MenuScreenCredentialStore> logger)
    {
        FilePath = Path.Combine(paths.ConfigDirectory, FileName);
        _logger = logger;
    }

    /// <summary>Dosyanın tam yolu (config dizini).</summary>
    public string FilePath { get; }

    /// <inheritdoc />
    public async Task<MenuScreenCredential?> LoadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(FilePath)) return null;
            var protectedBytes = await File.ReadAllBytesAsync(FilePath, ct).ConfigureAwait(false);
            var bytes = Unprotect(protectedBytes);
            // A DPAPI failure gives null bytes and is treated like a missing file, as is a file
            // holding JSON null.
            return bytes is null ? null : JsonSerializer.Deserialize<MenuScreenCredential>(bytes);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Bozuk/okunamaz kimlik "yok" demektir.
            _logger.LogWarning(ex, "Menü ekranı kimlik dosyası okunamadı; kimlik yok sayılıyor.");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(MenuScreenCredential credential, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(credential);
            var payload = Protect(bytes);
            // Yarım yazımda kimlik kaybolmasın: önce geçici
            // dosyaya tam yaz, sonra atomik üzerine-taşı.
            var temp = FilePath + ".tmp";
            await File.WriteAllBytesAsync(temp, payload, ct).ConfigureAwait(false);
            // overwrite: true replaces the previous credential in one step.
            File.Move(temp, FilePath, overwrite: true);
            // Only terminal and version are logged; the secret never is.
            _logger.LogInformation(
                "Menü ekranı kimliği kaydedildi (terminal={TerminalId}, version={Version}).",
                credential.TerminalId, credential.Version);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public Task ClearAsync(CancellationToken ct)
    {
        try
        {
            // A missing file is not an error, and an IOException such as a file in use is
            // swallowed.
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch (IOException)
        {
        }

        return Task.CompletedTask;
    }

    /// <summary>Sırrın saklanan doğrulama karşılığı: SHA-256 onaltılı. Düz metinden dönüş yoktur.</summary>
    /// <param name="secret">Düz paylaşılan sır (Base64 metni).</param>
    /// <returns>Karşılaştırmada kullanılan onaltılı üst-harf özet.</returns>
    public static string Hash(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>Yetki anında üretilen yeni sır: 32 rastgele bayt, Base64.</summary>
    /// <returns>Yeni paylaşılan sır metni.</returns>
    public static string NewSecret() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static byte[] Protect(byte[] data)
    {
        // Must mirror the platform check in Unprotect, or files written on one path would not read
        // back on the other.
        if (!OperatingSystem.IsWindows()) return data;
        return ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
    }

    private static byte[]? Unprotect(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) return data;
        try
        {
            // LocalMachine scope: any account on this machine can decrypt it, but a copy moved to
            // another machine fails here.
            return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            // Farklı makine veya bozulmuş dosya: kimlik yok say.
            return null;
        }
    }
}
