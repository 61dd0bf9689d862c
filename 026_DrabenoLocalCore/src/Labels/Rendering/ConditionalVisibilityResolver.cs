/*
 * Decides whether a label element should be shown, by evaluating a JSON condition tree against a
 * dictionary of resolved field values. A tree node is either a "single" test of one field or a
 * "group" that combines child nodes with AND or OR, and groups recurse back through Evaluate.
 * Missing pieces lean towards showing the element: a missing tree, discriminator, operator match
 * or group contents all count as visible.
 */
using System.Text.Json;

namespace Drabeno.LocalCore.Labels.Rendering;

/// <summary>
/// Element conditional visibility evaluator. A missing/null/empty tree falls back to "always visible".
/// </summary>
public static class ConditionalVisibilityResolver
{
    public static bool IsVisible(JsonElement? condition, IReadOnlyDictionary<string, object?> fields)
    {
        if (condition is null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null })
        {
            return true;
        }

        return Evaluate(condition.Value, fields);
    }

    /// <summary>
    /// Routes a node by its "kind" property, recursing through EvaluateGroup, and returns true for
    /// any kind it does not recognise.
    /// </summary>
    private static bool Evaluate(JsonElement condition, IReadOnlyDictionary<string, object?> fields)
    {
        if (!condition.TryGetProperty("kind", out var kind))
        {
            return true; // no discriminator — treat as always visible rather than hide the element silently
        }

        return kind.GetString() switch
        {
            "single" => EvaluateSingle(condition, fields),
            "group" => EvaluateGroup(condition, fields),
            _ => true,
        };
    }

    private static bool EvaluateSingle(JsonElement condition, IReadOnlyDictionary<string, object?> fields)
    {
        var field = condition.GetProperty("field").GetString() ?? string.Empty;
        // A JSON null operator falls back to HAS_VALUE.
        var op = condition.GetProperty("operator").GetString() ?? "HAS_VALUE";
        // A field absent from the dictionary leaves rawValue null, so it is treated exactly like a
        // field that is present but empty.
        fields.TryGetValue(field, out var rawValue);
        // Only null or a zero-length string count as empty; a string of spaces or a numeric zero
        // is a value.
        var isEmpty = rawValue is null or string { Length: 0 };

        return op switch
        {
            "HAS_VALUE" => !isEmpty,
            "EMPTY" => isEmpty,
            "EQUALS" => !isEmpty && ValuesEqual(rawValue, condition),
            "NOT_EQUALS" => isEmpty || !ValuesEqual(rawValue, condition),
            "GREATER_THAN" => !isEmpty && CompareNumeric(rawValue, condition) > 0,
            "LESS_THAN" => !isEmpty && CompareNumeric(rawValue, condition) < 0,
            _ => true,
        };
    }

    /// <summary>
    /// Anything other than "OR" in logic, including a missing logic property, combines the children
    /// with AND.
    /// </summary>
    private static bool EvaluateGroup(JsonElement condition, IReadOnlyDictionary<string, object?> fields)
    {
        var logic = condition.TryGetProperty("logic", out var logicElement) ? logicElement.GetString() : null;
        var children = condition.GetProperty("conditions").EnumerateArray().ToList();
        if (children.Count == 0)
        {
            return true;
        }

        return logic == "OR" ? children.Any(child => Evaluate(child, fields)) : children.All(child => Evaluate(child, fields));
    }

    private static bool ValuesEqual(object? rawValue, JsonElement condition)
    {
        if (!condition.TryGetProperty("value", out var expected) || expected.ValueKind == JsonValueKind.Null)
        {
            return false;
        }

        var actualText = rawValue?.ToString() ?? string.Empty;
        // A non-string expected value is compared by its raw JSON text. For example, JSON true
        // becomes "true", which matches a bool field's "True" because the comparison ignores case.
        var expectedText = expected.ValueKind == JsonValueKind.String ? expected.GetString() : expected.GetRawText();
        return string.Equals(actualText, expectedText, StringComparison.OrdinalIgnoreCase);
    }

    private static int? CompareNumeric(object? rawValue, JsonElement condition)
    {
        if (!condition.TryGetProperty("value", out var expected) || expected.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // The field's text is parsed with double.TryParse, so the decimal separator follows the
        // current culture.
        if (rawValue is null || !double.TryParse(rawValue.ToString(), out var actual))
        {
            return null;
        }

        return actual.CompareTo(expected.GetDouble());
    }
}
