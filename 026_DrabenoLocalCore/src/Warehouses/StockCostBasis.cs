/*
 * Chooses a unit cost for stock, taking the average cost when it is positive and the purchase
 * price otherwise, and values a scaled quantity at that cost.
 */
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Warehouses;

public static class StockCostBasis
{
    public static long UnitCost(long? avgUnitCost, long purchasePrice)
    {
        // An average cost of null, 0 or -5 with a purchase price of 1200 gives 1200, while an
        // average of 950 gives 950.
        return avgUnitCost is > 0 ? avgUnitCost.Value : purchasePrice;
    }

    /// <summary>
    /// Returns true exactly when UnitCost would return the purchase price.
    /// </summary>
    public static bool UsesFallback(long? avgUnitCost)
    {
        return avgUnitCost is null || avgUnitCost.Value <= 0;
    }

    public static long Value(long unitCost, long quantityScaled)
    {
        return MoneyMath.MultiplyByQuantity(new MoneyMinor(unitCost), new QuantityScaled(quantityScaled), RoundingMode.Nearest).Minor;
    }
}
