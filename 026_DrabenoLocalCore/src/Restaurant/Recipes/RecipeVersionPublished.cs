namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Emitted when a new <see cref="RecipeVersion"/> lands. Carries the full snapshot identity + cost + schedule
/// flag so downstream subscribers can react without loading the recipe body.
/// </summary>
public sealed record RecipeVersionPublished(
    string RecipeId,
    string ProductId,
    string VersionId,
    int Version,
    long RowVersion,
    long CostSnapshotMinor,
    bool Scheduled,
    DateTimeOffset EffectiveFrom,
    int ItemCount);
