/*
 * Keeps the service secret and the tunnel token, each as protected text in its own file under the
 * Secrets directory. Both store classes follow the same steps: writing protects the raw value and
 * replaces the file, reading unprotects it, and deleting removes the file. Reads return null
 * instead of throwing when the file is missing, blank, unreadable, or fails to decode or
 * unprotect. Callers therefore treat all of these cases as having no value.
 */
namespace Drabeno.Patron.Shared;

public interface IPatronSharedSecretStore
{
    Task WriteServiceSecretAsync(string rawSecret, CancellationToken ct);
    Task<string?> TryReadServiceSecretAsync(CancellationToken ct);
    Task DeleteServiceSecretAsync(CancellationToken ct);
}

public interface IPatronTunnelTokenStore
{
    Task WriteAsync(string rawToken, CancellationToken ct);
    Task<string?> TryReadAsync(CancellationToken ct);
    Task DeleteAsync(CancellationToken ct);
}

public sealed class PatronSharedSecretStore(IPatronSharedSecretProtector protector) : IPatronSharedSecretStore
{
    public async Task WriteServiceSecretAsync(string rawSecret, CancellationToken ct)
    {
        PatronSharedPaths.EnsureDirectoriesExist();
        // Only the protected text is written, and any existing file is replaced, so just the
        // latest value is kept.
        var protectedSecret = protector.Protect(rawSecret);
        await File.WriteAllTextAsync(PatronSharedPaths.ServiceSecretFilePath, protectedSecret, ct);
    }

    public async Task<string?> TryReadServiceSecretAsync(CancellationToken ct)
    {
        var filePath = PatronSharedPaths.ServiceSecretFilePath;
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            var cipherText = await File.ReadAllTextAsync(filePath, ct);
            // A blank file counts as absent. For example, a file holding only a newline returns
            // null without calling Unprotect.
            return string.IsNullOrWhiteSpace(cipherText) ? null : protector.Unprotect(cipherText);
        }
        catch (Exception exception) when (exception is IOException or FormatException or System.Security.Cryptography.CryptographicException)
        {
            // IOException, FormatException and CryptographicException raised while reading or
            // unprotecting all map to null. Other exceptions propagate to the caller.
            return null;
        }
    }

    public Task DeleteServiceSecretAsync(CancellationToken ct)
    {
        var filePath = PatronSharedPaths.ServiceSecretFilePath;
        // A missing file is not an error, so deletion can be repeated.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
        return Task.CompletedTask;
    }
}

public sealed class PatronTunnelTokenStore(IPatronSharedSecretProtector protector) : IPatronTunnelTokenStore
{
    public async Task WriteAsync(string rawToken, CancellationToken ct)
    {
        PatronSharedPaths.EnsureDirectoriesExist();
        var protectedToken = protector.Protect(rawToken);
        await File.WriteAllTextAsync(PatronSharedPaths.TunnelTokenFilePath, protectedToken, ct);
    }

    public async Task<string?> TryReadAsync(CancellationToken ct)
    {
        var filePath = PatronSharedPaths.TunnelTokenFilePath;
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            var cipherText = await File.ReadAllTextAsync(filePath, ct);
            // Same blank-file and error handling as the service secret read, applied to the tunnel
            // token file.
            return string.IsNullOrWhiteSpace(cipherText) ? null : protector.Unprotect(cipherText);
        }
        catch (Exception exception) when (exception is IOException or FormatException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    public Task DeleteAsync(CancellationToken ct)
    {
        var filePath = PatronSharedPaths.TunnelTokenFilePath;
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
        return Task.CompletedTask;
    }
}
