#nullable enable

namespace Drabeno.LocalCore.Security.Integrity;

using global::System.Text.Json;
using global::System.Text.Json.Serialization;

[JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(global::Drabeno.LocalCore.Security.Integrity.IntegrityManifest))]
public sealed partial class IntegrityJsonContext : JsonSerializerContext
{
    private static IntegrityJsonContext? _relaxed;
    /// <summary>Gets a shared instance of <see cref="IntegrityJsonContext" /> that uses relaxed JSON escaping.</summary>
    public static IntegrityJsonContext Relaxed => _relaxed ??= new(new JsonSerializerOptions(){ Encoder = global::System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = false});
}
