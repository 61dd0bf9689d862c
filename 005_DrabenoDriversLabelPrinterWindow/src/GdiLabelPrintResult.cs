/*
 * Carries a print outcome: success flag, error message and optional page geometry.
 */
namespace Drabeno.Drivers.LabelPrinter.WindowsDriver;

public sealed record GdiLabelPrintResult(bool Success, string ErrorMessage, GdiPageGeometry? Page = null);
