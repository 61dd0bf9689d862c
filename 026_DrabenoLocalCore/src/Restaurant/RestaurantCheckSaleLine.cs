/*
 * Prepares a sale line from a check line. It sets VAT-inclusive pricing from the tax mode, and
 * online placeholders also get a name, VAT rate and external reference.
 */
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Restaurant;

public static class RestaurantCheckSaleLine
{
    public static CreateSaleLine FromCheckLine(CreateSaleLine line, string taxMode, bool isOnlinePlaceholder,
        string productName, long vatRateBp, string externalItemRef)
    {
        // Only the exact string "inclusive" sets PriceIncludesVat to true.
        line = line with { PriceIncludesVat = taxMode == "inclusive" };

        if (!isOnlinePlaceholder)
            return line;

        return line with
        {
            NameOverride = productName,
            VatRateOverride = new VatRateBp((int)vatRateBp)!,
            ExternalItemRef = externalItemRef,
        };
    }
}
