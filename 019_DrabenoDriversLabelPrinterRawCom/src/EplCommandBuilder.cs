/*
 * Turns a resolved label document into one EPL command stream, returned as Windows-1254 bytes.
 * Build writes the page setup from the options, passes each visible element in zIndex order to
 * AppendElement, and closes with the copy count. AppendElement converts the element's millimetre
 * box to dots and writes one command for each text, barcode or shape, or hands discounted prices
 * to RawDiscountRendering through the nested Sink. Build, AppendElement and Sink all append to the
 * same StringBuilder, each line ending in CR LF, so the order of appends is the order the printer
 * receives.
 */
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Labels;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.Drivers.LabelPrinter.RawCommand;

public sealed class EplCommandBuilder : ILabelCommandBuilder
{
    /// <summary>
    /// Label size is converted at options.Dpi. When SensorType is exactly "CONTINUOUS" the gap is
    /// written as 0; any other value converts GapMm to dots.
    /// </summary>
    public byte[] Build(ResolvedLabelDocument document, RawCommandPrinterOptions options)
    {
        var sb = new StringBuilder();
        var widthDots = LabelMeasurements.MmToDots((double)document.WidthMm, options.Dpi);
        var heightDots = LabelMeasurements.MmToDots((double)document.HeightMm, options.Dpi);
        var gapDots = options.SensorType == "CONTINUOUS" ? 0 : LabelMeasurements.MmToDots((double)options.GapMm, options.Dpi);

        AppendLine(sb, "N"); // EPL komut tamponunu temizler
        AppendLine(sb, $"q{widthDots}");
        AppendLine(sb, $"Q{heightDots},{gapDots}");
        // Speed and density are written only when set. Density is clamped, so 20 becomes D15 and
        // -3 becomes D0.
        if (options.PrintSpeed is { } speed) AppendLine(sb, $"S{speed}");
        if (options.PrintDensity is { } density) AppendLine(sb, $"D{Math.Clamp(density, 0, 15)}");

        // OrderBy is a stable sort, so elements with the same zIndex keep their document order and
        // are written after lower ones.
        foreach (var element in document.Elements.OrderBy(GetZIndex))
        {
            if (!element.Visible) continue;
            // The full element list, hidden elements included, is passed so that price discount
            // resolution can consult other elements.
            AppendElement(sb, element, document.Fields, options.Dpi, document.Elements);
        }

        // Copies are clamped to 1..999, so 0 gives P1 and 1500 gives P999.
        AppendLine(sb, $"P{Math.Clamp(options.Copies, 1, 999)}");
        // Characters that the 1254 code page lacks come out as '?'.
        return RawCommandEncoding.Cp1254().GetBytes(sb.ToString());
    }

    /// <summary>
    /// Reads x, y, width and height in millimetres from the element JSON and converts each to dots.
    /// Types not listed below, and barcodes lacking modules or a value, add nothing.
    /// </summary>
    private static void AppendElement(StringBuilder sb, ResolvedLabelElement element, IReadOnlyDictionary<string, object?> fields, int dpi, IReadOnlyList<ResolvedLabelElement> allElements)
    {
        var json = element.Element;
        var x = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(json, "x"), dpi);
        var y = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(json, "y"), dpi);
        var width = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(json, "width"), dpi);
        var height = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(json, "height"), dpi);

        // The guarded price case runs only when a discount resolves and Fit returns a layout for
        // this height. Otherwise control drops to the plain price case, which prints the price as
        // a single text line.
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
                // Null or empty resolved text returns at once, so the element emits no command.
                var text = LabelContentFormatter.Resolve(json, element.Type, element.BindingValue, fields);
                if (string.IsNullOrEmpty(text)) return;
                var fontSize = LabelContentFormatter.GetFloat(json, "fontSizePt", 10);
                // Gives a multiplier of 1..5 for font 4. For example, 24pt gives 2.4, which rounds
                // to 2, and 4pt is raised to 1. Math.Round rounds halves to even, so 25pt gives 2.
                var mult = Math.Clamp((int)Math.Round(fontSize / 10.0), 1, 5);
                // Double quotes become apostrophes so the quoted data field cannot close early.
                AppendLine(sb, $"A{x},{y},0,4,{mult},{mult},N,\"{EscapeQuotes(text)}\"");
                if (element.Type == "text" && LabelContentFormatter.GetBool(json, "strikethrough", false))
                {
                    // Only text elements honour strikethrough. The line is placed from the same x,
                    // y and font size as the text.
                    RawDiscountRendering.AppendStrikeLine(new Sink(sb), x, y, fontSize, text, dpi);
                }
                break;
            }

            case "barcode" when element.BarcodeModules is not null && element.BindingValue is not null:
            {
                // A missing symbology defaults to EAN13. Unknown names map to null and skip the
                // barcode.
                var symbology = MapBarcodeSymbology(LabelContentFormatter.GetString(json, "symbology") ?? "EAN13");
                if (symbology is null) return;
                // 'B' prints the readable digits and 'N' leaves them out, with showing them as the
                // default. Bar widths are fixed at 2 and 4, and the bar height is the element
                // height in dots.
                var hri = LabelContentFormatter.GetBool(json, "showHumanReadable", true) ? 'B' : 'N';
                // EPL: B<x>,<y>,<rotation>,<type>,<narrow>,<wide>,<height>,<HRI>,"<data>"
                AppendLine(sb, $"B{x},{y},0,{symbology},2,4,{height},{hri},\"{EscapeQuotes(element.BindingValue)}\"");
                break;
            }

            case "shape":
            {
                // Stroke is 0.3 mm in dots, never less than 1.
                var t = Math.Max(1, LabelMeasurements.MmToDots(0.3, dpi));
                var shapeType = LabelContentFormatter.GetString(json, "shapeType") ?? "rect";
                // Line and dashedLine both become one solid horizontal line across the element
                // width, placed at its vertical middle. Integer division means y=100, height=25
                // puts the line at 112.
                if (shapeType == "line" || shapeType == "dashedLine")
                {
                    AppendLine(sb, $"LO{x},{y + height / 2},{width},{t}");
                }
                else
                {
                    // Any other shapeType, including the "rect" default, draws a box outline from
                    // (x,y) to (x+width,y+height) with thickness t.
                    AppendLine(sb, $"X{x},{y},{t},{x + width},{y + height}");
                }
                break;
            }
        }
    }

    /// <summary>
    /// Returns the type field of the B command. Names match case-sensitively, and anything else
    /// returns null.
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
    /// Elements without a zIndex sort as 0.
    /// </summary>
    private static int GetZIndex(ResolvedLabelElement element) => LabelContentFormatter.GetInt(element.Element, "zIndex", 0);

    /// <summary>
    /// The text passes through RawDiscountRendering.Lira before quotes are replaced, so every
    /// printed string gets the same treatment.
    /// </summary>
    private static string EscapeQuotes(string value) => RawDiscountRendering.Lira(value).Replace("\"", "'");

    private static void AppendLine(StringBuilder sb, string line) => sb.Append(line).Append("\r\n");

    /// <summary>Font boyutundan EPL genişletme çarpanı (1–5, ~10pt = 1).</summary>
    private static int FontMultiplier(float fontSizePt) => Math.Clamp((int)Math.Round(fontSizePt / 10.0), 1, 5);

    /// <summary>EPL <see cref="IRawTextSink"/> uygulaması — bileşik fiyat render'ına
    /// dil-bağımsız yerleşimi sağlar.</summary>
    private sealed class Sink(StringBuilder sb) : IRawTextSink
    {
        /// <summary>
        /// Estimates size without asking the printer: 14 dots per character by 24 dots high, both
        /// times the multiplier. For example, a 5-character string at 20pt measures 140 by 48.
        /// </summary>
        public (int Width, int Height) Measure(string text, float fontSizePt)
        {
            var mult = FontMultiplier(fontSizePt);
            return (RawDiscountRendering.Lira(text).Length * 14 * mult, 24 * mult);
        }

        public void Text(int x, int y, float fontSizePt, string text)
        {
            var mult = FontMultiplier(fontSizePt);
            // Writes the same text command as plain text elements, so composite prices match them.
            AppendLine(sb, $"A{x},{y},0,4,{mult},{mult},N,\"{EscapeQuotes(text)}\"");
        }

        public void HorizontalLine(int x, int y, int width, int thickness) =>
            AppendLine(sb, $"LO{x},{y},{width},{thickness}");

        public void Badge(int x, int y, float fontSizePt, string text, int paddingDots)
        {
            // Rozet: ters (R) baskılı metin.
            var mult = FontMultiplier(fontSizePt);
            // The badge prints in reverse mode (R) at the given position.
            AppendLine(sb, $"A{x},{y},0,4,{mult},{mult},R,\"{EscapeQuotes(text)}\"");
        }
    }
}
