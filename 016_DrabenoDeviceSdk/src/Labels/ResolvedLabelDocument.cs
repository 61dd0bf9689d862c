/*
 * Holds a label's size in millimetres, its dpi, field values and resolved elements.
 */
namespace Drabeno.DeviceSdk.Labels;

public sealed record ResolvedLabelDocument(
    decimal WidthMm,
    decimal HeightMm,
    int Dpi,
    IReadOnlyDictionary<string, object?> Fields,
    IReadOnlyList<ResolvedLabelElement> Elements
);
