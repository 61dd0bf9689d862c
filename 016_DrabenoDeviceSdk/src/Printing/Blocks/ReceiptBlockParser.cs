/*
 * Reads the designer's saved JSON into ReceiptBlock records. FromConfig accepts only an object
 * root whose "blocks" value is an array. Parse turns each object entry that has a type into a
 * block with an id, hidden flag, style, condition and props. Conditions are read recursively into
 * single or group nodes, and unusable ones become null. Props are flattened into a map of
 * booleans, strings, numbers or nulls.
 */
using System.Text.Json;

namespace Drabeno.DeviceSdk.Printing.Blocks;

/// <summary>
/// Tasarımcının kaydettiği kök nesnedeki <c>blocks</c> dizisini
/// <see cref="ReceiptBlock"/> listesine çevirir. En çok <see cref="MaxBlocks"/>
/// blok okunur; koşullar en çok <c>MaxConditionDepth</c> derinliğe kadar çözülür.
/// Dizi eksikse <c>null</c>.
/// </summary>
public static class ReceiptBlockParser
{
    public const int MaxBlocks = 80;
    private const int MaxConditionDepth = 4;

    public static IReadOnlyList<ReceiptBlock>? FromConfig(JsonElement root)
    {
        // A wrong root shape returns null, which differs from an empty block list.
        if (root.ValueKind != JsonValueKind.Object) return null;
        if (!root.TryGetProperty("blocks", out var blocks) || blocks.ValueKind != JsonValueKind.Array)
            return null;
        return Parse(blocks);
    }

    public static IReadOnlyList<ReceiptBlock> Parse(JsonElement array)
    {
        var blocks = new List<ReceiptBlock>();
        // A non-array returns an empty list, not null.
        if (array.ValueKind != JsonValueKind.Array) return blocks;
        var counter = 0;
        foreach (var item in array.EnumerateArray())
        {
            // The cap counts blocks actually added, so skipped entries do not use it up.
            if (blocks.Count >= MaxBlocks) break;
            // The counter counts every entry examined, so a third entry without an id becomes "b3"
            // even when an earlier entry was skipped.
            counter++;
            if (item.ValueKind != JsonValueKind.Object) continue;
            var type = GetString(item, "type");
            // Types are not checked against the known list here.
            if (string.IsNullOrWhiteSpace(type)) continue;
            var id = GetString(item, "id");
            // Hidden is set only by a JSON true. The string "true" leaves the block visible. A
            // condition that is present but malformed parses to null and so never blocks printing.
            blocks.Add(new ReceiptBlock(
                string.IsNullOrWhiteSpace(id) ? $"b{counter}" : id!,
                type!,
                item.TryGetProperty("hidden", out var hidden) && hidden.ValueKind == JsonValueKind.True,
                ParseStyle(item),
                item.TryGetProperty("condition", out var cond) ? ParseCondition(cond, 0) : null,
                ParseProps(item)));
        }
        return blocks;
    }

    private static ReceiptBlockStyle ParseStyle(JsonElement block)
    {
        if (!block.TryGetProperty("style", out var style) || style.ValueKind != JsonValueKind.Object)
            return ReceiptBlockStyle.Empty;
        // An unrecognized or missing align gives null, so AppendStyled uses its default.
        var align = GetString(style, "align") switch
        {
            "left" => TextAlign.Left,
            "center" => TextAlign.Center,
            "right" => TextAlign.Right,
            _ => (TextAlign?)null,
        };
        // Sizes are width by height: "2x1" gives width 2 and height 1. Other strings leave both
        // null.
        var (width, height) = GetString(style, "size") switch
        {
            "1x1" => ((int?)1, (int?)1),
            "2x1" => ((int?)2, (int?)1),
            "1x2" => ((int?)1, (int?)2),
            "2x2" => ((int?)2, (int?)2),
            _ => ((int?)null, (int?)null),
        };
        // Bold and underline stay null unless they are JSON booleans.
        return new ReceiptBlockStyle(align, GetBool(style, "bold"), GetBool(style, "underline"), width, height);
    }

    public static ReceiptBlockCondition? ParseCondition(JsonElement element, int depth)
    {
        // The root is depth 0, so depths 0 through 4 are read. A group at depth 4 has its children
        // rejected at depth 5 and therefore becomes null itself.
        if (element.ValueKind != JsonValueKind.Object || depth > MaxConditionDepth) return null;
        switch (GetString(element, "kind"))
        {
            case "single":
                var field = GetString(element, "field");
                var op = GetString(element, "operator");
                if (string.IsNullOrWhiteSpace(field) || string.IsNullOrWhiteSpace(op)) return null;
                string? value = null;
                // Numbers keep their raw JSON text, so 5 and "5" compare the same way at
                // evaluation. A missing or null value stays null.
                if (element.TryGetProperty("value", out var rawValue))
                    value = rawValue.ValueKind switch
                    {
                        JsonValueKind.String => rawValue.GetString(),
                        JsonValueKind.Number => rawValue.GetRawText(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        _ => null,
                    };
                return new ReceiptBlockCondition.Single(field, op, value);
            case "group":
                if (!element.TryGetProperty("conditions", out var nested) || nested.ValueKind != JsonValueKind.Array)
                    return null;
                var list = new List<ReceiptBlockCondition>();
                foreach (var child in nested.EnumerateArray())
                {
                    if (ParseCondition(child, depth + 1) is { } parsed) list.Add(parsed);
                }
                // Children that fail to parse are dropped. A group left with no children becomes
                // null. Only the exact string "OR" gives OR logic, and anything else means AND.
                return list.Count > 0
                    ? new ReceiptBlockCondition.Group(GetString(element, "logic") == "OR", list)
                    : null;
            default:
                return null;
        }
    }

    private static ReceiptBlockProps ParseProps(JsonElement block)
    {
        if (!block.TryGetProperty("props", out var props) || props.ValueKind != JsonValueKind.Object)
            return ReceiptBlockProps.Empty;
        // A repeated prop name keeps its last value.
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in props.EnumerateObject())
        {
            map[property.Name] = property.Value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.Number => property.Value.TryGetInt64(out var l) ? l : property.Value.GetDouble(),
                _ => null,
            };
        }
        return new ReceiptBlockProps(map);
    }

    /// <summary>
    /// Non-string values read as null.
    /// </summary>
    private static string? GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool? GetBool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
}
