/*
 * Creates and checks parked-sale codes, which are the prefix, nine random digits and a trailing
 * Luhn-style check digit, twelve characters in all. Generate and TryParse share CheckDigit, so
 * every code Generate returns passes TryParse. TryParse also accepts looser input and hands back
 * the canonical form.
 */
using System.Security.Cryptography;

namespace Drabeno.LocalCore.Pos.ParkedSales;

public static class ParkedSaleCode
{
    public const string Prefix = "MB";
    public const int DigitCount = 10;

    public static string Generate()
    {
        Span<char> body = stackalloc char[DigitCount - 1];
        for (var i = 0; i < body.Length; i++)
        {
            body[i] = (char)('0' + RandomNumberGenerator.GetInt32(DigitCount));
        }

        var bodyText = new string(body);
        Span<char> checkDigit = [CheckDigit(bodyText)];
        return string.Concat(Prefix.AsSpan(), bodyText.AsSpan(), checkDigit);
    }

    public static bool TryParse(string? value, out string code)
    {
        code = string.Empty;
        if (value is null)
        {
            return false;
        }

        var normalized = new string(
            value
                .Where(ch => !char.IsWhiteSpace(ch))
                .ToArray())
            .ToUpperInvariant();

        if (!normalized.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var suffix = normalized[Prefix.Length..];
        // One '*' or '-' between prefix and digits is allowed and dropped. For example, "mb-000000
        // 0059" loses its space, is uppercased and ends as MB0000000059.
        if (suffix.Length == DigitCount + 1 && suffix[0] is '*' or '-')
        {
            suffix = suffix[1..];
        }

        if (suffix.Length != DigitCount || !suffix.All(char.IsAsciiDigit))
        {
            return false;
        }

        var body = suffix[..^1];
        if (CheckDigit(body) != suffix[^1])
        {
            return false;
        }

        code = Prefix + suffix;
        return true;
    }

    /// <summary>
    /// Walks the body from its rightmost digit and doubles every second digit starting with that
    /// one, subtracting 9 from doubled values above 9, then picks the digit that brings the sum to
    /// a multiple of 10. For body 000000005, 5 doubles to 10, minus 9 gives 1, so the sum is 1 and
    /// the check is (10-1)%10 = 9.
    /// </summary>
    internal static char CheckDigit(string body)
    {
        var sum = 0;
        for (var i = 0; i < body.Length; i++)
        {
            var digit = body[^(i + 1)] - '0';
            if (i % 2 == 0)
            {
                digit *= 2;
                if (digit > 9)
                {
                    digit -= 9;
                }
            }

            sum += digit;
        }

        var check = (DigitCount - sum % DigitCount) % DigitCount;
        return (char)('0' + check);
    }
}
