/*
 * Stores one installation's metadata as a JSON file under the Secrets directory and reads it back.
 * Reads return null instead of throwing when the file is missing or unreadable. The API key is
 * held in the record in its protected form. TryReadRawApiKeyAsync reads the record and passes that
 * field through the injected protector to recover the plain key.
 */
using System.Text.Json;

namespace Drabeno.Patron.Shared;

public sealed record PatronInstallationMetadata(
    string InstallationId,
    string TenantId,
    string Hostname,
    string ProvisioningApiBaseUrl,
    string ProtectedInstallationApiKey);

public interface IPatronInstallationMetadataStore
{
    Task WriteAsync(PatronInstallationMetadata metadata, CancellationToken ct);
    Task<PatronInstallationMetadata?> TryReadAsync(CancellationToken ct);
    Task<string?> TryReadRawApiKeyAsync(CancellationToken ct);
    Task DeleteAsync(CancellationToken ct);
}

public sealed class PatronInstallationMetadataStore(IPatronSharedSecretProtector protector)
    : IPatronInstallationMetadataStore
{
    /// <summary>
    /// Recomputed on each access, so it follows the current RootDirectory.
    /// </summary>
    private static string FilePath => Path.Combine(
        PatronSharedPaths.SecretsDirectory, "installation-metadata.json");

    public async Task WriteAsync(PatronInstallationMetadata metadata, CancellationToken ct)
    {
        // File.WriteAllTextAsync does not create missing folders, so the directories are made
        // first. The record is written as given, so its API key field must already be protected.
        PatronSharedPaths.EnsureDirectoriesExist();
        var json = JsonSerializer.Serialize(metadata);
        await File.WriteAllTextAsync(FilePath, json, ct);
    }

    public async Task<PatronInstallationMetadata?> TryReadAsync(CancellationToken ct)
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(FilePath, ct);
            // A JSON literal null deserializes to null. An IOException, including the file
            // vanishing after the Exists check, or malformed JSON also yields null.
            return JsonSerializer.Deserialize<PatronInstallationMetadata>(json);
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return null;
        }
    }

    public async Task<string?> TryReadRawApiKeyAsync(CancellationToken ct)
    {
        var metadata = await TryReadAsync(ct);
        if (metadata is null)
        {
            return null;
        }

        try
        {
            // A CryptographicException from unprotecting yields null, the same result as missing
            // metadata.
            return protector.Unprotect(metadata.ProtectedInstallationApiKey);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    public Task DeleteAsync(CancellationToken ct)
    {
        // With no file present this does nothing, so repeated calls succeed.
        if (File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }
        return Task.CompletedTask;
    }
}
