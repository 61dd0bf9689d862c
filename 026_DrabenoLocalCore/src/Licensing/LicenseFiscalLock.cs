using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// İmzalı lisans belgesindeki fiskal kilit (<c>fiscalLock.effectiveAtUtc</c>): bu andan sonra
/// kasa fiskal cihaz olmadan satış yapamaz.
/// </summary>
public sealed record LicenseFiscalLock(
    [property: JsonPropertyName("effectiveAtUtc")] DateTimeOffset EffectiveAtUtc)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Belge yoksa, okunamıyorsa ya da kilit taşımıyorsa null.</summary>
    public static LicenseFiscalLock? Read(LocalLicenseStateRecord state)
    {
        if (string.IsNullOrWhiteSpace(state.LicenseDocumentJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(state.LicenseDocumentJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("fiscalLock", out var element)
                   && element.ValueKind == JsonValueKind.Object
                ? element.Deserialize<LicenseFiscalLock>(JsonOptions)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
