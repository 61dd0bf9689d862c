/*
 * Provides three interchangeable ICloudSecretProtector implementations, each exposing a Kind
 * label. The DPAPI protector encrypts at machine scope with fixed extra entropy and returns
 * Base64. The AES-GCM protector delegates to PlatformSecretCipher under a fixed scope. The noop
 * protector returns its input unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using Drabeno.LocalCore.Platform;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Bulut cihaz sırrını koruyan uygulamalar: Windows'da DPAPI/LocalMachine
/// (<see cref="DpapiCloudSecretProtector"/>), diğer ortamlarda AES-GCM
/// (<see cref="AesGcmCloudSecretProtector"/>).
/// </summary>
public sealed class DpapiCloudSecretProtector : ICloudSecretProtector
{
    /// <summary>
    /// The same entropy bytes must be passed to Unprotect, or decryption fails.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drabeno.LocalCore.CloudSync.v1");

    public string Kind => "dpapi";

    public string Protect(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
        // LocalMachine scope ties the ciphertext to this machine rather than to one user account.
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string cipherText)
    {
        var bytes = Convert.FromBase64String(cipherText);
        var plainBytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plainBytes);
    }
}

public sealed class AesGcmCloudSecretProtector : ICloudSecretProtector
{
    private const string Scope = "Drabeno.LocalCore.CloudSync.v1";
    private readonly PlatformSecretCipher _cipher;

    public AesGcmCloudSecretProtector()
        : this(EnvironmentFileSecretKeySource.Shared)
    {
    }

    /// <summary>
    /// The key source can be injected here; the public constructor uses
    /// EnvironmentFileSecretKeySource.Shared.
    /// </summary>
    internal AesGcmCloudSecretProtector(ISecretKeySource keys)
        => _cipher = PlatformSecretCipher.AesGcm(Scope, keys);

    public string Kind => "aes-gcm";

    public string Protect(string plainText) => _cipher.Protect(plainText);

    public string Unprotect(string cipherText) => _cipher.Unprotect(cipherText);
}

public sealed class NoopCloudSecretProtector : ICloudSecretProtector
{
    public string Kind => "noop";

    /// <summary>
    /// Both directions return the input as is, so stored values are plaintext.
    /// </summary>
    public string Protect(string plainText) => plainText;

    public string Unprotect(string cipherText) => cipherText;
}
