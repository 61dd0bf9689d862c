namespace Drabeno.LocalCore.Patron;

/// <summary>Patron servis sırrını veritabanına yazmadan önce korur ve geri açar.</summary>
public interface IPatronSecretProtector
{
    string Protect(string plainText);
    string Unprotect(string cipherText);
}
