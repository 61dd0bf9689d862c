using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Fatura-öncesi fiyatı (KDV hariç matrah) GÖSTERİME çevirir: KDV-Hariç üründe KDV
/// eklenir ve brüt fiyat döner. KDV-Hariç olmayan ürünlerde ya da fiyat sıfır/negatifse
/// dönüşüm yapılmaz: saklanan fiyat olduğu gibi döner.
///
/// Dönüşüm aynen <see cref="PricingEngine"/> çekirdeğinden geçer (fiyat × (1 + KDV)) —
/// yuvarlama satıştaki KDV hesabıyla tek yerden türer.
/// </summary>
public static class CustomerFacingPrice
{
    public static long ForOneUnit(long storedPrice, long vatRateBp, string taxMode)
    {
        // The comparison is ordinal and case-sensitive, so "Exclusive", null, zero and negative
        // prices all come back unchanged.
        if (!string.Equals(taxMode, "exclusive", StringComparison.Ordinal) || storedPrice <= 0)
            return storedPrice;
        var product = new ProductRow(
            id: "customer-facing", name: string.Empty, unit: "ADET",
            sale_price: storedPrice, vat_rate_bp: vatRateBp, tax_mode: "exclusive", is_active: 1,
            effective_price: storedPrice, category_name: null);
        var line = new CreateSaleLine(
            ProductId: "customer-facing", Quantity: new QuantityScaled(1000),
            UnitPriceOverride: null, DiscountAmount: MoneyMinor.Zero, SourceBarcode: null);
        var computed = PricingEngine.Calculate(
            new[] { line },
            new Dictionary<string, ProductRow>(StringComparer.Ordinal) { ["customer-facing"] = product },
            MoneyMinor.Zero);
        // With one line and no cart discount, the grand total is the VAT-inclusive unit price,
        // rounded the same way as in sales.
        return computed.GrandTotal.Minor;
    }
}
