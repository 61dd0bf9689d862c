/*
 * Page size, hard X margin and centre shift in millimetres, plus an optional driver form name.
 */
namespace Drabeno.Drivers.LabelPrinter.WindowsDriver;

public sealed record GdiPageGeometry(
    float PageWidthMm,
    float PageHeightMm,
    float HardMarginXMm,
    float CenterShiftMm,
    string? DriverFormName = null);
