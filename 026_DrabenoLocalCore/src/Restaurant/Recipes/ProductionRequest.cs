namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>Manual / auto production request.</summary>
public sealed record ProductionRequest(
    string   ClientRequestId,
    string   OutputProductId,
    long     OutputQty,
    string   Unit,
    string?  Note);

/// <summary>Result of a production.</summary>
public sealed record ProductionResultView(
    string                      ProductionId,
    long                        OutputQty,
    string                      OutputUnit,
    long                        TotalCostMinor,
    IReadOnlyList<RecipeItemView> Consumed);
