/*
 * Provides source-generated JSON serialization for the update package manifest, with compact
 * output that writes every property, including null ones.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Security.Update;

[JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(UpdatePackageManifest))]
public sealed partial class UpdateJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Cache for Relaxed; stays null until first read.
    /// </summary>
    private static UpdateJsonContext? _relaxed;

    /// <summary>
    /// Built on first access and then reused; relaxed escaping writes HTML-sensitive and non-ASCII
    /// characters as they are instead of escaping them.
    /// </summary>
    public static UpdateJsonContext Relaxed =>
        _relaxed ??= new UpdateJsonContext(new JsonSerializerOptions { WriteIndented = false, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}
