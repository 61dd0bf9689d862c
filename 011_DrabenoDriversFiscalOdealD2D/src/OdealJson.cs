using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// JSON options and tolerant readers for ODEAL replies, where a field may be missing, renamed or of
/// another JSON kind.
/// </summary>
internal static class OdealJson
{
    public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Minor units to lira: 1250 → 12.50.</summary>
    public static decimal ToLira(long minor) => minor / 100m;

    /// <summary>The first property matching any of the names, ignoring case; null when absent or not an object.</summary>
    public static JsonElement? Find(JsonElement obj, params string[] names)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        foreach (var name in names)
            foreach (var prop in obj.EnumerateObject())
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                    return prop.Value;
        return null;
    }

    public static string? FindString(JsonElement obj, params string[] names) => Find(obj, names) switch
    {
        { ValueKind: JsonValueKind.String } s => s.GetString(),
        { ValueKind: JsonValueKind.Number } n => n.GetRawText(),
        _ => null,
    };

    public static long? FindLong(JsonElement obj, params string[] names) => Find(obj, names) switch
    {
        { ValueKind: JsonValueKind.Number } n when n.TryGetInt64(out var v) => v,
        { ValueKind: JsonValueKind.String } s when long.TryParse(s.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) => p,
        _ => null,
    };

    /// <summary>
    /// Items of the first named array, looked up at the root and then under <c>result</c>; a bare array
    /// is used as it is.
    /// </summary>
    public static IEnumerable<JsonElement> ArrayItems(JsonElement root, params string[] names)
    {
        if (root.ValueKind == JsonValueKind.Array) return root.EnumerateArray().ToList();
        foreach (var scope in new[] { root, Find(root, "result") ?? default })
        {
            if (Find(scope, names) is { ValueKind: JsonValueKind.Array } array)
                return array.EnumerateArray().ToList();
        }
        return [];
    }

    /// <summary>
    /// Lira amount (number, or text with '.' or ',' as decimal separator) to minor units; null when
    /// absent, unreadable or finer than a kuruş.
    /// </summary>
    public static long? ParseAmountMinor(JsonElement? amount)
    {
        decimal lira;
        switch (amount)
        {
            case { ValueKind: JsonValueKind.Number } n when n.TryGetDecimal(out lira):
                break;
            case { ValueKind: JsonValueKind.String } s when decimal.TryParse((s.GetString() ?? string.Empty).Replace(',', '.'),
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out lira):
                break;
            default:
                return null;
        }
        var minor = lira * 100m;
        return minor == decimal.Truncate(minor) && minor is >= long.MinValue and <= long.MaxValue ? (long)minor : null;
    }
}
