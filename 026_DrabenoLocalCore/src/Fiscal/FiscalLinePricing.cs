namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Satış kaleminin mali cihaza gönderilecek birim fiyatı. KDV hariç fiyatlı kalemlerde cihaz
/// <b>KDV dahil</b> birim fiyat ister; tutar kuruşa <b>yukarı</b> yuvarlanır.
/// </summary>
public static class FiscalLinePricing
{
    /// <summary>KDV hariç kalemde cihaza KDV dahil birim fiyat gider — 0/negatif fiyat ya da oran ham kalır.</summary>
    public static long DeviceUnitPrice(long unitPrice, long vatRateBp, string taxMode)
    {
        // Inclusive mode, zero or negative rates, and zero or negative prices pass unchanged, so
        // the rounding below only ever sees positive values.
        if (!IsExclusive(taxMode) || vatRateBp <= 0 || unitPrice <= 0)
        {
            return unitPrice;
        }

        // vatRateBp is in basis points (10_000 = 100%). checked throws OverflowException instead
        // of wrapping.
        long gross = checked(unitPrice * (10_000 + vatRateBp));
        // Adding 9_999 before dividing rounds up. For 999 at 1800 bp: 999 × 11,800 = 11,788,200,
        // and (11,788,200 + 9,999) / 10,000 = 1179 rather than 1178.82.
        return (gross + 9_999) / 10_000;
    }

    public static bool IsExclusive(string taxMode) => string.Equals(taxMode, "exclusive", StringComparison.Ordinal);
}
