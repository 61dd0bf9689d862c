/*
 * Spells money amounts out in English words. IntegerToWords splits a non-negative number into
 * three-digit groups, names each group with ThreeDigits and adds its scale word. ToWords splits a
 * minor-unit amount into lira and kurus, capitalises the first letter of the lira words and adds
 * the kurus words only when they are non-zero.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Tutar→yazı — İngilizce fişin "In words" satırı. Türkçe'nin kendi yazısı
/// <see cref="TurkishMoneyWords"/>'te.
/// </summary>
public static class EnglishMoneyWords
{
    private static readonly string[] Ones =
    {
        "", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    };

    private static readonly string[] Tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

    /// <summary>Binlik ölçekleri.</summary>
    private static readonly string[] Scales = { "", "thousand", "million", "billion", "trillion" };

    /// <summary>Negatif olmayan tam sayı → yazı (kuruş için de kullanılır).</summary>
    public static string IntegerToWords(long value)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(nameof(value), "Negative values are not accepted.");

        if (value == 0) return "zero";

        List<int> groups = [];
        // Groups are stored most significant first, so 1,002,345 becomes [1, 2, 345].
        for (var n = value; n > 0; n /= 1000)
            groups.Insert(0, (int)(n % 1000));

        // Six or more groups, that is values of 10^15 and above, have no scale word.
        if (groups.Count > Scales.Length)
            throw new ArgumentOutOfRangeException(nameof(value), "Upper limit exceeded.");

        List<string> parts = [];

        for (var i = 0; i < groups.Count; i++)
        {
            // Zero groups are skipped, so 1,000,005 reads "one million five".
            if (groups[i] == 0) continue;

            // The scale index counts from the rightmost group.
            var scale = Scales[groups.Count - 1 - i];
            var part = ThreeDigits(groups[i]);
            parts.Add(scale.Length > 0 ? part + " " + scale : part);
        }

        return string.Join(' ', parts);
    }

    public static string ToWords(MoneyMinor amount)
    {
        var negative = amount.Minor < 0;
        var minor = Math.Abs(amount.Minor);
        // For example, 123456 minor units give 1234 lira and 56 kurus.
        var lira = minor / 100;
        var kurus = minor % 100;

        // Sıfır kuruşlu tutar kuruş bölümünü taşımaz.
        var whole = $"{(negative ? "Minus " : string.Empty)}"
            + IntegerToWords(lira)[0].ToString().ToUpperInvariant()
            + IntegerToWords(lira)[1..]
            + " Lira";
        if (kurus > 0)
            whole += " " + IntegerToWords(kurus) + " Kurus";

        return whole;
    }

    private static string ThreeDigits(int n)
    {
        var hundreds = n / 100;
        var rest = n % 100;
        List<string> parts = [];
        if (hundreds > 0) parts.Add(Ones[hundreds] + " hundred");

        if (rest > 0)
            parts.Add(rest < 20 ? Ones[rest] : Tens[rest / 10] + (rest % 10 > 0 ? "-" + Ones[rest % 10] : string.Empty));

        return string.Join(' ', parts);
    }
}
