/*
 * Immutable request records carrying modifier groups and their options, group assignments for
 * products and categories, a product modifier mode, and recipe effects; they only hold values and
 * do no validation.
 */
namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Id is the only nullable field here.
/// </summary>
public sealed record UpsertModifierOptionInput(
    string? Id,
    string Name,
    long PriceDelta,
    bool IsDefault,
    int SortOrder,
    bool IsActive);

/// <summary>
/// Tier and IsGlobal are optional trailing parameters, so callers that omit them get tier 2 and a
/// non-global group.
/// </summary>
public sealed record UpsertModifierGroupRequest(
    string Name,
    string SelectionType,
    int MinSelection,
    int? MaxSelection,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<UpsertModifierOptionInput> Options,
    int Tier = 2,
    bool IsGlobal = false);

public sealed record SetProductModifierGroupsRequest(IReadOnlyList<string> GroupIds);

public sealed record SetProductModifierModeRequest(string Mode);

public sealed record SetCategoryModifierGroupsRequest(IReadOnlyList<string> GroupIds);

public sealed record UpsertModifierRecipeEffectInput(
    string ComponentProductId,
    long Quantity,
    string Unit);

public sealed record SetModifierRecipeEffectsRequest(
    IReadOnlyList<UpsertModifierRecipeEffectInput> Effects);
