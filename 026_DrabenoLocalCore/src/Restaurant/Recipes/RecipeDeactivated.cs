namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Emitted when a recipe is archived. AlreadyInactive indicates the call was idempotent (no row mutation)
/// — the subscriber can still see the event for replay-safe fan-out, but should suppress side effects
/// keyed off a real archive transition.
/// </summary>
public sealed record RecipeDeactivated(
    string RecipeId,
    string ProductId,
    long RowVersion,
    bool AlreadyInactive);
