namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Waste / spoilage / manual correction request, with a <see cref="ReasonCode"/>.
/// </summary>
public sealed record WasteRequest(
    string   ClientRequestId,
    string   ProductId,
    long     Quantity,
    string   Unit,
    string   ReasonCode,
    string?  Note);
