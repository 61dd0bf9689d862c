using System.Security.Cryptography;

namespace Drabeno.LocalCore.Platform;

/// <summary>Yerel sırları koruyan simetrik anahtarın kaynağı.</summary>
public interface ISecretKeySource
{
    /// <summary>32 baytlık AES-256 anahtarı.</summary>
    byte[] GetKey();
}

/// <summary>
/// Anahtarı <c>DRABENO_SECRET_KEY_FILE</c> ortam değişkeninin gösterdiği dosyadan okur: dosya ya
/// 32 ham bayt ya da bunların base64 metnidir. İlk okunan anahtar süreç boyunca kullanılır.
/// </summary>
public sealed class EnvironmentFileSecretKeySource : ISecretKeySource
{
    public const string EnvironmentVariable = "DRABENO_SECRET_KEY_FILE";

    public static EnvironmentFileSecretKeySource Shared { get; } = new();

    private readonly Lazy<byte[]> _key = new(Load);

    public byte[] GetKey() => _key.Value;

    private static byte[] Load()
    {
        var path = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException($"{EnvironmentVariable} ayarlı değil.");

        var raw = File.ReadAllBytes(path);
        if (raw.Length == 32)
            return raw;
        try
        {
            var decoded = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(raw).Trim());
            if (decoded.Length == 32)
                return decoded;
        }
        catch (FormatException)
        {
        }
        throw new CryptographicException($"{EnvironmentVariable} dosyası 32 baytlık bir anahtar içermiyor.");
    }
}
