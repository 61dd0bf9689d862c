namespace Drabeno.Drivers.LabelPrinter.WindowsDriver;

public static class LabelPageCentering
{
    public const float ToleranceMm = 0.5f;

    /// <summary>
    /// Horizontal X shift that centres the label on a wider page, reduced by the driver's own hard
    /// X margin (the driver already offsets its raster by it). Zero when the page is no wider than
    /// the label within tolerance; never negative.
    /// </summary>
    public static float ShiftMm(float pageWidthMm, float hardMarginXMm, float labelWidthMm)
    {
        if (pageWidthMm <= labelWidthMm + ToleranceMm)
            return 0;
        // e.g. page 104 mm, label 50 mm, margin 3 mm: (104-50)/2-3 = 24 mm; a negative margin
        // counts as zero.
        return Math.Max(0, (pageWidthMm - labelWidthMm) / 2 - Math.Max(0, hardMarginXMm));
    }
}
