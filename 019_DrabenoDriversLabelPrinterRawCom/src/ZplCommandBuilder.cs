/*
 * Turns a resolved label document into one ZPL job, encoded as UTF-8 bytes. Build writes the
 * header from the label size and printer options, then emits each visible element in zIndex order.
 * AppendElement chooses the ZPL commands by element type. Discounted prices go through
 * RawDiscountRendering, using the nested Sink to emit ZPL text, rules and badges. Every command is
 * appended to one shared StringBuilder, which is closed with the copy count and ^XZ.
 */
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Labels;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.Drivers.LabelPrinter.RawCommand;

public sealed class ZplCommandBuilder : ILabelCommandBuilder
{
    /// <summary>
    /// Assumes a glyph is 0.6 of the font height wide; Measure uses this to estimate text width.
    /// </summary>
    private const double EstimatedCharWidthRatio = 0.6;

    public byte[] Build(ResolvedLabelDocument document, RawCommandPrinterOptions options)
    {
        var sb = new StringBuilder();
        sb.Append("^XA\n");
        // ^CI28 selects UTF-8, which matches the encoding used for the returned bytes.
        sb.Append("^CI28\n");
        sb.Append($"^PW{LabelMeasurements.MmToDots((double)document.WidthMm, options.Dpi)}\n");
        sb.Append($"^LL{LabelMeasurements.MmToDots((double)document.HeightMm, options.Dpi)}\n");
        sb.Append($"^MN{MapSensor(options.SensorType)}\n");
        sb.Append("^LH0,0\n");
        // Darkness is clamped to 0–30 and written with two digits, so 5 becomes ~SD05.
        if (options.PrintDensity is { } density) sb.Append($"~SD{Math.Clamp(density, 0, 30):00}\n");
        if (options.PrintSpeed is { } speed) sb.Append($"^PR{speed}\n");

        // OrderBy is stable, so elements with equal zIndex keep their document order and lower
        // zIndex values are emitted first.
        foreach (var element in document.Elements.OrderBy(GetZIndex))
        {
            if (!element.Visible) continue;
            AppendElement(sb, element, document.Fields, options.Dpi, document.Elements);
        }

        // Copies are clamped so that 0 or a negative value still prints one label, and larger
        // values cap at 999.
        sb.Append($"^PQ{Math.Clamp(options.Copies, 1, 999)}\n");
        sb.Append("^XZ\n");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Any sensor value other than BLACK_MARK or CONTINUOUS, including null, falls back to 'Y'.
    /// </summary>
    private static char MapSensor(string sensorType) => sensorType switch
    {
        "BLACK_MARK" => 'M',
        "CONTINUOUS" => 'N',
        _ => 'Y'
    };

    private static void AppendElement(
        StringBuilder sb,
        ResolvedLabelElement element,
        IReadOnlyDictionary<string, object?> fields,
        int dpi,
        IReadOnlyList<ResolvedLabelElement> allElements)
    {
        // Element coordinates and sizes are stored in millimetres and are converted to dots once
        // here.
        var e = element.Element;
        var x = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(e, "x"), dpi);
        var y = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(e, "y"), dpi);
        var w = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(e, "width"), dpi);
        var h = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(e, "height"), dpi);

        switch (element.Type)
        {
            case "price":
                var parts = LabelContentFormatter.ResolvePriceDiscount(element, fields, allElements);
                // A discount layout is used only when discount parts resolve and Fit accepts them.
                // Otherwise the price prints as plain text.
                var fitted = parts is null ? null : RawDiscountRendering.Fit(new Sink(sb, dpi), e, parts, h, dpi);
                if (fitted is not null)
                {
                    RawDiscountRendering.AppendDiscountedPrice(new Sink(sb, dpi), e, fields, fitted, x, y, w, h, dpi);
                    break;
                }

                AppendText(sb, element, fields, x, y, dpi);
                break;
            case "badge":
            case "text":
            case "date":
            case "sequenceNumber":
                AppendText(sb, element, fields, x, y, dpi);
                break;
            case "barcode":
                // Barcodes without modules or a bound value, and unknown symbologies, produce no
                // output at all.
                if (element.BarcodeModules is null || element.BindingValue is null) break;
                var barcodeSymbology = LabelContentFormatter.GetString(e, "symbology") ?? "EAN13";
                var barcodeCommand = MapBarcodeCommand(barcodeSymbology);
                if (barcodeCommand is null) break;
                var showText = LabelContentFormatter.GetBool(e, "showHumanReadable", true) ? 'Y' : 'N';
                // ^BY2 sets a 2-dot module width, and the element height becomes the bar height.
                sb.Append($"^FO{x},{y}\n^BY2\n^{barcodeCommand}N,{h},{showText},N\n^FD{EscapeFieldData(element.BindingValue)}^FS\n");
                break;
            case "qr":
                if (element.QrMatrix is null || element.BindingValue is null) break;
                var ecl = LabelContentFormatter.GetString(e, "errorCorrection") ?? "M";
                var size = element.QrMatrix.GetLength(0);
                // ^BQ's magnification is dots per module, so the module size is the element width
                // in dots divided by the matrix size: at 203 dpi, 40 mm wide and 25 modules,
                // 320 / 25 gives 13, clamped to 10.
                var dotSize = Math.Clamp((int)Math.Round(w / (double)size), 1, 10);
                sb.Append($"^FO{x},{y}\n^BQN,2,{Math.Max(1, dotSize)}\n^FD{ecl}A,{EscapeFieldData(element.BindingValue)}^FS\n");
                break;
            case "shape":
                // A 0.3 mm stroke is at least 1 dot, even at low dpi.
                var thickness = Math.Max(1, LabelMeasurements.MmToDots(0.3, dpi));
                var shape = LabelContentFormatter.GetString(e, "shapeType") ?? "rect";
                // Both line types become a box only as tall as the stroke, giving a bar of width
                // w. Other shapes get an outlined rectangle of w by h.
                var height = shape is "line" or "dashedLine" ? thickness : h;
                sb.Append($"^FO{x},{y}\n^GB{w},{height},{thickness}^FS\n");
                break;
        }
    }

    private static void AppendText(
        StringBuilder sb,
        ResolvedLabelElement element,
        IReadOnlyDictionary<string, object?> fields,
        int x,
        int y,
        int dpi)
    {
        var e = element.Element;
        var text = LabelContentFormatter.Resolve(e, element.Type, element.BindingValue, fields);
        // Null or empty text emits nothing, and no strike line is drawn either.
        if (string.IsNullOrEmpty(text)) return;
        var fontPt = LabelContentFormatter.GetFloat(e, "fontSizePt", 10);
        var font = FontHeightDots(fontPt, dpi);
        sb.Append($"^FO{x},{y}\n^A0N,{font},{font}\n^FD{EscapeFieldData(text)}^FS\n");
        // Only plain text elements honour strikethrough. Price, date and other text-like types
        // ignore it.
        if (element.Type == "text" && LabelContentFormatter.GetBool(e, "strikethrough"))
            RawDiscountRendering.AppendStrikeLine(new Sink(sb, dpi), x, y, fontPt, text, dpi);
    }

    private static string? MapBarcodeCommand(string symbology) => symbology switch
    {
        "EAN13" => "BE",
        "EAN8" => "B8",
        "UPCA" => "BU",
        "CODE128" => "BC",
        "CODE39" => "B3",
        "ITF14" => "B2",
        _ => null
    };

    private static int GetZIndex(ResolvedLabelElement element)
        => LabelContentFormatter.GetInt(element.Element, "zIndex");

    /// <summary>
    /// ^ and ~ start ZPL commands, so they are removed to keep the text from ending the field
    /// early.
    /// </summary>
    private static string EscapeFieldData(string value)
        => RawDiscountRendering.Lira(value).Replace("^", string.Empty).Replace("~", string.Empty);

    /// <summary>
    /// Points convert to millimetres at 25.4/72, so 10 pt is about 3.53 mm before the dot
    /// conversion. The result is never below 10 dots.
    /// </summary>
    private static int FontHeightDots(float fontSizePt, int dpi)
        => Math.Max(10, LabelMeasurements.MmToDots(fontSizePt * (25.4 / 72), dpi));

    private sealed class Sink : IRawTextSink
    {
        private readonly StringBuilder _sb;
        private readonly int _dpi;

        public Sink(StringBuilder sb, int dpi) { _sb = sb; _dpi = dpi; }

        /// <summary>
        /// Width is an estimate: 5 characters at a 28-dot height give ceil(5 × 28 × 0.6) = 84.
        /// </summary>
        public (int Width, int Height) Measure(string text, float fontSizePt)
        {
            var h = FontHeightDots(fontSizePt, _dpi);
            return ((int)Math.Ceiling(RawDiscountRendering.Lira(text).Length * h * ZplCommandBuilder.EstimatedCharWidthRatio), h);
        }

        public void Text(int x, int y, float fontSizePt, string text)
        {
            var font = FontHeightDots(fontSizePt, _dpi);
            _sb.Append($"^FO{x},{y}\n^A0N,{font},{font}\n^FD{EscapeFieldData(text)}^FS\n");
        }

        public void HorizontalLine(int x, int y, int width, int thickness)
            => _sb.Append($"^FO{x},{y}\n^GB{width},{thickness},{thickness}^FS\n");

        public void Badge(int x, int y, float fontSizePt, string text, int paddingDots)
        {
            var (textWidth, textHeight) = Measure(text, fontSizePt);
            var badgeWidth = textWidth + 2 * paddingDots;
            var badgeHeight = textHeight + 2 * paddingDots;
            // A ^GB border as thick as the box height fills it solid. The box is moved up-left by
            // the padding, clamped at 0.
            _sb.Append($"^FO{Math.Max(0, x - paddingDots)},{Math.Max(0, y - paddingDots)}\n^GB{badgeWidth},{badgeHeight},{badgeHeight}^FS\n");
            // ^FR reverses the field, so the text prints white where it overlaps the dark box.
            _sb.Append($"^FO{x},{y}\n^A0N,{textHeight},{textHeight}\n^FR^FD{EscapeFieldData(text)}^FS\n");
        }
    }
}
