using System;
using System.Collections.Generic;
using System.Linq;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Pure recipe consumption/costing engine (no DB, no IO). Deterministic: same inputs → same
/// outputs. Case B = recipe-driven consumption (the product the cashier bills is NOT the stock
/// unit; ingredients are).
///
/// Quantities: QuantityScaled (3dp) for ingredient/sold measures (kg, L, minutes…), PieceScaled
/// (integer pieces) for the sale. All unit conversion goes through <see cref="UnitConversion"/>.
/// Cost: per-component effective cost = ingredient purchase price (unit cost). Effective unit cost
/// incl. yield/waste/loss is modelled on the RECIPE for margin purposes, not applied to the raw
/// ingredient stock price (which would double-count the market equivalent of the waste).
/// </summary>
public sealed record RecipeResolution(
    IReadOnlyList<ResolvedComponent> Components,
    long TotalCostMinor,
    IReadOnlyList<string> Warnings);

/// <summary>A modifier option's recipe effect on stock, expressed in the parent stock product's components.</summary>
public sealed record ModifierRecipeEffect(
    string ComponentProductId,
    long QuantityScaled,       // signed delta, ingredient measure (extra +, less −)
    string Unit,               // ingredient measure unit (g/kg/ml/l/piece)
    int SelectionCount);       // pieces of the SAME option selected on the line (cost = qty × count)

/// <summary>A selected modifier option on a sold line (server-side input; client sends optionId+qty only).</summary>
public sealed record SelectedModifierLine(string OptionId, int Count);

/// <summary>Recipe-level invariant violation (typed business error).</summary>
public sealed class RecipeConversionException : Exception
{
    public string Code { get; }

    public RecipeConversionException(string message, string code) : base(message) => Code = code;
}

public sealed class RecipeCycleException : Exception
{
    public RecipeCycleException(string message) : base(message) { }
}

public sealed class RecipeConsumptionEngine
{
    private readonly IReadOnlyDictionary<string, StockItemInfo> _stock;   // keyed by stock product_id (case-sensitive ordinal)

    public RecipeConsumptionEngine(IReadOnlyDictionary<string, StockItemInfo> stockByProduct) => _stock = stockByProduct;

    /// <summary>Resolve consumption for a sold quantity of a recipe-owning product.</summary>
    public RecipeResolution ResolveForSale(RecipeHeader header, IReadOnlyList<RecipeItem> items, string soldUnit, long soldQtyScaled)
    {
        var warnings = new List<string>();
        // Ordinal keys mean product ids that differ only in case stay separate components.
        var merged = new Dictionary<string, ResolvedComponent>(StringComparer.Ordinal);
        // Bridges are defined on the ingredient (stock item), not on the recipe header — look up via stock.
        var yieldBridges = _stock.TryGetValue(header.ProductId, out var headerItem)
            ? headerItem.Bridges : Array.Empty<UnitBridge>();

        // The sold quantity is expressed in the recipe's yield unit through bridges defined on the
        // recipe product's stock item. When no conversion exists, 1:1 is assumed and a warning is
        // added.
        var yieldQty = UnitConversion.TryConvert(soldQtyScaled, soldUnit, header.YieldUnit, yieldBridges);
        if (yieldQty is null)
        {
            warnings.Add($"'{header.Name}' satış birimi ({soldUnit}) → verim birimi ({header.YieldUnit}) dönüşümü tanımlı değil; 1:1 varsayıldı.");
            yieldQty = soldQtyScaled;
        }
        // An invalid yield returns only this warning, and no consumption is applied.
        if (header.YieldQty <= 0)
            return new RecipeResolution(Array.Empty<ResolvedComponent>(), 0,
                new[] { $"'{header.Name}' reçetesinin verim miktarı geçersiz; tüketim uygulanmadı." });

        long totalCost = 0;
        foreach (var item in items)
        {
            if (!_stock.TryGetValue(item.ComponentProductId, out var comp))
            {
                warnings.Add($"Malzeme bulunamadı (id={item.ComponentProductId}); atlandı.");
                continue;
            }
            var (consQty, unitCost, compCost, ok) =
                ComputeItem(item, comp, yieldQty.Value, header.YieldQty, header.PrepLossBp, header.CookLossBp);
            if (!ok)
            {
                warnings.Add($"'{comp.Name}' için reçete birim dönüşümü tanımsız ({item.Unit}→{comp.Unit}); atlandı.");
                continue;
            }
            // Lines that round to zero consumption are left out of the result and the total.
            if (consQty <= 0) continue;
            totalCost += compCost;
            // The same ingredient on several recipe lines is merged into one component, with its
            // quantity and cost summed.
            if (merged.TryGetValue(item.ComponentProductId, out var existing))
                merged[item.ComponentProductId] = existing with { BaseQtyScaled = existing.BaseQtyScaled + consQty, CostMinor = existing.CostMinor + compCost };
            else
                merged[item.ComponentProductId] = new ResolvedComponent(item.ComponentProductId, comp.Name, consQty,
                    comp.Unit, comp.PurchasePrice, compCost);
        }

        return new RecipeResolution(merged.Values.ToList(), totalCost, warnings);
    }

    /// <summary>
    /// Per-component consumption + cost for ONE recipe line. Item-level waste folds into consQty
    /// ONLY (waste is a CONSUMPTION adjustment — it must NOT also scale the cost, or the
    /// wasted share would be double-counted). Intentional resulting semantics (documented, not a
    /// bug): <c>line cost = purchasePrice × consumedQty</c>, and
    /// <c>effectiveUnitCost = lineCost / yield(minor)</c> answers "what did the GOOD product cost
    /// per unit, with waste folded into consumption" — NOT a fictitious above-market per-kg price
    /// for that ingredient. Do not "fix" this by multiplying unitCost by the waste factor again.
    /// </summary>
    public static (long ConsQty, long UnitCostMinor, long CompCost, bool Ok) ComputeItem(
        RecipeItem item, StockItemInfo comp, long soldInYield, long yieldQty, int prepLossBp = 0,
        int cookLossBp = 0)
    {
        var convQty = UnitConversion.TryConvert(item.Quantity, item.Unit, comp.Unit, comp.Bridges);
        if (convQty is null)
            return (0, comp.PurchasePrice, 0, false);   // caller surfaces the warning with context
        long consQty = convQty.Value;
        if (item.WasteBp > 0)
            consQty = MoneyMath.DivideRounded(consQty * (10_000 + item.WasteBp), 10_000, RoundingMode.HalfAwayFromZero);   // item waste
        if (prepLossBp > 0)
            consQty = MoneyMath.DivideRounded(consQty * 10_000, 10_000 - prepLossBp, RoundingMode.HalfAwayFromZero);       // recipe prep loss
        if (cookLossBp > 0)
            consQty = MoneyMath.DivideRounded(consQty * 10_000, 10_000 - cookLossBp, RoundingMode.HalfAwayFromZero);       // recipe cook loss
        // This scales the batch to the sold amount. Both values are 3dp, so the scale cancels.
        // Example: a yield of 4 portions (4000) and 1 sold (1000) consumes a quarter of consQty.
        long consumed = yieldQty > 0 ? MoneyMath.DivideRounded(consQty * soldInYield, yieldQty, RoundingMode.HalfAwayFromZero) : 0;
        // Any fractional minor unit of cost rounds away from zero, never down.
        long cost = MoneyMath.MultiplyByQuantity(new MoneyMinor(comp.PurchasePrice), new QuantityScaled(consumed),
            RoundingMode.AwayFromZero).Minor;
        return (consumed, comp.PurchasePrice, cost, true);
    }

    /// <summary>Add modifier options' recipe effects, scaled by qty sold (ingredient-measure delta × line qty).</summary>
    public RecipeResolution ApplyModifierEffects(RecipeResolution baseResolution,
        IReadOnlyList<ModifierRecipeEffect> effects, long soldQtyScaled)
    {
        // With no effects, the same base resolution instance is returned unchanged.
        if (effects.Count == 0) return baseResolution;
        var warnings = new List<string>(baseResolution.Warnings);
        var merged = new Dictionary<string, long>(StringComparer.Ordinal);      // productId → qty
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // The map is seeded with the base quantities so that modifier deltas adjust them instead
        // of forming separate entries.
        foreach (var c in baseResolution.Components) { merged[c.ComponentProductId] = c.BaseQtyScaled; names[c.ComponentProductId] = c.ComponentName; }

        foreach (var e in effects)
        {
            if (!_stock.TryGetValue(e.ComponentProductId, out var comp))
            { warnings.Add($"Modifiye malzemesi bulunamadı (id={e.ComponentProductId}); atlandı."); continue; }
            // The magnitude is converted and the sign is put back afterwards, so "extra" and
            // "less" use the same conversion.
            var deltaAbs = Math.Abs(e.QuantityScaled);
            var converted = UnitConversion.TryConvert(deltaAbs, e.Unit, comp.Unit, comp.Bridges);
            if (converted is null)
            { warnings.Add($"'{comp.Name}' için modifiye birim dönüşümü tanımsız ({e.Unit}→{comp.Unit}); etki atlandı."); continue; }
            var signed = e.QuantityScaled < 0 ? -converted.Value : converted.Value;
            // soldQtyScaled carries 3dp, so dividing by 1000 removes that scale. Example: +50 g
            // with 2 sold (2000) gives +100 g.
            var scaled = MoneyMath.DivideRounded(signed * soldQtyScaled, 1000, RoundingMode.HalfAwayFromZero);
            // each option's effect is scaled by the pieces selected of that option.
            var applied = scaled * Math.Max(1, e.SelectionCount);
            var cur = merged.TryGetValue(e.ComponentProductId, out var existing) ? existing : 0;
            merged[e.ComponentProductId] = cur + applied;
            // TryAdd keeps the name already taken from the base resolution.
            names.TryAdd(e.ComponentProductId, comp.Name);
        }

        // Costs are recomputed from the merged quantities. The base CostMinor values are not
        // reused, so the base and delta quantities are priced together.
        long totalCost = 0;
        var list = new List<ResolvedComponent>(merged.Count);
        foreach (var (pid, qtyBase) in merged)
        {
            // A "less" effect larger than the recipe amount nets to zero, and the component is
            // dropped rather than going negative.
            var q = Math.Max(0, qtyBase);
            if (q <= 0) continue;
            var comp = _stock[pid];
            var cost = MoneyMath.MultiplyByQuantity(new MoneyMinor(comp.PurchasePrice), new QuantityScaled(q), RoundingMode.AwayFromZero).Minor;
            totalCost += cost;
            list.Add(new ResolvedComponent(pid, names[pid], q, comp.Unit, comp.PurchasePrice, cost));
        }
        return new RecipeResolution(list, totalCost, warnings);
    }
}

/// <summary>Recipe engine settings DTO.</summary>
public sealed record RecipeSettingsDto(
    bool RecipeEnabled,
    string? DefaultWarehouseId,
    int TargetFoodCostBp,
    bool AllowNegativeStock,
    string DeductionTiming,          // 'sale' | 'prepared'
    string CancelPreparedPolicy,     // 'waste' | 'reverse'
    bool AdvancedCostEnabled,        // Optional POS-cost
    string? CancelPreparedMode = null,      // 'no_return' | 'remaining_only' | 'full_return'
    int? CancelWasteAfterMinutes = null);
