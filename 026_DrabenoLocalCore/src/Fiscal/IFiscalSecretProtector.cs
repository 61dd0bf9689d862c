namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Mali cihaz profillerindeki sırların (API anahtarları) at-rest şifrelenmesi.
/// </summary>
public interface IFiscalSecretProtector
{
    string Protect(string plainText);
    string Unprotect(string cipherText);
}
