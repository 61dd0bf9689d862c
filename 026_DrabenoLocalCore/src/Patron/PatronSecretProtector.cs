using Drabeno.LocalCore.Platform;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Windows'ta DPAPI (LocalMachine), diğer sistemlerde <c>DRABENO_SECRET_KEY_FILE</c> anahtarıyla AES-GCM
/// (<see cref="PlatformSecretCipher"/>).
/// </summary>
public sealed class PatronSecretProtector : IPatronSecretProtector
{
    /// <summary>
    /// Changing these entropy bytes leaves every previously protected secret unreadable.
    /// </summary>
    private const string Scope = "Drabeno.LocalCore.Patron.v1";

    private readonly PlatformSecretCipher _cipher = PlatformSecretCipher.ForCurrentPlatform(Scope);

    public string Protect(string plainText) => _cipher.Protect(plainText);

    public string Unprotect(string cipherText) => _cipher.Unprotect(cipherText);
}
