namespace Drabeno.Drivers.LabelPrinter.RawCommand;

/// <summary>
/// Minimal text/line/badge primitives a raw printer language supplies in its own native commands,
/// so that <see cref="RawDiscountRendering"/> can do the layout math once for every raw builder.
/// </summary>
internal interface IRawTextSink
{
    /// <summary>Estimated (width, height) in printer dots for <paramref name="text"/> at <paramref name="fontSizePt"/>.</summary>
    (int Width, int Height) Measure(string text, float fontSizePt);

    /// <summary>Text at the supplied top-left at the resolved point size.</summary>
    void Text(int x, int y, float fontSizePt, string text);

    /// <summary>A filled horizontal rule (used as the simulated discount strikethrough).</summary>
    void HorizontalLine(int x, int y, int width, int thickness);

    /// <summary>Dark padded badge rectangle with knocked-out (white on dark) text inside.</summary>
    void Badge(int x, int y, float fontSizePt, string text, int paddingDots);
}
