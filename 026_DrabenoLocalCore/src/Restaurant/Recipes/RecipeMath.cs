using Drabeno.Primitives;

namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Cost / food-cost-% / margin math in basis points: every number is an integer minor-unit or
/// bp value, and division goes through <see cref="MoneyMath.DivideRounded"/>.
/// </summary>
public sealed record RecipeCostSummary(
    long RecipeCostMinor,
    long SalePriceMinor,
    long MarginMinor,
    int  FoodCostBp,
    int  GrossMarginBp);

public static class RecipeCostCalculator
{
    /// <summary>
    /// food_cost_bp = recipe_cost / sale_price * 10000 (0 when no price);
    /// margin       = sale_price - recipe_cost.
    /// </summary>
    public static RecipeCostSummary Summarize(long recipeCostMinor, long salePriceMinor)
    {
        // Margin goes negative when cost exceeds price, and so does grossMarginBp. Example: cost
        // 350 and price 1000 give margin 650, food cost 3500 bp and gross margin 6500 bp.
        var margin = salePriceMinor - recipeCostMinor;
        var foodCostBp = salePriceMinor > 0
            ? (int)MoneyMath.DivideRounded(recipeCostMinor * 10000, salePriceMinor, RoundingMode.HalfAwayFromZero)
            : 0;
        var grossMarginBp = salePriceMinor > 0
            ? (int)MoneyMath.DivideRounded(margin * 10000, salePriceMinor, RoundingMode.HalfAwayFromZero)
            : 0;
        return new RecipeCostSummary(recipeCostMinor, salePriceMinor, margin, foodCostBp, grossMarginBp);
    }

    /// <summary>
    /// Suggested sale price for a target food-cost % (bp):
    /// sale_price = recipe_cost / (target_food_cost_bp / 10000) = recipe_cost * 10000 / target_bp.
    /// Returns 0 when the target is not positive.
    /// </summary>
    public static long SuggestedPriceMinor(long recipeCostMinor, int targetFoodCostBp)
    {
        // A zero or negative target would divide by zero or flip the sign, so no price is
        // suggested.
        if (targetFoodCostBp <= 0) return 0;
        // Example: cost 300 at a 2500 bp target gives 3000000 / 2500 = 1200.
        return MoneyMath.DivideRounded(recipeCostMinor * 10000, targetFoodCostBp, RoundingMode.HalfAwayFromZero);
    }
}
