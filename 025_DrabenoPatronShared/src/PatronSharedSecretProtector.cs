using System.Security.Cryptography;
using System.Text;

namespace Drabeno.Patron.Shared;

public interface IPatronSharedSecretProtector
{
    string Protect(string plainText);
    string Unprotect(string cipherText);
}

public sealed class PatronSharedSecretProtector : IPatronSharedSecretProtector
{
    /// <summary>
    /// Extra entropy must be identical when protecting and unprotecting; changing it makes every
    /// stored secret unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drabeno.Patron.Shared.v1");

    public string Protect(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
        // LocalMachine scope lets any account on this machine decrypt it, but the data cannot be
        // decrypted on another machine.
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string cipherText)
    {
        // Throws FormatException for input that is not valid Base64.
        var protectedBytes = Convert.FromBase64String(cipherText);
        var plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
