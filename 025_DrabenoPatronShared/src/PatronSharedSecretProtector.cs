/*
 * Wraps a platform cipher behind the small protect/unprotect interface that the Patron stores use.
 */
using Drabeno.LocalCore.Platform;

namespace Drabeno.Patron.Shared;

public interface IPatronSharedSecretProtector
{
    string Protect(string plainText);
    string Unprotect(string cipherText);
}

/// <summary>
/// Windows'ta DPAPI (LocalMachine), diğer sistemlerde <c>DRABENO_SECRET_KEY_FILE</c> anahtarıyla AES-GCM
/// (<see cref="PlatformSecretCipher"/>).
/// </summary>
public sealed class PatronSharedSecretProtector : IPatronSharedSecretProtector
{
    private const string Scope = "Drabeno.Patron.Shared.v1";

    /// <summary>
    /// Built once per instance with the fixed Scope. Both methods forward to this cipher.
    /// </summary>
    private readonly PlatformSecretCipher _cipher = PlatformSecretCipher.ForCurrentPlatform(Scope);

    public string Protect(string plainText) => _cipher.Protect(plainText);

    public string Unprotect(string cipherText) => _cipher.Unprotect(cipherText);
}
