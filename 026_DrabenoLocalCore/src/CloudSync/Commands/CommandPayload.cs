using System.Globalization;
using System.Text.Json;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Komut payload'ından alan okuma yardımcıları. Alan yoksa, null ise ya da tipi uymuyorsa null
/// (listelerde boş liste) döner; nesne olmayan bir öğe alan taşımaz sayılır.
/// </summary>
public static class CommandPayload
{
    /// <summary>Boş payload "{}" sayılır; geçersiz JSON istisna fırlatır.</summary>
    public static JsonElement Parse(string? json)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        return doc.RootElement.Clone();
    }

    /// <summary>Alan var mı (değeri null olsa da true).</summary>
    public static bool TryProp(JsonElement e, string name, out JsonElement value)
    {
        value = default;
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out value);
    }

    public static string? Str(JsonElement e, string name) =>
        TryProp(e, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Sayı ya da sayı metni kabul edilir.</summary>
    public static long? Long(JsonElement e, string name)
    {
        if (!TryProp(e, name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt64(out var n) ? n : null;
        return v.ValueKind == JsonValueKind.String
               && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : null;
    }

    public static int? Int(JsonElement e, string name) =>
        Long(e, name) is { } n && n is >= int.MinValue and <= int.MaxValue ? (int)n : null;

    public static bool? Bool(JsonElement e, string name) =>
        TryProp(e, name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    public static DateTimeOffset? Time(JsonElement e, string name) =>
        DateTimeOffset.TryParse(Str(e, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>Dizideki nesne öğeleri; dizi yoksa boş liste.</summary>
    public static IReadOnlyList<JsonElement> Objects(JsonElement e, string name) =>
        TryProp(e, name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(o => o.ValueKind == JsonValueKind.Object).ToList()
            : [];

    /// <summary>
    /// Dizideki metin öğeleri. Dizi yoksa <paramref name="singleName"/> alanı okunur: dizi ise öğeleri,
    /// tek metin ise tek öğeli liste.
    /// </summary>
    public static IReadOnlyList<string> StrList(JsonElement e, string name, string? singleName = null)
    {
        if (TryProp(e, name, out var v) && v.ValueKind == JsonValueKind.Array)
            return Strings(v);
        if (singleName is not null && TryProp(e, singleName, out var s))
        {
            if (s.ValueKind == JsonValueKind.Array) return Strings(s);
            if (s.ValueKind == JsonValueKind.String) return [s.GetString()!];
        }
        return [];
    }

    private static List<string> Strings(JsonElement array) =>
        array.EnumerateArray().Where(o => o.ValueKind == JsonValueKind.String).Select(o => o.GetString()!).ToList();
}
