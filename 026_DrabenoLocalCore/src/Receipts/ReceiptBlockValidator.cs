/*
 * Checks a JSON block list for its size, unique ids, block types allowed in the document's family,
 * and valid hidden, style, condition and props values. Validate walks the blocks in order and
 * stops at the first failure, returning its message prefixed with the 1-based block number.
 * ValidateCondition recurses through condition groups, and ValidateProps checks string props for
 * length and for placeholders outside the family's variable keys. Both the family and its
 * variables are derived from the document type through ReceiptBlockDefaults.FamilyOf and
 * ReceiptVariables.KeysFor.
 */
using System.Text.Json;
using Drabeno.DeviceSdk.Printing.Blocks;

namespace Drabeno.LocalCore.Receipts;

/// <summary>
/// Structural checks on a template's block list.
/// </summary>
public static class ReceiptBlockValidator
{
    /// <summary>
    /// A "text" prop may hold up to 2000 characters, any other string prop up to 500, and an
    /// image's data prop up to 400,000.
    /// </summary>
    public const int MaxTextLength = 2000;
    public const int MaxContentLength = 500;
    public const int MaxImageDataLength = 400_000;

    private const int MaxBlocks = 80;

    /// <summary>
    /// These sets compare ordinally, so "Center" is rejected. The align and size values that
    /// ReceiptBlockDefaults writes are all in them.
    /// </summary>
    private static readonly HashSet<string> Aligns = new(new[] { "left", "center", "right" }, StringComparer.Ordinal);
    private static readonly HashSet<string> Sizes = new(new[] { "1x1", "2x1", "1x2", "2x2" }, StringComparer.Ordinal);
    /// <summary>
    /// Only these operators need a value; other operators in ReceiptVariables.Operators pass
    /// without one.
    /// </summary>
    private static readonly HashSet<string> ValueOperators = new(
        new[] { "EQUALS", "NOT_EQUALS", "CONTAINS", "GREATER_THAN", "LESS_THAN" }, StringComparer.Ordinal);

    /// <returns>A Turkish message for the first problem found, or null when the list is valid.</returns>
    public static string? Validate(JsonElement blocks, string documentType)
    {
        if (blocks.ValueKind != JsonValueKind.Array)
            return "Fiş blokları bir liste olmalıdır.";

        var count = blocks.GetArrayLength();
        if (count == 0)
            return "Fişte en az bir blok olmalıdır.";
        if (count > MaxBlocks)
            return $"Fişe en fazla {MaxBlocks} blok eklenebilir.";

        // Unknown document types land in the Sale family through FamilyOf, so they are checked
        // against sale types and variables.
        var familyType = ReceiptBlockDefaults.FamilyOf(documentType);
        var variables = ReceiptVariables.KeysFor(familyType);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;

        string? problem = null;
        foreach (var block in blocks.EnumerateArray())
        {
            index++;
            if (block.ValueKind != JsonValueKind.Object)
            {
                problem = $"{index}. blok geçersiz.";
                break;
            }

            var id = String(block, "id");
            // An id must be a string of 1 to 40 characters; a numeric id reads as null and fails
            // here.
            if (id is null || id.Length > 40 || id.Length == 0)
            {
                problem = $"{index}. bloğun kimliği geçersiz.";
                break;
            }
            if (!seen.Add(id))
            {
                problem = $"{index}. bloğun kimliği tekrar ediyor.";
                break;
            }

            var type = String(block, "type");
            // A missing or non-string type reads as null and is reported with empty parentheses.
            if (type is null || !ReceiptBlockTypes.IsKnown(type, familyType))
            {
                problem = $"{index}. blok bu belge tipinde kullanılamaz ({type}).";
                break;
            }

            // hidden may be absent, but when present it must be a JSON boolean, so the string
            // "true" fails.
            if (block.TryGetProperty("hidden", out var hidden) && hidden.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                problem = $"{index}. bloğun gizli ayarı geçersiz.";
                break;
            }

            // A null style, condition or props is treated as absent.
            if (block.TryGetProperty("style", out var style) && style.ValueKind != JsonValueKind.Null)
            {
                if (style.ValueKind != JsonValueKind.Object)
                {
                    problem = $"{index}. bloğun yazı stili geçersiz.";
                    break;
                }
                var align = String(style, "align");
                if (align is not null && !Aligns.Contains(align))
                {
                    problem = $"{index}. bloğun hizalaması geçersiz.";
                    break;
                }
                var size = String(style, "size");
                if (size is not null && !Sizes.Contains(size))
                {
                    problem = $"{index}. bloğun yazı boyutu geçersiz.";
                    break;
                }
            }

            if (block.TryGetProperty("condition", out var condition) && condition.ValueKind != JsonValueKind.Null)
            {
                var conditionProblem = ValidateCondition(condition, variables, 0);
                if (conditionProblem is not null)
                {
                    problem = $"{index}. blok: {conditionProblem}";
                    break;
                }
            }

            if (block.TryGetProperty("props", out var props) && props.ValueKind != JsonValueKind.Null)
            {
                var propsProblem = ValidateProps(props, type, variables);
                if (propsProblem is not null)
                {
                    problem = $"{index}. blok: {propsProblem}";
                    break;
                }
            }
        }
        return problem;
    }

    /// <summary>
    /// The block's own condition is at depth 0 and each group level adds one, so any condition at
    /// depth 5 is rejected and a leaf can sit at most four groups deep.
    /// </summary>
    private static string? ValidateCondition(JsonElement condition, IReadOnlySet<string> variables, int depth)
    {
        if (condition.ValueKind != JsonValueKind.Object || depth > 4)
            return "koşul geçersiz.";

        var kind = String(condition, "kind");
        switch (kind)
        {
            case "single":
            {
                var field = String(condition, "field");
                if (field is null || !variables.Contains(field))
                    return $"koşul alanı bilinmiyor ({field}).";

                var op = String(condition, "operator");
                if (op is null || !ReceiptVariables.Operators.Contains(op))
                    return "koşul işlemi geçersiz.";

                if (ValueOperators.Contains(op))
                {
                    if (!condition.TryGetProperty("value", out var value)
                        || value.ValueKind is not (JsonValueKind.String or JsonValueKind.Number))
                        return "koşul değeri eksik.";
                    // Comparisons need a whole number: 5 and "5" pass, while 2.5 fails TryGetInt64
                    // and "abc" fails long.TryParse.
                    if (op is "GREATER_THAN" or "LESS_THAN"
                        && !(value.ValueKind == JsonValueKind.Number ? value.TryGetInt64(out _) : long.TryParse(value.GetString(), out _)))
                        return "büyüktür/küçüktür koşulu sayı ister.";
                }
                return null;
            }
            case "group":
            {
                var logic = String(condition, "logic");
                if (logic is not ("AND" or "OR"))
                    return "koşul grubu VE/VEYA olmalıdır.";
                // A group needs an array of 1 to 20 conditions; children are checked in order, and
                // the first failing child's message is returned unchanged.
                if (!condition.TryGetProperty("conditions", out var children)
                    || children.ValueKind != JsonValueKind.Array
                    || children.GetArrayLength() is > 20 or 0)
                    return "koşul grubu 1-20 koşul içermelidir.";
                foreach (var child in children.EnumerateArray())
                {
                    var childProblem = ValidateCondition(child, variables, depth + 1);
                    if (childProblem is not null)
                        return childProblem;
                }
                return null;
            }
            default:
                return "koşul türü geçersiz.";
        }
    }

    /// <summary>
    /// Object or array props are rejected, numbers, booleans and null pass unchecked, and only
    /// string props are measured and scanned.
    /// </summary>
    private static string? ValidateProps(JsonElement props, string type, IReadOnlySet<string> variables)
    {
        if (props.ValueKind != JsonValueKind.Object)
            return "ayarlar geçersiz.";

        foreach (var prop in props.EnumerateObject())
        {
            if (prop.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                return $"'{prop.Name}' ayarı geçersiz.";
            if (prop.Value.ValueKind != JsonValueKind.String)
                continue;

            var text = prop.Value.GetString() ?? string.Empty;

            // Images carry their bytes inline, so they are checked as data rather than scanned for {alan} tokens.
            if (type == "image" && prop.Name == "data")
            {
                if (text.Length > MaxImageDataLength)
                    return "görsel çok büyük (en fazla ~300 KB).";
                // Empty data skips decoding; non-empty data must decode through
                // ReceiptBlockEngine.DecodeImage.
                if (text.Length > 0 && ReceiptBlockEngine.DecodeImage(text) is null)
                    return "görsel okunamadı.";
                continue;
            }

            // A 600-character string passes under "text" but fails the 500 limit under any other
            // name.
            var limit = prop.Name == "text" ? MaxTextLength : MaxContentLength;
            if (text.Length > limit)
                return $"'{prop.Name}' en fazla {limit} karakter olabilir.";

            foreach (var key in ReceiptVariables.PlaceholdersIn(text))
            {
                if (!variables.Contains(key))
                    return $"bilinmeyen alan {{{key}}}.";
            }
        }
        return null;
    }

    /// <summary>
    /// Missing properties and non-string values both give null.
    /// </summary>
    private static string? String(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
