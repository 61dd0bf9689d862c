/*
 * Contract to protect and unprotect secret strings, with a Kind name.
 */
namespace Drabeno.LocalCore.CloudSync;

public interface ICloudSecretProtector
{
    string Protect(string plainText);
    string Unprotect(string cipherText);
    string Kind { get; }
}
