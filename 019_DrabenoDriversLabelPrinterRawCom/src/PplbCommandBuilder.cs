/*
 * Produces PPLB command bytes in Windows-1254 from a resolved label document. Build writes N,
 * label width, height with gap, optional speed and density, and ZT. It then appends each visible
 * element, lowest zIndex first, through AppendElement, and finishes with the copy count.
 * AppendElement maps each element's millimetre geometry to dots and writes one text, barcode, line
 * or box command. Discounted prices go through RawDiscountRendering and the nested Sink, which
 * share the same StringBuilder, so commands reach the printer in append order.
 */
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Labels;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.Drivers.LabelPrinter.RawCommand;

/// <summary>
/// PPLB ham komut üretici.
/// </summary>
public sealed class PplbCommandBuilder : ILabelCommandBuilder
{
    /// <summary>
    /// Dimensions are converted at options.Dpi. With SensorType "CONTINUOUS" the gap is 0,
    /// otherwise it is GapMm in dots.
    /// </summary>
    public byte[] Build(ResolvedLabelDocument document, RawCommandPrinterOptions options)
    {
        var sb = new StringBuilder();
        var widthDots = LabelMeasurements.MmToDots((double)document.WidthMm, options.Dpi);
        var heightDots = LabelMeasurements.MmToDots((double)document.HeightMm, options.Dpi);
        var gapDots = options.SensorType == "CONTINUOUS" ? 0 : LabelMeasurements.MmToDots((double)options.GapMm, options.Dpi);

        // N opens the stream before any setup line.
        AppendLine(sb, "N");
        AppendLine(sb, $"q{widthDots}");
        AppendLine(sb, $"Q{heightDots},{gapDots}");
        if (options.PrintSpeed is { } speed) AppendLine(sb, $"S{speed}");
        // Density is clamped, for example 16 becomes D15.
        if (options.PrintDensity is { } density) AppendLine(sb, $"D{Math.Clamp(density, 0, 15)}");
        // ZT closes the setup, coming after optional speed and density and before the elements.
        AppendLine(sb, "ZT");

        // The stable sort keeps the document order of ties, so those print in listed order.
        foreach (var element in document.Elements.OrderBy(GetZIndex))
        {
            if (!element.Visible) continue;
            // Hidden elements are skipped here but still passed in the full list for discount
            // resolution.
            AppendElement(sb, element, document.Fields, options.Dpi, document.Elements);
        }

        // Out-of-range copies are clamped, for example -1 prints one copy.
        AppendLine(sb, $"P{Math.Clamp(options.Copies, 1, 999)}");
        // Characters missing from code page 1254 are replaced by '?'.
        return RawCommandEncoding.Cp1254().GetBytes(sb.ToString());
    }

    /// <summary>
    /// Converts the element's JSON millimetre box to dots. Types not covered by the switch emit
    /// nothing.
    /// </summary>
    private static void AppendElement(StringBuilder sb, ResolvedLabelElement element, IReadOnlyDictionary<string, object?> fields, int dpi, IReadOnlyList<ResolvedLabelElement> allElements)
    {
        var json = element.Element;
        var x = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(json, "x"), dpi);
        var y = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(json, "y"), dpi);
        var width = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(json, "width"), dpi);
        var height = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(json, "height"), dpi);

        // The first price case runs only when ResolvePriceDiscount and Fit both return values.
        // Otherwise the price falls through to a plain text line.
        switch (element.Type)
        {
            // Bileşik fiyat bileşeni (indirimli fiyat); sığmazsa düz metin olarak basılır.
            case "price"
                when LabelContentFormatter.ResolvePriceDiscount(element, fields, allElements)
                    is { } pd
                        && RawDiscountRendering.Fit(new Sink(sb), json, pd, height, dpi)
                            is { } pdf:
                RawDiscountRendering.AppendDiscountedPrice(new Sink(sb), json, fields, pdf, x, y, width, height, dpi);
                break;

            case "price":
            case "badge":
            case "text":
            case "date":
            case "sequenceNumber":
            {
                var text = LabelContentFormatter.Resolve(json, element.Type, element.BindingValue, fields);
                // No text means no command for this element.
                if (string.IsNullOrEmpty(text)) return;
                var fontSize = LabelContentFormatter.GetFloat(json, "fontSizePt", 10);
                // Font size is divided by 10, rounded half to even and clamped to 1..5. For
                // example, 12pt gives 1 and 45pt gives 4.
                var mult = Math.Clamp((int)Math.Round(fontSize / 10.0), 1, 5);
                // Replacing quotes with apostrophes keeps the data field intact.
                AppendLine(sb, $"A{x},{y},0,4,{mult},{mult},N,\"{EscapeQuotes(text)}\"");
                if (element.Type == "text" && LabelContentFormatter.GetBool(json, "strikethrough", false))
                {
                    // Only the text type draws a strike line.
                    RawDiscountRendering.AppendStrikeLine(new Sink(sb), x, y, fontSize, text, dpi);
                }
                break;
            }

            case "barcode" when element.BarcodeModules is not null && element.BindingValue is not null:
            {
                // EAN13 is assumed when no symbology is given. An unknown one skips the barcode.
                var symbology = MapBarcodeSymbology(LabelContentFormatter.GetString(json, "symbology") ?? "EAN13");
                if (symbology is null) return;
                // Readable digits default to on. Bar widths stay 2 and 4, and the height is the
                // element height in dots.
                var hri = LabelContentFormatter.GetBool(json, "showHumanReadable", true) ? 'B' : 'N';
                // PPLB: B<x>,<y>,<rotation>,<type>,<narrow>,<wide>,<height>,<HRI>,"<data>"
                AppendLine(sb, $"B{x},{y},0,{symbology},2,4,{height},{hri},\"{EscapeQuotes(element.BindingValue)}\"");
                break;
            }

            case "shape":
            {
                // Line thickness is 0.3 mm at this Dpi, at least 1 dot.
                var t = Math.Max(1, LabelMeasurements.MmToDots(0.3, dpi));
                var shapeType = LabelContentFormatter.GetString(json, "shapeType") ?? "rect";
                if (shapeType == "line" || shapeType == "dashedLine")
                {
                    // Line shapes, dashed ones included, print as one solid horizontal line at the
                    // element's vertical middle, using integer half-height.
                    AppendLine(sb, $"LO{x},{y + height / 2},{width},{t}");
                }
                else
                {
                    // All other shape types draw an outlined rectangle over the element box.
                    AppendLine(sb, $"X{x},{y},{t},{x + width},{y + height}");
                }
                break;
            }
        }
    }

    /// <summary>
    /// Unlisted or differently cased names return null.
    /// </summary>
    private static string? MapBarcodeSymbology(string symbology) => symbology switch
    {
        "CODE39" => "3",
        "CODE128" => "1",
        "EAN13" => "E30",
        "EAN8" => "E80",
        "UPCA" => "UA0",
        "ITF14" => "2",
        _ => null
    };

    /// <summary>
    /// Elements without zIndex sort as 0.
    /// </summary>
    private static int GetZIndex(ResolvedLabelElement element) => LabelContentFormatter.GetInt(element.Element, "zIndex", 0);

    /// <summary>
    /// Lira is applied first, then quotes are replaced.
    /// </summary>
    private static string EscapeQuotes(string value) => RawDiscountRendering.Lira(value).Replace("\"", "'");

    /// <summary>
    /// Commands are separated by CR LF.
    /// </summary>
    private static void AppendLine(StringBuilder sb, string line) => sb.Append(line).Append("\r\n");

    /// <summary>Font boyutundan genişletme çarpanı (1–5, ~10pt = 1).</summary>
    private static int FontMultiplier(float fontSizePt) => Math.Clamp((int)Math.Round(fontSizePt / 10.0), 1, 5);

    /// <summary>PPLB <see cref="IRawTextSink"/> uygulaması — bileşik fiyat render'ına
    /// dil-bağımsız yerleşimi sağlar.</summary>
    private sealed class Sink(StringBuilder sb) : IRawTextSink
    {
        public (int Width, int Height) Measure(string text, float fontSizePt)
        {
            var mult = FontMultiplier(fontSizePt);
            // A fixed-width estimate, for example 4 characters at 30pt is 4×14×3=168 wide and 72
            // high.
            return (RawDiscountRendering.Lira(text).Length * 14 * mult, 24 * mult);
        }

        public void Text(int x, int y, float fontSizePt, string text)
        {
            var mult = FontMultiplier(fontSizePt);
            // Same text command as AppendElement writes for plain text.
            AppendLine(sb, $"A{x},{y},0,4,{mult},{mult},N,\"{EscapeQuotes(text)}\"");
        }

        public void HorizontalLine(int x, int y, int width, int thickness) =>
            AppendLine(sb, $"LO{x},{y},{width},{thickness}");

        /// <summary>
        /// Badges print as ordinary text through Text.
        /// </summary>
        public void Badge(int x, int y, float fontSizePt, string text, int paddingDots)
        {
            // Rozet düz metin olarak basılır.
            Text(x, y, fontSizePt, text);
        }
    }
}
