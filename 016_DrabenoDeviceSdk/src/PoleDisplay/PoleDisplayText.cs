/*
 * Text helpers for pole displays. Transliterate reduces text to printable ASCII. FormatMoney and
 * FormatKg turn minor units and kilograms into display strings. Fit, Center and LeftRight return
 * exactly width characters by padding or cutting. FitNumeric and CountDigits fit an amount into a
 * fixed number of LED digits, counting only digits toward the limit.
 */
using System.Globalization;
using System.Text;

namespace Drabeno.DeviceSdk.PoleDisplay;

public static class PoleDisplayText
{
    /// <summary>
    /// ASCII harita. Turkce ve benzeri karakterler Latin karsiligina cevrilir;
    /// kontrol karakterleri bosluk, karsiligi olmayanlar '?' olur.
    /// </summary>
    public static string Transliterate(string? input)
    {
        // Null and empty both return an empty string.
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            // Listed characters map one to one. For the rest, codes 32 to 126 are kept, control
            // codes below 32 become a space, and anything above 126 becomes '?'. For example, "Çay
            // 5₺" gives "Cay 5T".
            sb.Append(ch switch
            {
                'ş' => 's',
                'Ş' => 'S',
                'ğ' => 'g',
                'Ğ' => 'G',
                'ı' => 'i',
                'İ' => 'I',
                'ö' => 'o',
                'Ö' => 'O',
                'ü' => 'u',
                'Ü' => 'U',
                'ç' => 'c',
                'Ç' => 'C',
                'â' => 'a',
                'Â' => 'A',
                'î' => 'i',
                'Î' => 'I',
                'û' => 'u',
                'Û' => 'U',
                '₺' => 'T',
                '€' => 'E',
                '–' or '—' => '-',
                '•' => '*',
                '\u00A0' => ' ',
                _ => ch is >= (char)32 and <= (char)126 ? ch : ch < (char)32 ? ' ' : '?',
            });
        }

        return sb.ToString();
    }

    /// <summary>
    /// Para degerini gosterim birimine cevirir. Ondalik ayrac kullaniciyla belirlenir;
    /// binlik ayrac opsiyonel.
    /// </summary>
    public static string FormatMoney(long minor, string decimalSeparator, bool thousandsSeparator)
    {
        // Math.Abs throws OverflowException for long.MinValue. For other values the sign is
        // handled separately, so -5 gives -0,05 with a ',' separator.
        var negative = minor < 0;
        var abs = Math.Abs(minor);
        var whole = abs / 100;
        var fraction = abs % 100;
        // The invariant "#,0" format groups with ',', which is then swapped for the opposite of
        // the decimal separator. For example, 1234550 with ',' gives 12.345,50, and with '.' gives
        // 12,345.50.
        var wholeText = thousandsSeparator
            ? whole.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", decimalSeparator == "." ? "," : ".")
            : whole.ToString(CultureInfo.InvariantCulture);
        return (negative ? "-" : string.Empty) + wholeText + decimalSeparator + fraction.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>3 ondalik basamak KG.</summary>
    public static string FormatKg(decimal kg, string decimalSeparator)
    {
        // The value is rounded to three places by the invariant format, then '.' is replaced, so
        // 0.4567 with ',' gives 0,457.
        return kg.ToString("0.000", CultureInfo.InvariantCulture).Replace(".", decimalSeparator);
    }

    /// <summary>Metni tam <paramref name="width"/> sutuna doldurur: fazlasi kesilir, eksigi bosluk.</summary>
    public static string Fit(string? text, int width)
    {
        // A zero or negative width gives an empty string rather than throwing.
        if (width <= 0)
        {
            return string.Empty;
        }

        var value = text ?? string.Empty;
        // Cuts from the end: "TOPLAM" at width 4 gives "TOPL".
        return value.Length >= width ? value[..width] : value.PadRight(width);
    }

    /// <summary>Ortalanmis metin: sigmiyorsa kirpilir.</summary>
    public static string Center(string? text, int width)
    {
        if (width <= 0)
        {
            return string.Empty;
        }

        // The text is trimmed first. Odd spare space puts the extra space on the right, so "AB" at
        // width 5 gives one space, AB, then two spaces.
        var value = (text ?? string.Empty).Trim();
        if (value.Length >= width)
        {
            return value[..width];
        }

        var left = (width - value.Length) / 2;
        return new string(' ', left) + value + new string(' ', width - value.Length - left);
    }

    /// <summary>Bir satir: solda etiket/urun, saginda tutar. Tutar hep sagda; sigmiyorsa solu kirpilir.</summary>
    public static string LeftRight(string? left, string? right, int width)
    {
        if (width <= 0)
        {
            return string.Empty;
        }

        // The right side has priority. If it alone reaches the width, the left text is dropped and
        // the right side is cut from its end, so 12.345,50 at width 8 gives 12.345,5.
        var rightText = right ?? string.Empty;
        if (rightText.Length >= width)
        {
            return rightText[..width];
        }

        // One space is kept between the sides. At width 20 with a 9-character amount, maxLeft is
        // 10, so a 15-character name is cut to 10 characters and followed by one space and the
        // amount.
        const int gap = 1;
        var leftText = left ?? string.Empty;
        var maxLeft = width - rightText.Length - gap;
        if (maxLeft < 0)
        {
            maxLeft = 0;
        }

        if (leftText.Length > maxLeft)
        {
            leftText = leftText[..maxLeft];
        }

        return leftText + new string(' ', width - leftText.Length - rightText.Length) + rightText;
    }

    /// <summary>
    /// Tutari <paramref name="width"/> haneli LED'e sigdirir: rakam, nokta ve eksi
    /// disindaki karakterler atilir. Rakamlar sigmiyorsa ondalik kisim atilir;
    /// yine sigmiyorsa ekran 9 ile doldurulur.
    /// </summary>
    public static string FitNumeric(string amount, int width)
    {
        // Keeps only digits, '.' and '-', so commas, spaces and letters are removed.
        var digits = new StringBuilder(amount.Length);
        foreach (var ch in amount)
        {
            if (char.IsDigit(ch) || ch is '.' or '-')
            {
                digits.Append(ch);
            }
        }

        var value = digits.ToString();
        // Points and signs do not count toward the width, so 123456.78 has 8 digits and fits width
        // 8 unchanged.
        if (CountDigits(value) <= width)
        {
            return value;
        }

        var dot = value.IndexOf('.');
        if (dot >= 0)
        {
            value = value[..dot];
        }

        // For 1234567.89 at width 8, dropping the fraction leaves 7 digits, which fit. For
        // 123456789.00, the 9 remaining digits do not fit, so the result is 99999999.
        return CountDigits(value) <= width ? value : new string('9', width);
    }

    /// <summary>
    /// Counts only digit characters; '.' and '-' take no digit position.
    /// </summary>
    private static int CountDigits(string s)
    {
        var count = 0;
        foreach (var ch in s)
        {
            if (char.IsDigit(ch))
            {
                count++;
            }
        }

        return count;
    }
}
