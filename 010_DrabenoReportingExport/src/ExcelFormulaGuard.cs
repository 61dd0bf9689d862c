/*
 * Prefixes an apostrophe to cell text that starts with a formula-trigger character, so
 * spreadsheets show it literally.
 */
namespace Drabeno.Reporting.Export;

/// <summary>Excel'de formül olarak yorumlanabilen hücre metinlerini güvenli metne çevirir.</summary>
public static class ExcelFormulaGuard
{
    private static readonly char[] DangerousLeadingChars = { '=', '+', '-', '@' };

    public static string? SanitizeText(string? value)
    {
        if (value is null)
        {
            return null;
        }

        // Null passes through as null, and empty strings are returned unchanged.
        return value.Length > 0 && DangerousLeadingChars.Contains(value[0])
            ? "'" + value
            : value;
    }
}
