/*
 * Computes per-line and whole-sale money figures in minor units. Each line gets its unit price
 * times quantity, minus a line discount capped at that amount. VAT is then either taken out of the
 * gross ("inclusive") or added on top. A positive document discount is capped at the pre-discount
 * grand total and spread over the lines by their LineTotal. Each line's net and VAT are then
 * rebuilt from its reduced total, and the sale totals are sums over the final lines.
 */
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Pure sale calculation.
/// The document discount is proportionally distributed using the cent-exact allocator
/// so sum(distributed) == document discount exactly.
/// </summary>
public static class PricingEngine
{
    public static ComputedSale Calculate(
        IReadOnlyList<CreateSaleLine> saleLines,
        IReadOnlyDictionary<string, ProductRow> products,
        MoneyMinor totalDiscount)
    {
        var computed = new List<ComputedLine>(saleLines.Count);

        foreach (var line in saleLines)
        {
            // The caller must supply a product row for every ProductId; there is no fallback here.
            var product = products[line.ProductId];

            // Zero and negative quantities are both rejected, so every computed line has a
            // positive quantity.
            if (line.Quantity.Scaled <= 0)
                throw new SaleValidationException("Satır miktarı sıfırdan büyük olmalıdır.", "INVALID_QUANTITY");

            var unitPrice = line.UnitPriceOverride ?? new MoneyMinor(product.effective_price);
            var vatRate = line.VatRateOverride ?? new VatRateBp((int)product.vat_rate_bp);
            // An explicit PriceIncludesVat wins: true maps to "inclusive" and false to
            // "exclusive"; null keeps the product's tax_mode. Any tax_mode other than "inclusive"
            // takes the exclusive branch below.
            var taxMode = line.PriceIncludesVat is { } overrideMode
                ? (overrideMode ? "inclusive" : "exclusive")
                : product.tax_mode;
            var unit = product.unit;

            var raw = MoneyMath.MultiplyByQuantity(unitPrice, line.Quantity);
            // The discount is capped so the discounted amount never goes negative: raw 500 with
            // discount 700 gives lineDiscount 500 and afterDiscount 0.
            var lineDiscount = line.DiscountAmount > raw ? raw : line.DiscountAmount;
            var afterDiscount = raw - lineDiscount;

            MoneyMinor net, vat, total;
            // For inclusive lines the total stays the discounted gross; for exclusive lines the
            // total grows by the computed VAT.
            if (taxMode == "inclusive")
            {
                var extracted = MoneyMath.ExtractVatFromGross(afterDiscount, vatRate);
                net = afterDiscount - extracted;
                vat = extracted;
                total = afterDiscount;
            }
            else
            {
                var exclusiveVat = MoneyMath.MultiplyByRate(afterDiscount, vatRate);
                net = afterDiscount;
                vat = exclusiveVat;
                total = afterDiscount + exclusiveVat;
            }

            computed.Add(new ComputedLine(
                product.id,
                line.NameOverride ?? product.name,
                line.Quantity,
                unit,
                unitPrice,
                vatRate,
                taxMode,
                lineDiscount,
                net,
                vat,
                total,
                line.SourceBarcode,
                product.category_name,
                product.category_id));
        }

        if (totalDiscount.Minor > 0)
        {
            // The document discount works on LineTotal, which already includes VAT for exclusive
            // lines, not on net.
            var preDiscountTotal = computed.Aggregate(MoneyMinor.Zero, (a, l) => a + l.LineTotal);
            // Example: a document discount of 1500 against line totals summing to 1200 is cut to
            // 1200, leaving a grand total of zero.
            var boundedDiscount = totalDiscount > preDiscountTotal ? preDiscountTotal : totalDiscount;
            // The weights follow the order of computed, so distributions[i] belongs to
            // computed[i].
            var distributions = MoneyMath.Allocate(boundedDiscount, computed.Select(l => l.LineTotal.Minor).ToList());

            for (var i = 0; i < computed.Count; i++)
            {
                var l = computed[i];
                var newLineTotal = l.LineTotal - distributions[i];
                MoneyMinor newNet, newVat;
                if (l.TaxMode == "inclusive")
                {
                    var extracted = MoneyMath.ExtractVatFromGross(newLineTotal, l.VatRate);
                    newVat = extracted;
                    newNet = newLineTotal - extracted;
                }
                else
                {
                    // After the document discount, exclusive lines take their net back from the
                    // new gross, and VAT is the remainder. For both modes, net plus VAT therefore
                    // equals newLineTotal exactly.
                    newNet = MoneyMath.NetFromGross(newLineTotal, l.VatRate);
                    newVat = newLineTotal - newNet;
                }

                // DiscountAmount adds the line's share of the document discount to its own line
                // discount; fields not listed keep their first-pass values.
                computed[i] = l with
                {
                    DiscountAmount = l.DiscountAmount + distributions[i],
                    LineTotal = newLineTotal,
                    LineNet = newNet,
                    VatAmount = newVat,
                };
            }
        }

        // With no positive document discount, these sums come straight from the first-pass lines.
        var net2 = computed.Aggregate(MoneyMinor.Zero, (a, l) => a + l.LineNet);
        var vatTotal = computed.Aggregate(MoneyMinor.Zero, (a, l) => a + l.VatAmount);
        var discountTotal = computed.Aggregate(MoneyMinor.Zero, (a, l) => a + l.DiscountAmount);
        var grand = computed.Aggregate(MoneyMinor.Zero, (a, l) => a + l.LineTotal);

        return new ComputedSale(computed, net2, vatTotal, discountTotal, grand);
    }
}
