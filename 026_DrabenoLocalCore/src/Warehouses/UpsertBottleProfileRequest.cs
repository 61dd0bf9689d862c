/*
 * Carries the same four measurement fields as BottleProfile but no ProductId; the three nullable
 * fields may be null.
 */
namespace Drabeno.LocalCore.Warehouses;

public sealed record UpsertBottleProfileRequest(
    int VolumeMl,
    int? FullWeightG,
    int? EmptyWeightG,
    int? ServingMl);
