using Drabeno.Primitives;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Drabeno.RestaurantModule.Pos — satır tutarı hesaplayıcı.
///
/// Bir adisyon satırının ara toplam + KDV + genel toplam üçlüsü tek bir kaynakta
/// hesaplanır ki farklı ekranlar zamanla birbirinden ayrılıp tutarsızlık (örn. "ödemede
/// 1.000 TL gösterip 999,99 TL tahsil et") oluşturmasın. Yuvarlama kuralı: miktar çarpımı
/// <see cref="MoneyMath.MultiplyByQuantity"/>, KDV hesaplama <see cref="MoneyMath.MultiplyByRate"/> /
/// <see cref="MoneyMath.ExtractVatFromGross"/> ile aynı (<see cref="RoundingMode.HalfEven"/>).
///
/// Dönen tuple: (netto, kdv, toplam). "exclusive" modda (vergi eklenir) KDV netin
/// üstüne biner; "inclusive" modda (fiyatta dahil) KDV brüt tutardan ayrılır.
/// </summary>
public static class RestaurantLineMoney
{
    public static (MoneyMinor Ara, MoneyMinor Vat, MoneyMinor Toplam) Compute(
        MoneyMinor unitPrice, QuantityScaled quantity, VatRateBp vatRate, string taxMode)
    {
        var ara = MoneyMath.MultiplyByQuantity(unitPrice, quantity, RoundingMode.HalfEven);
        // Only the exact string "inclusive" selects tax-included pricing. Any other value,
        // including null or a different casing, falls through to tax-added mode.
        if (taxMode == "inclusive")
        {
            var kdv = MoneyMath.ExtractVatFromGross(ara, vatRate, RoundingMode.HalfEven);
            // The gross stays as the multiplied amount, and net is derived by subtraction. That
            // way net + VAT always equals the total, with no second rounding step.
            return (ara - kdv, kdv, ara);
        }

        // In tax-added mode VAT is rounded once on the net amount and then added, so the total is
        // net plus that rounded VAT.
        var vat = MoneyMath.MultiplyByRate(ara, vatRate, RoundingMode.HalfEven);
        return (ara, vat, ara + vat);
    }
}
