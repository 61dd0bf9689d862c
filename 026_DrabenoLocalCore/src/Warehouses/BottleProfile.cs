/*
 * Positional record with value equality: a product id, a required volume, and three nullable
 * integer measures.
 */
namespace Drabeno.LocalCore.Warehouses;

public sealed record BottleProfile(
    string ProductId,
    int VolumeMl,
    int? FullWeightG,
    int? EmptyWeightG,
    int? ServingMl);
