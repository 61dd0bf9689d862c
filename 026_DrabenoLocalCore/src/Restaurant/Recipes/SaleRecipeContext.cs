/*
 * Holds the recipe data for one sale and answers stock consumption for each sold product. A
 * product's active recipe, if it has one, is resolved by the shared RecipeConsumptionEngine. The
 * same engine then layers the effects of the chosen modifier options on top.
 */
namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Bir satış fişinin reçete bağlamı: fişteki ürünlerin aktif reçeteleri, bileşen stok bilgisi ve
/// seçilen opsiyonların reçete etkileri (RecipeService.BuildSaleContextAsync kurar).
/// </summary>
public sealed class SaleRecipeContext
{
    /// <summary>
    /// A context with no recipes, no stock data and no option effects, so HasRecipe is always false
    /// and RecipeVersion is always null on it.
    /// </summary>
    public static readonly SaleRecipeContext Empty = new(
        new RecipeConsumptionEngine(new Dictionary<string, StockItemInfo>(StringComparer.Ordinal)),
        new Dictionary<string, (RecipeHeader Header, List<RecipeItem> Items)>(StringComparer.Ordinal),
        new Dictionary<string, List<ModifierRecipeEffect>>(StringComparer.Ordinal));

    private readonly RecipeConsumptionEngine _engine;
    private readonly Dictionary<string, (RecipeHeader Header, List<RecipeItem> Items)> _recipes;
    private readonly Dictionary<string, List<ModifierRecipeEffect>> _effectsByOption;

    public SaleRecipeContext(
        RecipeConsumptionEngine engine,
        Dictionary<string, (RecipeHeader Header, List<RecipeItem> Items)> recipes,
        Dictionary<string, List<ModifierRecipeEffect>> effectsByOption)
    {
        _engine = engine;
        _recipes = recipes;
        _effectsByOption = effectsByOption;
    }

    public bool HasRecipe(string productId) => _recipes.ContainsKey(productId);

    public int? RecipeVersion(string productId) =>
        _recipes.TryGetValue(productId, out var r) ? r.Header.Version : null;

    /// <summary>
    /// Reçeteli ürünün tüketimi, üstüne seçilen opsiyonların etkileri; reçetesiz üründe yalnız
    /// opsiyon etkileri döner.
    /// </summary>
    public RecipeResolution Resolve(string productId, string soldUnit, long soldQtyScaled,
        IReadOnlyList<SelectedModifierLine>? modifiers = null)
    {
        // Without a recipe, the base is an empty resolution with 0 in its numeric field, so only
        // the modifier effects remain.
        var baseResolution = _recipes.TryGetValue(productId, out var r)
            ? _engine.ResolveForSale(r.Header, r.Items, soldUnit, soldQtyScaled)
            : new RecipeResolution(Array.Empty<ResolvedComponent>(), 0, Array.Empty<string>());
        // Options with no recorded effects are skipped. Each effect of a chosen option is copied
        // with SelectionCount set to how many times the option was picked; for example, an option
        // chosen twice carries SelectionCount 2 on every one of its effects.
        var effects = (modifiers ?? Array.Empty<SelectedModifierLine>())
            .Where(m => _effectsByOption.ContainsKey(m.OptionId))
            .SelectMany(m => _effectsByOption[m.OptionId].Select(e => e with { SelectionCount = m.Count }))
            .ToList();
        return _engine.ApplyModifierEffects(baseResolution, effects, soldQtyScaled);
    }
}
