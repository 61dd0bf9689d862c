namespace Drabeno.ClientAgent;

/// <summary>
/// Protects the device secret at rest. <see cref="Unprotect"/> returns null when the text cannot
/// be recovered (another machine, damaged data).
/// </summary>
public interface ISecretProtector
{
    string Protect(string plain);

    string? Unprotect(string protectedText);
}
