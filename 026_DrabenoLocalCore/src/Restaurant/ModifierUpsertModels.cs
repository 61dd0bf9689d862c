namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Create-or-update payload for a modifier group (owner/manager modifier-editor
/// `Gestionar modificadores` surface). A null on ANY field means "keep the stored value".
/// <c>StoreId</c> is NEVER a client property
/// here — it is authoritative from the route (<c>PUT /stores/{storeId}/…</c>). Mirrors
/// <c>CategoryUpsertInput</c> so the two surfaces behave identically.
/// </summary>
public sealed record ModifierGroupUpsertInput(
    string? Name,
    string? SelectionType,
    int? MinSelect,
    int? MaxSelect,
    bool? IsRequired,
    int? SortOrder,
    bool? IsActive,
    // Tier and IsGlobal are optional (null = keep stored) and default to null so existing
    // call sites that omit them compile unchanged.
    int? Tier = null,
    bool? IsGlobal = null);

/// <summary>
/// One modifier option plus its inline recipe effects, set wholesale on create and full
/// update (mirrors <c>VariantUpsertInput</c> + <c>RecipeLineInput</c>). A null
/// leaf field (and a null <see cref="RecipeEffects"/> collection)
/// means "keep stored". <see cref="PriceDeltaMinor"/> is an ABSOLUTE IVA-INCLUDED price in
/// minor units the cashier ADDS to the product's effective price when this modifier is
/// applied; 0 for every realistic option, with NO tax-basis change.
/// </summary>
public sealed record ModifierOptionUpsertInput(
    string? Name,
    long? PriceDeltaMinor,
    bool? IsDefault,
    int? SortOrder,
    bool? IsActive,
    IReadOnlyList<ModifierRecipeEffectInput>? RecipeEffects);

/// <summary>
/// One inline recipe-effect line for a modifier option (reuses the <c>RecipeLineInput</c>
/// shape: raw product id + whole quantity + unit token). ADJUSTS the parent
/// product's stock at sale finalize when this modifier is applied (no replacement).
/// </summary>
public sealed record ModifierRecipeEffectInput(
    string ComponentProductId,
    long Quantity,
    string Unit);

/// <summary>
/// Outcome of an upsert — the persisted modifier id + optimistic <c>RowVersion</c> + mode
/// (mirrors <c>VariantUpsertOutcome</c>).
/// </summary>
public sealed record ModifierUpsertOutcome(
    string Id,
    string GroupId,
    long RowVersion,
    bool Created);
