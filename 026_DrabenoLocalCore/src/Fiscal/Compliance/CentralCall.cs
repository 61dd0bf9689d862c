using System.Text.Json;

namespace Drabeno.LocalCore.Fiscal.Compliance;

public enum CentralCallOutcome
{
    Ok,
    NotModified,
    NotConfigured,
    NotRegistered,
    Unreachable,
    Timeout,
    Cancelled,
    Failed,
}

/// <summary>
/// Merkez çağrısının sonucu: HTTP durumu (ulaşılamadıysa 0), başarıda gövde, hatada kod ve
/// merkezin JSON hata gövdesi.
/// </summary>
public sealed record CentralCall<T>(CentralCallOutcome Outcome, int Status, T? Body, string? Code = null, JsonElement? Error = null)
{
    /// <summary>Hata gövdesindeki metin alanı; yoksa ya da metin değilse null.</summary>
    public string? ErrorString(string name) =>
        Error is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>Hata gövdesindeki tam sayı alanı; yoksa ya da tam sayı değilse null.</summary>
    public long? ErrorLong(string name) =>
        Error is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n
            : null;
}
