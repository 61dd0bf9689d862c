using System;
using System.Linq;

namespace Drabeno.LocalCore.Cari;

/// <summary>
/// Normalizes a raw caller-ID-sent phone number to the 10-digit
/// Turkish mobile/landline form expected as the dossier lookup key
/// (<c>/cariler/telefon/{phone}/dosyalar</c>).
///
/// <para>The dossier lookup is keyed on the EXACT 10-digit value, so a malformed
/// key must never reach the CRM. Any number that cannot be reduced to a clean
/// 10-digit form (unknown/withheld caller ID, foreign or subscriber-withheld
/// number, arbitrary input) yields <c>null</c>.</para>
///
/// <para>Strip every non-digit, then, while the remainder is longer than 10,
/// strip a leading "90" country code or a leading trunk "0" and re-check.
/// E.g. "00905XXXXXXXXX" -> 14 digits -> strip "0" -> 0905XXXXXXXXX (13) ->
/// strip "0" -> 905XXXXXXXXXX (12) -> strip "90" -> 5XXXXXXXXX (10) -> returned.</para>
/// </summary>
public static class PhoneNormalization
{
    /// <summary>
    /// Reduce <paramref name="raw"/> to a 10-digit Turkish number, or return
    /// <c>null</c> when it cannot be normalized safely. The returned value, when
    /// non-null, is guaranteed to be exactly 10 ASCII digits.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        // Null, empty or whitespace-only input is rejected before any digit work.
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // 1. Strip every non-digit. Covers "(532) 123 45 67", "+90 532...",
        //    "0532-123-4567", whatever the SIP/CID provider sends.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        // Input with no digits at all, such as letters only, exits here with null.
        if (digits.Length == 0) return null;

        // 2. More than 10 digits -> strip a leading "90" country code or a
        //    lone "0" trunk prefix and retry.
        //    Bounded: each pass strips at least one digit, and we only retry
        //    while still over 10, so it always terminates (worst case to null).
        while (digits.Length > 10 && (digits.StartsWith("90", StringComparison.Ordinal) || digits.StartsWith("0", StringComparison.Ordinal)))
        {
            // "90" is tried first, so "+90 (0532) 123 45 67" gives 9005321234567 (13) ->
            // 05321234567 (11) -> 5321234567. A 10-digit value starting "90" is never stripped,
            // and an 11-digit "90..." value falls to 9 digits and is rejected.
            digits = digits.StartsWith("90", StringComparison.Ordinal)
                ? digits.Substring(2)   // drop the country code
                : digits.Substring(1);  // drop the trunk/carrier prefix
        }

        // 3. Only an exact 10-digit result is safe to use as the dossier key.
        return digits.Length == 10 ? digits : null;
    }
}
