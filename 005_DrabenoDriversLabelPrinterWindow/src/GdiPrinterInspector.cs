/*
 * Reads a Windows printer's default page setup through System.Drawing.Printing and turns it into a
 * millimetre-based record. Inspect first checks the platform and the name, then builds
 * PrinterSettings for the named printer. For a valid printer it converts paper size, hard margins
 * and printable area from hundredths of an inch to millimetres rounded to two places, and picks a
 * DPI via ResolveDpi. Every failure path returns the shared Unavailable instance, so callers check
 * IsValid instead of catching exceptions.
 */
using System.Drawing.Printing;

namespace Drabeno.Drivers.LabelPrinter.WindowsDriver;

/// <summary>
/// Queries the Windows spooler for a printer's default page geometry.
///
/// <para>Windows only — nutzt <see cref="System.Drawing.Printing.PrinterSettings"/> und
/// <see cref="PrinterSettings.IsValid"/>. Auf Nicht-Windows-Hosts, mit leerem Namen, bei ungültigem
/// Drucker oder bei Druckerfehlern liefert <see cref="Inspect"/> die statische
/// <see cref="GdiPrinterInspection.Unavailable"/> zurück.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class GdiPrinterInspector
{
    /// <summary>
    /// Spooler sizes come in hundredths of an inch, and 1/100 in equals 0.254 mm, so a paper width
    /// of 400 becomes 101.6 mm.
    /// </summary>
    private const double HundredthInchToMm = 0.254;

    public static GdiPrinterInspection Inspect(string windowsPrinterName)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(windowsPrinterName))
        {
            return GdiPrinterInspection.Unavailable;
        }

        try
        {
            PrinterSettings settings = new PrinterSettings { PrinterName = windowsPrinterName };
            // When IsValid is false, defaults are not read for a name that matched no usable
            // printer.
            if (!settings.IsValid)
            {
                return GdiPrinterInspection.Unavailable;
            }

            PageSettings page = settings.DefaultPageSettings;
            PaperSize paper = page.PaperSize;
            double widthMm = paper.Width * HundredthInchToMm;
            double heightMm = paper.Height * HundredthInchToMm;
            // This value may be null when neither the current setting nor the supported list gives
            // a positive horizontal resolution.
            int? dpi = ResolveDpi(page, settings);
            double marginXmm = page.HardMarginX * HundredthInchToMm;
            double marginYmm = page.HardMarginY * HundredthInchToMm;
            double printableWidthMm = page.PrintableArea.Width * HundredthInchToMm;
            double printableHeightMm = page.PrintableArea.Height * HundredthInchToMm;

            return new GdiPrinterInspection(
                IsValid: true,
                PaperSizeName: string.IsNullOrWhiteSpace(paper.PaperName) ? null : paper.PaperName,
                PaperWidthMm: Round(widthMm),
                PaperHeightMm: Round(heightMm),
                Dpi: dpi,
                Landscape: page.Landscape,
                HardMarginXmm: Round(marginXmm),
                HardMarginYmm: Round(marginYmm),
                PrintableWidthMm: Round(printableWidthMm),
                PrintableHeightMm: Round(printableHeightMm));
        }
        catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception)
        {
            // Only these two exception types map to Unavailable; any other exception propagates to
            // the caller.
            return GdiPrinterInspection.Unavailable;
        }
    }

    private static int? ResolveDpi(PageSettings page, PrinterSettings settings)
    {
        // Aktuell gewählte Auflösung zuerst; fehlt sie, wird die höchste unterstützte Auflösung genommen.
        int resolvedX = page.PrinterResolution.X;
        // Only a positive X counts as a real resolution; otherwise the supported list is scanned.
        if (resolvedX > 0)
        {
            return resolvedX;
        }

        int maxX = 0;
        foreach (PrinterResolution resolution in settings.PrinterResolutions)
        {
            if (resolution.X > maxX)
            {
                maxX = resolution.X;
            }
        }

        // For example, supported X values of 203 and 300 give 300, while an empty list gives null.
        return maxX > 0 ? maxX : null;
    }

    /// <summary>
    /// Math.Round with no mode rounds midpoints to even, so 2.345 mm may become 2.34.
    /// </summary>
    private static double Round(double mm) => Math.Round(mm, 2);
}

public sealed record GdiPrinterInspection(
    bool IsValid,
    string? PaperSizeName,
    double PaperWidthMm,
    double PaperHeightMm,
    int? Dpi,
    bool Landscape,
    double HardMarginXmm,
    double HardMarginYmm,
    double PrintableWidthMm,
    double PrintableHeightMm)
{
    /// <summary>
    /// Shared instance with zero sizes and null name and DPI; record value equality lets callers
    /// compare against it.
    /// </summary>
    public static readonly GdiPrinterInspection Unavailable = new(
        IsValid: false,
        PaperSizeName: null,
        PaperWidthMm: 0,
        PaperHeightMm: 0,
        Dpi: null,
        Landscape: false,
        HardMarginXmm: 0,
        HardMarginYmm: 0,
        PrintableWidthMm: 0,
        PrintableHeightMm: 0);
}
