/*
 * Carries thermal-print lines together with the character width they are laid out for.
 */
using Drabeno.LocalCore.Features.Reports.Unified;

namespace Drabeno.LocalCore.Features.Reports.QuickSummary;

public sealed record QuickSummaryThermal(
    int WidthChars,
    IReadOnlyList<ThermalLine> Lines
);
