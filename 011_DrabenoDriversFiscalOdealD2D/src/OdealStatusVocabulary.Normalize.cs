using System.Globalization;
using System.Text;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

public sealed partial record OdealStatusVocabulary
{
    /// <summary>
    /// Durum kelimesinin karşılaştırma biçimi: boşluklar kırpılır, Türkçe harfler ASCII'ye indirilir,
    /// büyük harfe çevrilir, boşluk ve tire alt çizgi olur ("Ödendi" → "ODENDI", "payment-failed" → "PAYMENT_FAILED").
    /// </summary>
    internal static string Normalize(string? value)
    {
        var sb = new StringBuilder();
        foreach (var c in (value ?? string.Empty).Trim().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c is ' ' or '-' ? '_' : char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }
}
