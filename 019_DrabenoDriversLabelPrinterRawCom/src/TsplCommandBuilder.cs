/*
 * Turns a resolved label document into TSPL command text, then encodes it as CP1254 bytes. A fixed
 * header comes first: size, code page, media sensor, optional speed and density, direction,
 * reference and CLS. Visible elements follow, ordered by zIndex, and an optional FEED and the
 * PRINT command close the job. The nested Sink lets RawDiscountRendering measure and write text,
 * bars and badges into the same StringBuilder. It uses fixed font "3" metrics, so the measured and
 * printed sizes agree.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Labels;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.Drivers.LabelPrinter.RawCommand;

/// <summary>
/// Çözümlenmiş etiket belgesinden TSPL komutları üretir. Tüm koordinatlar yazıcı dpi değerine göre mm'den dot'a
/// çevrilir; çıktı CP1254 ile kodlanır.
/// </summary>
public sealed class TsplCommandBuilder : ILabelCommandBuilder
{
    public byte[] Build(ResolvedLabelDocument document, RawCommandPrinterOptions options)
    {
        var sb = new StringBuilder();

        // Invariant culture keeps the decimal point a dot whatever the host locale is; "0.##"
        // trims trailing zeros, so 50.00 becomes "50" and 25.5 stays "25.5".
        AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"SIZE {document.WidthMm:0.##} mm,{document.HeightMm:0.##} mm"));
        AppendLine(sb, "CODEPAGE 1254"); // Türkçe karakterler (Latin-5).
        AppendSensor(sb, options);
        if (options.PrintSpeed is { } speed)
        {
            AppendLine(sb, $"SPEED {speed}");
        }

        if (options.PrintDensity is { } density)
        {
            AppendLine(sb, $"DENSITY {density}");
        }

        AppendLine(sb, "DIRECTION 0");
        AppendLine(sb, "REFERENCE 0,0");
        // CLS clears the printer's image buffer, so it must come after the setup commands and
        // before any element command.
        AppendLine(sb, "CLS");

        // OrderBy is a stable sort, so elements with equal zIndex keep their document order; later
        // commands draw over earlier ones.
        foreach (var element in document.Elements.OrderBy(GetZIndex))
        {
            if (!element.Visible)
            {
                continue;
            }

            AppendElement(sb, element, document.Fields, options.Dpi, document.Elements);
        }

        // FEED is written only for a positive distance; zero or negative values add no command.
        if (options.FeedAfterPrintMm > 0)
        {
            AppendLine(sb, $"FEED {LabelMeasurements.MmToDots((double)options.FeedAfterPrintMm, options.Dpi)}");
        }

        // Copies are clamped to 1..999, so 0 prints one label and 5000 prints 999.
        AppendLine(sb, $"PRINT 1,{Math.Clamp(options.Copies, 1, 999)}");
        return RawCommandEncoding.Cp1254().GetBytes(sb.ToString());
    }

    private static void AppendSensor(StringBuilder sb, RawCommandPrinterOptions options)
    {
        // BLACK_MARK selects the black-line sensor and CONTINUOUS sends a zero gap; any other
        // value, including null, falls back to a gap sensor using the configured gap and offset.
        switch (options.SensorType)
        {
            case "BLACK_MARK":
                AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"BLINE {options.GapMm:0.##} mm,{options.GapOffsetMm:0.##} mm"));
                break;
            case "CONTINUOUS":
                AppendLine(sb, "GAP 0 mm,0 mm");
                break;
            default:
                AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"GAP {options.GapMm:0.##} mm,{options.GapOffsetMm:0.##} mm"));
                break;
        }
    }

    /// <summary>
    /// Tek bir elemanı TSPL komutlarına çevirir: indirimli fiyat, metin türleri, 1D barkod, QR ve şekiller.
    /// İndirim bilgisi olmayan fiyatlar metin olarak basılır.
    /// </summary>
    private static void AppendElement(
        StringBuilder sb,
        ResolvedLabelElement element,
        IReadOnlyDictionary<string, object> fields,
        int dpi,
        IReadOnlyList<ResolvedLabelElement> allElements)
    {
        var el = element.Element;
        var x = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(el, "x"), dpi);
        var y = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(el, "y"), dpi);
        var w = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(el, "width"), dpi);
        var h = LabelMeasurements.MmToDots(LabelContentFormatter.GetFloat(el, "height"), dpi);

        switch (element.Type)
        {
            // This layout is used only when a discount resolves and Fit returns a non-null result.
            // Otherwise control reaches the plain "price" case below and the price prints as
            // ordinary text. Fit only measures through Sink and writes nothing.
            case "price" when LabelContentFormatter.ResolvePriceDiscount(element, fields, allElements) is { } discount
                              && RawDiscountRendering.Fit(new Sink(sb), el, discount, h, dpi) is { } fittedDiscount:
            {
                RawDiscountRendering.AppendDiscountedPrice(new Sink(sb), el, fields, fittedDiscount, x, y, w, h, dpi);
                break;
            }

            case "price":
            case "badge":
            case "text":
            case "date":
            case "sequenceNumber":
            {
                var value = LabelContentFormatter.Resolve(el, element.Type, element.BindingValue, fields);
                if (string.IsNullOrEmpty(value))
                {
                    break;
                }

                var fontSizePt = LabelContentFormatter.GetFloat(el, "fontSizePt", 10f);
                // Size maps to a whole multiplier: 14 pt gives 1, 24 pt gives 2 (2.4 rounded), and
                // 15 pt gives 2 because 1.5 rounds to even.
                var multiplier = Math.Max(1, FontMultiplier(fontSizePt));
                AppendLine(sb, $"TEXT {x},{y},\"3\",0,{multiplier},{multiplier},\"{EscapeQuotes(value)}\"");
                // Strikethrough applies only to "text" elements; the bar is placed using Sink's
                // measurement of the same value.
                if (element.Type == "text"
                    && LabelContentFormatter.GetBool(el, "strikethrough"))
                {
                    RawDiscountRendering.AppendStrikeLine(new Sink(sb), x, y, fontSizePt, value, dpi);
                }

                break;
            }

            case "barcode":
            {
                // A barcode element with no module data or no bound value emits nothing.
                if (element.BarcodeModules is null || element.BindingValue is null)
                {
                    break;
                }

                // A missing symbology defaults to EAN13; a symbology with no TSPL mapping skips
                // the element.
                var tsplSym = MapBarcodeSymbology(LabelContentFormatter.GetString(el, "symbology") ?? "EAN13");
                if (tsplSym is null)
                {
                    break;
                }

                var humanReadable = LabelContentFormatter.GetBool(el, "showHumanReadable", true) ? 1 : 0;
                // Fields are x, y, type, height in dots, human-readable flag, rotation 0, narrow
                // width 2, wide width 4, then the data.
                AppendLine(
                    sb,
                    $"BARCODE {x},{y},\"{tsplSym}\",{h},{humanReadable},0,2,4,\"{EscapeQuotes(element.BindingValue!)}\"");
                break;
            }

            case "qr":
                if (element.QrMatrix is null || element.BindingValue is null)
                {
                    break;
                }

                // The level is upper-cased, so "q" becomes "Q"; anything outside L/M/Q/H falls
                // back to M.
                var ec = (LabelContentFormatter.GetString(el, "errorCorrection") ?? "M").ToUpperInvariant();
                if (ec is not ("L" or "M" or "Q" or "H"))
                {
                    ec = "M";
                }

                // Modül boyutu: alan genişliği / QR matris boyutu, 1..10 dot.
                var qrCell = Math.Clamp((int)Math.Round(w / (double)element.QrMatrix.GetLength(0)), 1, 10);
                // For example, a 200-dot area and a 25-module matrix give a cell of 8; a 400-dot
                // area and 21 modules give 19, clamped to 10.
                AppendLine(
                    sb,
                    $"QRCODE {x},{y},{ec},{qrCell},A,0,\"{EscapeQuotes(element.BindingValue!)}\"");
                break;

            case "shape":
            {
                var shapeType = LabelContentFormatter.GetString(el, "shapeType") ?? "rect";
                // Both line kinds become one solid BAR centred vertically in the area, 0.3 mm
                // thick and at least 1 dot; every other shape type becomes a BOX outline.
                var isHorizontalLine = shapeType is "line" or "dashedLine";

                if (isHorizontalLine)
                {
                    AppendLine(
                        sb,
                        $"BAR {x},{y + h / 2},{w},{Math.Max(1, LabelMeasurements.MmToDots(0.3, dpi))}");
                }
                else
                {
                    AppendLine(
                        sb,
                        $"BOX {x},{y},{x + w},{y + h},{Math.Max(1, LabelMeasurements.MmToDots(0.3, dpi))}");
                }

                break;
            }
        }
    }

    /// <summary>SDK barkod sembolojisini TSPL barkod tipine eşler; desteklenmeyenler için <c>null</c>.</summary>
    private static string? MapBarcodeSymbology(string symbology) => symbology switch
    {
        "EAN13" => "EAN13",
        "EAN8" => "EAN8",
        "UPCA" => "UPCA",
        "CODE128" => "128",
        "CODE39" => "39",
        "ITF14" => "ITF14",
        _ => null,
    };

    private static int GetZIndex(ResolvedLabelElement element) => LabelContentFormatter.GetInt(element.Element, "zIndex", 0);

    /// <summary>
    /// Lira runs first so CP1254 can encode the currency. Double quotes become single quotes
    /// because TSPL strings are delimited by double quotes. CR and LF become spaces because each
    /// command ends at a line break.
    /// </summary>
    private static string EscapeQuotes(string value) => RawDiscountRendering.Lira(value).Replace("\"", "'").Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Each TSPL command is terminated with CRLF.
    /// </summary>
    private static void AppendLine(StringBuilder sb, string line) => sb.Append(line).Append("\r\n");

    /// <summary>
    /// TEXT commands and Sink share this mapping, so a measured size matches the printed size.
    /// </summary>
    private static int FontMultiplier(float fontSizePt) => Math.Clamp((int)Math.Round(fontSizePt / 10.0), 1, 10);

    /// <summary>TSPL "3" yazı tipi için sabit ölçü: karakter başına 16 × çarpan genişlik, 24 × çarpan yükseklik.</summary>
    private sealed class Sink : IRawTextSink
    {
        private readonly StringBuilder _sb;

        public Sink(StringBuilder sb) => _sb = sb;

        public (int Width, int Height) Measure(string text, float fontSizePt)
        {
            var multiplier = FontMultiplier(fontSizePt);
            // The width counts characters after Lira, because ₺ expands: "100₺" becomes "100 TL",
            // 6 characters, which is 96 dots at multiplier 1.
            return (RawDiscountRendering.Lira(text).Length * 16 * multiplier, 24 * multiplier);
        }

        public void Text(int x, int y, float fontSizePt, string text)
        {
            var multiplier = FontMultiplier(fontSizePt);
            AppendLine(_sb, $"TEXT {x},{y},\"3\",0,{multiplier},{multiplier},\"{EscapeQuotes(text)}\"");
        }

        public void HorizontalLine(int x, int y, int width, int thickness)
        {
            AppendLine(_sb, $"BAR {x},{y},{width},{thickness}");
        }

        public void Badge(int x, int y, float fontSizePt, string text, int paddingDots)
        {
            // The text is written first and REVERSE then inverts the padded rectangle, giving
            // light text on a dark block. The origin is kept at 0 or above: x 5 with padding 4
            // starts at 1.
            Text(x, y, fontSizePt, text);
            var (w, h) = Measure(text, fontSizePt);
            AppendLine(
                _sb,
                $"REVERSE {Math.Max(0, x - paddingDots)},{Math.Max(0, y - paddingDots)},{w + 2 * paddingDots},{h + 2 * paddingDots}");
        }
    }
}
