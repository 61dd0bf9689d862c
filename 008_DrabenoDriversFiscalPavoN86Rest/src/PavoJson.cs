using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>Shared serializer options for Pavo JSON.</summary>
internal static class PavoJson
{
    /// <summary>
    /// Options for parsing responses. Web defaults = camelCase property names, case-insensitive matching,
    /// and number-from-string leniency.
    /// </summary>
    public static readonly JsonSerializerOptions Read = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Options for serializing requests. Property names are written exactly as declared
    /// (e.g. RefererApp) rather than renamed to camelCase.
    /// Null properties are omitted entirely, so optional fields are absent rather than sent as null.
    /// </summary>
    public static readonly JsonSerializerOptions Write = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
