namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>Yeni reçete sürümü; EffectiveAt boşsa hemen, ileri tarihse zamanlanmış yayınlanır.</summary>
public sealed record PublishRecipeVersionRequest(
    string? Name, long? YieldQty, string? YieldUnit,
    int? PortionCount, int? PrepLossBp, int? CookLossBp,
    string? Notes, IReadOnlyList<RecipeItemInput>? Items, DateTimeOffset? EffectiveAt);

/// <summary>İptal edilen satırın fire kaydı girdisi (LineId hareket kimliğini türetir).</summary>
public sealed record CancelWasteLine(
    string ProductId, string Unit, long QuantityScaled, string LineId,
    IReadOnlyList<SelectedModifierLine>? Modifiers);

/// <summary>Reçete iş kuralı ihlali (typed business error).</summary>
public sealed class RecipeValidationException : Exception
{
    public string Code { get; }

    public RecipeValidationException(string message, string code) : base(message) => Code = code;
}
