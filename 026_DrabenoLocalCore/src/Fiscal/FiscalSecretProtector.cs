using Drabeno.LocalCore.Platform;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Mali cihaz adapter'larının depoladığı hassas alanların (API anahtarları, sırlar) at-rest
/// şifrelenmesi; işletim sisteminin kendi sır koruma mekanizmasını kullanan
/// PlatformSecretCipher üzerinden çalışır.
/// </summary>
public sealed class FiscalSecretProtector : IFiscalSecretProtector
{
    /// <summary>
    /// Scope string handed to the platform cipher by the parameterless constructor for every
    /// protect and unprotect call.
    /// </summary>
    internal const string Scope = "Drabeno.LocalCore.Fiscal.v1";

    private readonly PlatformSecretCipher _cipher;

    public FiscalSecretProtector() : this(PlatformSecretCipher.ForCurrentPlatform(Scope)) { }
    /// <summary>
    /// Null is rejected here, so Protect and Unprotect never run on a missing cipher.
    /// </summary>
    internal FiscalSecretProtector(PlatformSecretCipher cipher)
        => _cipher = cipher ?? throw new ArgumentNullException(nameof(cipher));

    public string Protect(string plainText) => _cipher.Protect(plainText);
    public string Unprotect(string cipherText) => _cipher.Unprotect(cipherText);
}
