using System.Security.Cryptography;
using System.Text;

namespace Drabeno.LocalCore.Patron;

public sealed class PatronSecretProtector : IPatronSecretProtector
{
    /// <summary>
    /// Changing these entropy bytes leaves every previously protected secret unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drabeno.LocalCore.Patron.v1");

    public string Protect(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
        // LocalMachine scope lets any account on this machine unprotect the value, but another
        // machine cannot.
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string cipherText)
    {
        var bytes = Convert.FromBase64String(cipherText);
        var unprotected = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(unprotected);
    }
}
