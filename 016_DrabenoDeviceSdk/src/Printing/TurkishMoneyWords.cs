/*
 * Spells amounts in Turkish words for receipts. IntegerToWords splits a number into three-digit
 * groups, spells each group with ThreeDigits and appends its scale word. ToWords splits minor
 * units into lira and kuruş, spells both, and capitalizes the first letter under Turkish casing
 * rules.
 */
using System.Globalization;
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Tutar→yazı — Türkçe fişin "Yalnız" satırı. İngilizcesi <see cref="EnglishMoneyWords"/>'te.
/// </summary>
public static class TurkishMoneyWords
{
    /// <summary>
    /// Indexed by digit. Index 0 is empty, and the ThreeDigits and zero-group checks keep it from
    /// being emitted.
    /// </summary>
    private static readonly string[] Ones = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Tens = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    /// <summary>
    /// Five scales allow at most five groups, so values of 10^15 and above throw.
    /// </summary>
    private static readonly string[] Scales = { "", "bin", "milyon", "milyar", "trilyon" };

    /// <summary>Negatif olmayan tam sayı → yazı; "bir bin" değil "bin" denir.</summary>
    public static string IntegerToWords(long value)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(nameof(value), "Negatif değer kabul edilmez.");

        if (value == 0) return "sıfır";

        List<int> groups = [];
        // Groups are stored most significant first; for example, 1234005 gives [1, 234, 5].
        for (var n = value; n > 0; n /= 1000)
            groups.Insert(0, (int)(n % 1000));

        if (groups.Count > Scales.Length)
            throw new ArgumentOutOfRangeException(nameof(value), "Üst sınır aşıldı.");

        List<string> parts = [];
        for (var i = 0; i < groups.Count; i++)
        {
            // Zero groups are skipped, so 1000005 reads "bir milyon beş".
            if (groups[i] == 0) continue;
            var scale = Scales[groups.Count - 1 - i];
            // Only the thousands drop "bir": 1000 is "bin", but 1000000 is "bir milyon".
            if (scale == "bin" && groups[i] == 1)
            {
                parts.Add(scale);
                continue;
            }

            var part = ThreeDigits(groups[i]);
            parts.Add(scale.Length > 0 ? part + " " + scale : part);
        }

        return string.Join(' ', parts);
    }

    public static string ToWords(MoneyMinor amount)
    {
        var negative = amount.Minor < 0;
        var minor = Math.Abs(amount.Minor);
        var lira = minor / 100;
        var kurus = minor % 100;

        var words = IntegerToWords(lira);
        var whole = (negative ? "Eksi " : string.Empty)
            + words[0].ToString().ToUpper(CultureInfo.GetCultureInfo("tr-TR"))
            + words[1..]
            + " Lira";
        // Zero kuruş is omitted, and zero lira is still written, so 5 minor units give "Sıfır Lira
        // beş Kuruş".
        if (kurus > 0)
            whole += " " + IntegerToWords(kurus) + " Kuruş";

        return whole;
    }

    private static string ThreeDigits(int n)
    {
        var hundreds = n / 100;
        var rest = n % 100;
        List<string> parts = [];
        // A hundreds digit of 1 reads "yüz", not "bir yüz"; 105 gives "yüz beş".
        if (hundreds > 0) parts.Add(hundreds == 1 ? "yüz" : Ones[hundreds] + " yüz");
        if (rest >= 10) parts.Add(Tens[rest / 10]);
        if (rest % 10 > 0) parts.Add(Ones[rest % 10]);
        return string.Join(' ', parts);
    }
}
