/*
 * Turns strings into base64 secrets bound to a scope. One path uses machine-level DPAPI with the
 * scope bytes as entropy; the other uses AesGcmEnvelope with the scope bytes as associated data
 * and a key from an ISecretKeySource. The path is fixed at construction: a null key source means
 * DPAPI. Text must be unprotected by an instance with the same scope and the same path.
 */
using System.Security.Cryptography;
using System.Text;

namespace Drabeno.LocalCore.Platform;

/// <summary>
/// Bir kapsama (scope) bağlı yerel sır şifreleyicisi; çıktı base64 metindir. Windows'ta DPAPI
/// (LocalMachine, kapsam entropi olarak), diğer sistemlerde AES-256-GCM (kapsam ek veri olarak,
/// anahtar <see cref="ISecretKeySource"/>'tan). Başka kapsamla şifrelenmiş metin açılamaz.
/// </summary>
public sealed class PlatformSecretCipher
{
    /// <summary>
    /// The UTF-8 bytes of the scope are computed once and reused on every call.
    /// </summary>
    private readonly byte[] _scope;
    private readonly ISecretKeySource? _keys;

    private PlatformSecretCipher(string scope, ISecretKeySource? keys)
    {
        _scope = Encoding.UTF8.GetBytes(scope);
        _keys = keys;
    }

    /// <summary>
    /// On Windows this always picks DPAPI; on other systems it uses the shared environment-file key
    /// source.
    /// </summary>
    public static PlatformSecretCipher ForCurrentPlatform(string scope) =>
        OperatingSystem.IsWindows() ? new PlatformSecretCipher(scope, null) : AesGcm(scope, EnvironmentFileSecretKeySource.Shared);

    /// <summary>
    /// This forces AES-GCM even on Windows, because the branch taken depends on _keys and not on
    /// the OS, and a null key source is rejected up front.
    /// </summary>
    public static PlatformSecretCipher AesGcm(string scope, ISecretKeySource keys) =>
        new(scope, keys ?? throw new ArgumentNullException(nameof(keys)));

    public string Protect(string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        // The key is fetched anew on every call rather than cached here.
        if (_keys is not null)
            return Convert.ToBase64String(AesGcmEnvelope.Seal(_keys.GetKey(), _scope, plain));
        // This is reached only by an instance with no key source, which ForCurrentPlatform builds
        // only on Windows.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI yalnız Windows'ta vardır.");
        return Convert.ToBase64String(ProtectedData.Protect(plain, _scope, DataProtectionScope.LocalMachine));
    }

    public string Unprotect(string cipherText)
    {
        // Invalid base64 throws before either branch runs.
        var sealedBytes = Convert.FromBase64String(cipherText);
        if (_keys is not null)
            return Encoding.UTF8.GetString(AesGcmEnvelope.Open(_keys.GetKey(), _scope, sealedBytes));
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI yalnız Windows'ta vardır.");
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(sealedBytes, _scope, DataProtectionScope.LocalMachine));
    }
}
