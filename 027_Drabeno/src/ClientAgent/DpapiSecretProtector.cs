/*
 * Encrypts strings with Windows DPAPI under machine scope plus fixed entropy and returns Base64
 * text; Unprotect reverses this and returns null when decryption fails rather than throwing.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Drabeno.ClientAgent;

/// <summary>
/// <see cref="ISecretProtector"/>'ın Windows DPAPI tabanlı gerçek
/// koruyucusu. Şifreli kayıt yalnızca aynı makinede çözülebilir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Protect and Unprotect must pass the same entropy bytes; changing them makes every stored
    /// value unreadable.
    /// </summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("drabeno-client-agent-v1");

    public string Protect(string plain) =>
        Convert.ToBase64String(
            ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(plain),
                Entropy,
                DataProtectionScope.LocalMachine));

    public string? Unprotect(string protectedText)
    {
        try
        {
            return System.Text.Encoding.UTF8.GetString(
                ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedText),
                    Entropy,
                    DataProtectionScope.LocalMachine));
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            // Text that is not valid Base64 also becomes null, so callers handle a single failure
            // result.
            return null;
        }
    }
}
