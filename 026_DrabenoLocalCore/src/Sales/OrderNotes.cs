/*
 * Cleans free-text order notes. Normalize turns each run of whitespace or control characters into
 * one space, drops such runs at both ends and caps the text at MaxLength. Join normalizes several
 * notes, drops exact duplicates, and joins the rest with " / ".
 */
using System.Text;

namespace Drabeno.LocalCore.Sales;

public static class OrderNotes
{
    public const int MaxLength = 500;

    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var sb = new StringBuilder(text.Length);
        var space = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                // The flag is set only after visible text, so leading runs are dropped, and a
                // trailing run never emits a space; "  a \n\t b  " becomes "a b".
                space = sb.Length > 0;
                continue;
            }
            if (space) sb.Append(' ');
            space = false;
            sb.Append(character);
        }
        // Covers input made only of control characters, which IsNullOrWhiteSpace lets through.
        if (sb.Length == 0) return null;
        var normalized = sb.ToString();
        // TrimEnd after cutting can make the result shorter than MaxLength.
        return normalized.Length <= MaxLength
            ? normalized : normalized[..MaxLength].TrimEnd();
    }

    public static string? Join(params string?[] parts)
    {
        var values = new List<string>();
        foreach (var part in parts)
        {
            var note = Normalize(part);
            // Duplicates are found after normalization with ordinal comparison, and the first
            // occurrence keeps its place.
            if (note != null && !values.Contains(note, StringComparer.Ordinal))
                values.Add(note);
        }
        // Normalizing the joined text again keeps the combined note within MaxLength.
        return values.Count > 0 ? Normalize(string.Join(" / ", values)) : null;
    }
}
