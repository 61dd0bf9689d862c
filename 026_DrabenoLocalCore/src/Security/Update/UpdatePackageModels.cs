/*
 * Records for a signed update package manifest, with fixed camelCase JSON property names, and for
 * the result of verifying a package.
 */
using System;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Security.Update;

public sealed record UpdatePackageManifest(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("keyId")] string KeyId,
    [property: JsonPropertyName("packageVersion")] string PackageVersion,
    [property: JsonPropertyName("minimumFromVersion")] string MinimumFromVersion,
    [property: JsonPropertyName("packageSha256")] string PackageSha256,
    [property: JsonPropertyName("packageSizeBytes")] long PackageSizeBytes,
    [property: JsonPropertyName("releasedAtUtc")] DateTimeOffset ReleasedAtUtc,
    // İmzalı manifest'te bulunursa sessiz güncelleme izni; yoksa false.
    [property: JsonPropertyName("autoApply")] bool AutoApply = false);

/// <summary>
/// A failed result carries a caller-chosen reason code and optional detail. A valid result always
/// uses "UPDATE_OK".
/// </summary>
public sealed record UpdateVerificationResult(
    bool IsValid,
    string ReasonCode,
    string? Detail)
{
    /// <summary>
    /// Detail holds the manifest's PackageVersion, so a caller can read the verified version from
    /// the result.
    /// </summary>
    public static UpdateVerificationResult Valid(UpdatePackageManifest manifest)
        => new(true, "UPDATE_OK", manifest.PackageVersion);

    /// <summary>
    /// Detail defaults to null when only a reason code is given.
    /// </summary>
    public static UpdateVerificationResult Fail(string reasonCode, string? detail = null)
        => new(false, reasonCode, detail);
}
