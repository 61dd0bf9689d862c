using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Security.Integrity;

/// <summary>
/// Data Transfer Object representing the integrity manifest JSON structure.
/// </summary>
public sealed record IntegrityManifest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("keyId")] string KeyId,
    [property: JsonPropertyName("buildId")] string BuildId,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("files")] IReadOnlyList<IntegrityFileEntry> Files
);

/// <summary>
/// Represents an individual file entry in the manifest.
/// </summary>
public sealed record IntegrityFileEntry(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("sha256")] string Sha256
);
