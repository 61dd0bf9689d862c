using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Wire;

/// <summary>
/// Pinned record for a single line-level modifier selection. <c>count</c>
/// serializes as a JSON integer.
/// </summary>
public sealed record SaleLineModifierV2Wire(
    [property: JsonPropertyName("optionId")] string OptionId,
    [property: JsonPropertyName("count")] int Count);
